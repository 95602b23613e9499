#!/bin/sh
# Stand-in for the upscaler's release archive as GitHub publishes it
# (Real-ESRGAN v0.2.5.0, realesrgan-ncnn-vulkan-20220424-windows.zip): zips the files given,
# in the release's layout (the executable and its libraries at the top, the model files in
# models/), at the path --install-upscaler downloads from, under the release server's root.
#
#   stubs/release-server/publish-upscaler.sh ROOT EXE MODEL.bin MODEL.param [LIB.dll ...]
set -eu
root=$1 exe=$2 bin=$3 param=$4
shift 4
dir="$root/xinntao/Real-ESRGAN/releases/download/v0.2.5.0"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$dir" "$work/models"
cp "$exe" "$work/realesrgan-ncnn-vulkan.exe"
cp "$bin" "$param" "$work/models/"
for lib in "$@"; do cp "$lib" "$work/"; done
rm -f "$dir/realesrgan-ncnn-vulkan-20220424-windows.zip"
(cd "$work" && zip -q -r "$dir/realesrgan-ncnn-vulkan-20220424-windows.zip" .)
echo "published $dir/realesrgan-ncnn-vulkan-20220424-windows.zip"
