#!/usr/bin/env bash
# Stand-in for a camera: makes two video feeds from Debian's sample photos for NORMETIX_FACEWAKE_CAMERA_FEED.
#   face.avi  - one person (Grace Hopper, package python-matplotlib-data), sharpened so the detector accepts it
#   other.avi - another person (the astronaut of python3-skimage's data, taken from the .deb without installing it)
# Usage: make-feeds.sh OUTPUT_DIRECTORY   (needs imagemagick and ffmpeg; files already there are kept)
set -euo pipefail
out=${1:?output directory}
mkdir -p "$out"
work=$(mktemp -d) && chmod 777 "$work"
trap 'rm -rf "$work"' EXIT
convert=/usr/bin/convert

if [ ! -s "$out/face.avi" ]; then
  "$convert" /usr/share/matplotlib/mpl-data/sample_data/grace_hopper.jpg -gravity north -crop 512x480+0+40 +repage \
    -unsharp 0x1.5+1+0 -background gray -gravity center -extent 640x480 "$work/face.png"
  ffmpeg -loglevel error -y -loop 1 -framerate 5 -i "$work/face.png" -t 20 -c:v mjpeg -q:v 2 "$out/face.avi"
fi

if [ ! -s "$out/other.avi" ]; then
  (cd "$work" && apt-get download python3-skimage >/dev/null && dpkg -x python3-skimage_*.deb skimage)
  astronaut=$(find "$work/skimage" -name astronaut.png | head -n 1)
  "$convert" "$astronaut" -crop 400x300+130+0 +repage -resize '640x480!' -unsharp 0x2+3+0 "$work/other.png"
  ffmpeg -loglevel error -y -loop 1 -framerate 5 -i "$work/other.png" -t 20 -c:v mjpeg -q:v 2 "$out/other.avi"
fi
