#!/usr/bin/env bash
# The start command: builds, starts the stand-ins for the VeltaVel account service and update feed
# (stubs/VeltaVel) and for the platform's merchant site (stubs/ArkSite), runs the program under Mono
# against them and stops them when it exits. Arguments go on to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ElnoTix.sln -nologo -v q
logs=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
start() { # name url command...
  local name=$1 url=$2; shift 2
  "$@" >"$logs/$name.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 120); do
    curl -sk -o /dev/null "$url" && return
    kill -0 "${pids[-1]}" 2>/dev/null || break
    sleep 0.5
  done
  echo "$name did not start; see $logs/$name.log" >&2; cat "$logs/$name.log" >&2; exit 1
}
start VeltaVel http://127.0.0.1:5077/api/v1/software/elnotix/release \
  dotnet stubs/VeltaVel/bin/Debug/net10.0/VeltaVel.dll --urls http://127.0.0.1:5077
start ArkSite https://127.0.0.1:8443/ \
  dotnet stubs/ArkSite/bin/Debug/net10.0/ArkSite.dll --data stubs/ArkSite/buyers.sample.json
echo "stand-ins running; logs (captcha codes too) in $logs" >&2
export VELTAVEL_BASE_URL=http://127.0.0.1:5077/
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS='--host-resolver-rules=MAP ark.xiaohongshu.com 127.0.0.1:8443 --ignore-certificate-errors'
export MONO_IOMAP=all
app=(mono DarenAssist.App/bin/Debug/net462/ElnoTixAssistant.exe "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${app[@]}"; else "${app[@]}"; fi
