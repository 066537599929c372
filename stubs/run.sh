#!/usr/bin/env bash
# The start on a machine that is not Windows. Builds the stand-ins (stubs/) and PelvotecSetup,
# stamped with the test identity, the stand-in server's public key and its feed URL; starts the
# stand-in update server serving the release given, unless it is already up with it; runs
# PelvotecSetup with the remaining arguments, trusting the server's certificate through
# SSL_CERT_FILE; prints the exit code and the lines the run added to setup.log (and to the
# uninstall log). The server is left running for the next run.
#   stubs/run.sh [--release VERSION SEQUENCE] [PelvotecSetup arguments...]
# Settings: PELVOTEC_STUB_PORT (5443), PELVOTEC_STUB_STATE (stubs/.state), PELVOTEC_APP_SECONDS (30,
# how long the stand-in app runs).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${PELVOTEC_STUB_PORT:-5443}
state=${PELVOTEC_STUB_STATE:-$root/stubs/.state}
version=1.0.0.0
sequence=1
if [ "${1:-}" = --release ]; then
    version=$2 sequence=$3
    shift 3
fi
app_id=Pelvotec.Desktop.Test
build="$state/build"
mkdir -p "$state"

# Built apart from the solution's own output, so the tests keep their unstamped setup. The build's
# output is shown only when it fails.
quiet() { "$@" >"$state/build.log" 2>&1 || { cat "$state/build.log"; exit 1; }; }
quiet dotnet build "$root/stubs/UpdateServer" --artifacts-path "$build"
quiet dotnet build "$root/stubs/App" --artifacts-path "$build" -p:PelvotecAppId=$app_id
server="$build/bin/UpdateServer/debug/UpdateServer"
"$server" --state "$state" --keyOnly true
quiet dotnet build "$root/Pelvotec.Setup" --artifacts-path "$build" \
    -p:PelvotecAppId=$app_id -p:PelvotecUpdatePublicKey="$(cat "$state/update-public-key.txt")" \
    -p:PelvotecFeedUrl="https://localhost:$port/feed"
setup="$build/bin/PelvotecSetup/debug/PelvotecSetup"

release="$version $sequence $port"
if ! { [ -f "$state/server.pid" ] && kill -0 "$(cat "$state/server.pid")" 2>/dev/null \
        && [ "$(cat "$state/server.release")" = "$release" ]; }; then
    [ -f "$state/server.pid" ] && kill "$(cat "$state/server.pid")" 2>/dev/null && sleep 1
    rm -f "$state/localhost.pem"
    setsid "$server" --state "$state" --port "$port" --appId $app_id --version "$version" \
        --sequence "$sequence" --commit "$(git -C "$root" rev-parse HEAD)" \
        --app "$build/bin/Pelvotec/debug" --setup "$setup" >"$state/server.log" 2>&1 </dev/null &
    echo $! >"$state/server.pid"
    echo "$release" >"$state/server.release"
    for _ in $(seq 60); do
        [ -f "$state/localhost.pem" ] && (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.5
    done
    echo "update server: https://localhost:$port/feed serving $version (sequence $sequence), pid $(cat "$state/server.pid")"
fi

logs=("${XDG_DATA_HOME:-$HOME/.local/share}/Programs/Pelvotec Test/setup.log" "${TMPDIR:-/tmp}/$app_id.uninstall.log")
before=()
for log in "${logs[@]}"; do before+=("$( [ -f "$log" ] && wc -l <"$log" || echo 0)"); done

code=0
SSL_CERT_FILE="$state/localhost.pem" "$setup" "$@" </dev/null >"$state/setup.out" 2>&1 || code=$?
cat "$state/setup.out"
echo "PelvotecSetup $* exited $code"
for i in "${!logs[@]}"; do
    [ -f "${logs[$i]}" ] && tail -n "+$((before[i] + 1))" "${logs[$i]}" | sed "s|^|$(basename "${logs[$i]}"): |"
done
exit 0
