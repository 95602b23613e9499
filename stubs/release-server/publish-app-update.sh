#!/bin/sh
# Stand-in for Alvemex's own update feed (--update-feed): writes, under the release server's
# root, feed/alvemex.json naming VERSION, the file given as its installer beside it, and that
# file's sha256, in the form AppUpdate.ReadRelease reads.
#
#   stubs/release-server/publish-app-update.sh ROOT VERSION FILE [PORT] [NOTES]
#   then: --update-feed http://127.0.0.1:PORT/feed/alvemex.json
set -eu
root=$1 version=$2 file=$3 port=${4:-8765} notes=${5:-}
dir="$root/feed"
mkdir -p "$dir"
installer="Alvemex-$version-setup.exe"
cp "$file" "$dir/$installer"
sha=$(sha256sum "$dir/$installer" | cut -d' ' -f1)
cat > "$dir/alvemex.json" <<EOF
{
  "version": "$version",
  "installer": "http://127.0.0.1:$port/feed/$installer",
  "sha256": "$sha",
  "notes": "$notes"
}
EOF
echo "published $dir/alvemex.json"
