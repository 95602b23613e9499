#!/bin/sh
# Stand-in for a yt-dlp release as GitHub publishes it: lays out, under the release server's
# root, releases/download/<tag>/ with the file given as yt-dlp.exe, its SHA2-256SUMS and an
# OpenPGP signature of that list (SHA2-256SUMS.sig). The signature is real, made with a
# throwaway key of this machine's, so it is not yt-dlp's: the host's pinned check must refuse it.
#
#   stubs/release-server/publish-yt-dlp.sh ROOT TAG FILE
#   e.g. publish-yt-dlp.sh /tmp/releases/files 2099.01.01 /bin/ls
set -eu
root=$1 tag=$2 file=$3
dir="$root/yt-dlp/yt-dlp/releases/download/$tag"
mkdir -p "$dir"
cp "$file" "$dir/yt-dlp.exe"
(cd "$dir" && sha256sum yt-dlp.exe > SHA2-256SUMS)
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
GNUPGHOME=$home gpg --batch --quiet --pinentry-mode loopback --passphrase '' \
    --quick-gen-key 'Alvemex release stand-in <stand-in@localhost>' rsa2048 sign never
GNUPGHOME=$home gpg --batch --quiet --yes --detach-sign -o "$dir/SHA2-256SUMS.sig" "$dir/SHA2-256SUMS"
echo "published $dir"
