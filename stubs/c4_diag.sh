#!/usr/bin/env bash
# Stand-in for the device tool c4_diag and the device behind it on a serial port: these machines
# have neither. Run as the program runs the tool: c4_diag.sh -p PORT -c COMMAND ARGS...
# A device is on PORT when the folder $C4_DEVICES/<last part of PORT> exists; it holds the file
# `version` (such as v1.2.0.5) and fs/, the device's own files.
port= cmd=
while getopts p:c: opt; do
  case $opt in p) port=$OPTARG ;; c) cmd=$OPTARG ;; *) exit 2 ;; esac
done
shift $((OPTIND - 1))
dev=${C4_DEVICES:-/tmp/c4_devices}/${port##*/}
fs=$dev/fs
if [ -z "$port" ] || [ ! -d "$dev" ]; then
  echo "no device on port '$port'" >&2
  exit 1
fi

# the files of folder $1 onto the device's folder $2
push() {
  mkdir -p "$fs/$2" || exit 1
  for f in "$1"/*; do
    [ -f "$f" ] || continue
    cp "$f" "$fs/$2/" || exit 1
    echo "write complete ${f##*/}"
  done
}

case $cmd in
  send_diag_cmd)
    sub=$1
    shift
    case $sub in
      ping | nv_load_default) ;;
      set_oprt_mode) [ "$1" = 4 ] ;;
      fs_read) cp "$fs$1" "$2" ;;
      fs_write) mkdir -p "$(dirname "$fs$2")" && cp "$1" "$fs$2" ;;
      fs_rmdir) rm -rf "${fs:?}$1" ;;
      fs_rmfile) rm -f "$fs$1" ;;
      *) echo "unknown diag command '$sub'" >&2; exit 2 ;;
    esac ;;
  version) echo "pkgid $(cat "$dev/version")" ;;
  swupdate | swupdate_with_provision)
    [ -f "$1" ] && [ -f pkgid.txt ] || { echo "$1 or pkgid.txt missing" >&2; exit 1; }
    mkdir -p "$fs/sw"
    for name in $(sed -n 's:.*<file>\(.*\)</file>.*:\1:p' "$1"); do
      cp "$name" "$fs/sw/" || exit 1
      echo "write complete $name"
    done
    id=$(head -n 1 pkgid.txt)
    printf 'v%d.%d.%d.%d\n' "0x${id:0:2}" "0x${id:2:2}" "0x${id:4:2}" "0x${id:6:2}" > "$dev/new_version" ;;
  push_dir | push_dir_content) push "$1" "$2" ;;
  nv_write) [ -f "$1" ] && [ -f "$2" ] ;;
  reset_wait_version)
    [ ! -f "$dev/new_version" ] || mv "$dev/new_version" "$dev/version"
    echo "pkgid $(cat "$dev/version")" ;;
  *) echo "unknown command '$cmd'" >&2; exit 2 ;;
esac
