#!/usr/bin/env bash
# Publishes the launcher once, lays out copies with the stand-ins from stubs/ and runs each case
# through the published program. Prints "N passed, N failed" last; exits 1 on any failure.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d) pid=
trap 'kill $pid 2>/dev/null; rm -rf "$tmp"' EXIT
dotnet publish "$root/src" -o "$tmp/pub" >"$tmp/publish.log" || { cat "$tmp/publish.log"; exit 1; }
passed=0 failed=0

check() { # name, then a command that must succeed
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}

# lay DIR [game|flat|bare]: the launcher in DIR, the game stand-in in DIR/game, in DIR itself or nowhere.
lay() {
    cp -r "$tmp/pub" "$1"
    case $2 in
        game) cp -r "$root/stubs/game" "$1/" ;;
        flat) cp -r "$root/stubs/game/." "$1/" ;;
    esac
}

# start DIR: runs the launcher as the README does, the game held open through a FIFO on its
# standard input, and waits for the game to say where it runs.
start() {
    mkfifo "$1/in"
    PATH="$root/stubs:$PATH" "$1/LangNhanGia" <>"$1/in" >"$1/log" 2>&1 &
    pid=$!
    for _ in $(seq 100); do grep -q '^game runs in' "$1/log" && return; sleep 0.1; done
}

# stop DIR: ends the game with a line and returns the launcher's exit code.
stop() { echo 1<>"$1/in"; wait "$pid"; }

# mo ADDRESS [CURL OPTION...]: asks the launcher to open ADDRESS, as the game does, and prints the answer.
mo() { curl -s -m 5 -G --data-urlencode "u=$1" "${@:2}" http://127.0.0.1:47321/mo; }

# opened DIR N [ADDRESS]: the browser stand-in printed ADDRESS, or any address, exactly N times.
opened() { sleep 0.3; [ "$(grep -cF "browser opens ${3:-}" "$1/log")" = "$2" ]; }

# Job 1: the game runs in the "game" subfolder, and the launcher waits for it, then exits 0.
d=$tmp/job1; lay "$d" game; start "$d"
check "game runs in the game folder" grep -qxF "game runs in $d/game" "$d/log"
check "launcher waits while the game runs" kill -0 "$pid"
stop "$d"; check "exit code 0 after the game exits" [ $? = 0 ]

d=$tmp/flat; lay "$d" flat; start "$d"
check "without a game folder the launcher's own folder is used" grep -qxF "game runs in $d" "$d/log"
stop "$d"

d=$tmp/bare; lay "$d" bare
"$d/LangNhanGia" </dev/null >/dev/null 2>&1; check "exit code 1 without the executable" [ $? = 1 ]

# Job 2: the game asks for login pages on the "central" host and, two seconds later, a "web" host.
d=$tmp/job2; lay "$d" game; start "$d"
central=http://login.game.example:8080/oauth/start web=https://shop.game.example/dn
check "central address answers ok" [ "$(mo $central)" = ok ]
sleep 2.1
check "web address answers ok" [ "$(mo $web)" = ok ]
check "central address opened once" opened "$d" 1 $central
check "web address opened once" opened "$d" 1 $web

# The rules in Mo, each tried with the last page opened over two seconds ago.
sleep 2.1
check "host not in SERVER.json" [ "$(mo http://other.example/oauth/start)" = khong ]
check "scheme not http or https" [ "$(mo ftp://login.game.example/oauth/start)" = khong ]
check "path not /oauth/... or /dn" [ "$(mo http://login.game.example/oauth)" = khong ]
check "request line not GET /mo?u=" [ "$(mo http://web.game.example/dn -X POST)" = khong ]
check "rejected requests do not delay the next valid one" [ "$(mo http://web.game.example/oauth/cb)" = ok ]
check "a valid address within two seconds" [ "$(mo http://web.game.example/dn)" = khong ]
check "rejected addresses open nothing" opened "$d" 3
stop "$d"

d=$tmp/nosettings; lay "$d" game; rm -r "$d/game/Resources"; start "$d"
check "without SERVER.json the game still starts" grep -qxF "game runs in $d/game" "$d/log"
check "without SERVER.json nothing is opened" [ "$(mo $central)" = khong ]
stop "$d"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
