#!/usr/bin/env bash
# Runs the built program as its caller does: one JSON request on standard input, then its exit code,
# standard output and standard error. Run it under a display: xvfb-run -a bash tests/run.sh
set -u
exe="$(dirname "$0")/../bin/Release/net48/ServiceClipboardHelper.exe"
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
passed=0 failed=0

# run FILE: the program with FILE on standard input; sets code, out and err.
run() { out=$(mono "$exe" < "$1" 2> "$dir/err"); code=$?; err=$(cat "$dir/err"); }
# expect CODE REQUEST: the request answers CODE.
expect() {
    printf '%s' "$2" > "$dir/request"
    run "$dir/request"
    [ "$code" = "$1" ] || { echo "  ${2:0:80} -> $code, expected $1 $err"; return 1; }
}
check() { if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }

touch "$dir/file"
mkdir "$dir/folder"
echo iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC | base64 -d > "$dir/pixel.png"

write_files() {
    expect 0 "{\"operation\":\"write-files\",\"paths\":[\"$dir/file\",\"$dir/folder\"]}" && [[ "$err" != *_HRESULT=0x* ]]
}

write_image() {
    expect 0 "{\"operation\":\"write-image\",\"paths\":[\"$dir/pixel.png\"]}" && [[ "$err" != *_HRESULT=0x* ]]
}

copy_origin() {
    expect 0 '{"operation":"copy-origin"}' && [[ "$out" =~ ^\{\"explorerOwner\":false,\"sequence\":[0-9]+\}$ ]]
}

error_paths() {
    local ok=0 many request
    many=$(for i in $(seq 65); do printf '"%s",' "$dir/file"; done)
    for request in '{"operation":"delete","paths":["'"$dir/file"'"]}' '' '{"operation":"write-files"}' \
        '{"operation":"write-files","paths":[]}' '{"operation":"write-files","paths":["file"]}' \
        '{"operation":"write-files","paths":["'"$dir/missing"'"]}' '{"operation":"write-files","paths":['"${many%,}"']}' \
        '{"operation":"write-image","paths":["'"$dir/pixel.png"'","'"$dir/pixel.png"'"]}' \
        'not json' '{"operation":"write-files","paths":5}' '[1,2]'; do
        expect 2 "$request" || ok=1
    done
    # A request that would be valid but for its size: padded past 1 MiB.
    { printf '{"operation":"write-files","paths":["%s"]' "$dir/file"; head -c 1048576 /dev/zero | tr '\0' ' '; printf '}'; } > "$dir/large"
    run "$dir/large"
    [ "$code" = 2 ] || { echo "  input over 1 MiB -> $code, expected 2"; ok=1; }
    expect 1 "{\"operation\":\"write-image\",\"paths\":[\"$dir/file\"]}" && [[ "$err" == *_HRESULT=0x* ]] || ok=1
    return $ok
}

check write_files
check write_image
check copy_origin
check error_paths
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
