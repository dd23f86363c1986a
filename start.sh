#!/usr/bin/env bash
# The start: builds the program and its stand-ins, brings up the stand-in GitHub on 127.0.0.1 with its release (kept
# in .run/github), points the program at it, and starts the program on the stand-in UI host: its window is text on
# this terminal and it takes the commands the README lists. With --checkout DIR it starts the launcher on a checkout of
# the stand-in repository in DIR (cloned the first time) instead. WELMELIX_* variables set by the caller are kept;
# STANDIN_FAIL_DIRECT=CODE makes the stand-in's direct release.json address answer that status.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
for project in src stubs/github stubs/game; do dotnet build "$root/$project" -nologo -v q -clp:NoSummary >&2; done
[ -x "$root/.tools/pwsh/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools/pwsh" >&2

github="$root/.run/github"
standin=(dotnet "$root/stubs/github/bin/Debug/net10.0/StandInGitHub.dll")
"${standin[@]}" write "$github" --game-bin "$root/stubs/game/bin/Debug/net10.0" --installer "$root/stubs/installer/welmelix-setup.exe"
rm -f "$root/.run/serve.txt"  # the lines read below are this server's, not a previous run's
"${standin[@]}" serve "$github" ${STANDIN_FAIL_DIRECT:+--fail-direct "$STANDIN_FAIL_DIRECT"} < /dev/null > "$root/.run/serve.txt" &
server=$!
trap 'kill $server 2> /dev/null' EXIT
until grep -qs '^ca=' "$root/.run/serve.txt"; do kill -0 $server; sleep 0.2; done
web=$(sed -n 's/^web=//p' "$root/.run/serve.txt")
export WELMELIX_GITHUB_WEB="${WELMELIX_GITHUB_WEB:-$web}" WELMELIX_GITHUB_API="${WELMELIX_GITHUB_API:-$web}"
export SSL_CERT_FILE="$github/ca.pem" PATH="$root/stubs/bin:$PATH"

app="$root/src/bin/Debug/net10.0-windows"
if [ "${1:-}" = --checkout ]; then
  [ -d "$2/.git" ] || git clone -q "$web/GalviRo/welmelix-recomp.git" "$2"
  mkdir -p "$2/launcher/app"
  find "$app" -maxdepth 1 -type f ! -name install.json -exec cp {} "$2/launcher/app/" \;
  app=$(cd "$2/launcher/app" && pwd)
fi
status=0
"$app/VelleTia" || status=$?
# "Open the launcher" and a launcher's own update start the program again, and "Move to the new launcher" starts it in
# the setup's folder (LauncherUpdate.SetupFolder): the stand-in GitHub stays up while a launcher from either folder, or
# the installer stand-in between one and the next, runs.
launchers=("$(realpath -m "$app/VelleTia")" "$(realpath -m "${XDG_DATA_HOME:-$HOME/.local/share}/Programs/WELMELIX/VelleTia")")
running() {
  pgrep -f 'welmelix-setup\.exe' > /dev/null && return
  for exe in /proc/[0-9]*/exe; do
    case $(readlink "$exe" 2> /dev/null) in "${launchers[0]}" | "${launchers[1]}") return 0 ;; esac
  done
  return 1
}
while running; do sleep 1; done
exit $status
