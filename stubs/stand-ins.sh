# Shared by stubs/start and tests/run (sourced, not run): installs what is missing from Debian's
# packages, builds, and starts the stand-ins: Xvfb when there is no display, and the web stand-in
# (stubs/webstub.py) for the sites and the licence server, trusted for this run only.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
STUB_PORT=18080

install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v Xvfb >/dev/null || missing+=(xvfb)
    command -v openssl >/dev/null || missing+=(openssl)
    command -v python3 >/dev/null || missing+=(python3)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

stop_stand_ins() {
    [ -n "${STUB_PID:-}" ] && kill "$STUB_PID" 2>/dev/null
    [ -n "${XVFB_PID:-}" ] && kill "$XVFB_PID" 2>/dev/null
    [ -n "${STATE:-}" ] && rm -rf "$STATE"
    return 0
}

# start_stand_ins [DATA_FILE]
start_stand_ins() {
    STATE=$(mktemp -d)
    trap stop_stand_ins EXIT
    if [ -z "${DISPLAY:-}" ]; then
        Xvfb -displayfd 5 -screen 0 1280x800x24 -nolisten tcp 5>"$STATE/display" 2>/dev/null &
        XVFB_PID=$!
        for _ in $(seq 50); do [ -s "$STATE/display" ] && break; sleep 0.1; done
        export DISPLAY=":$(cat "$STATE/display")"
    fi
    python3 "$ROOT/stubs/webstub.py" "$STATE/web" --port "$STUB_PORT" ${1:+--data "$1"} &
    STUB_PID=$!
    for _ in $(seq 100); do [ -e "$STATE/web/ready" ] || ! kill -0 "$STUB_PID" 2>/dev/null && break; sleep 0.2; done
    [ -e "$STATE/web/ready" ] || { echo "the web stand-in did not start" >&2; return 1; }
    # The run's certificate authority is trusted in a private Mono store only.
    export XDG_CONFIG_HOME="$STATE/config"
    cert-sync --quiet --user "$STATE/web/ca.crt" >/dev/null
    export http_proxy="http://127.0.0.1:$STUB_PORT" https_proxy="http://127.0.0.1:$STUB_PORT"
}
