# Stand-in for the script that rebuilds the launcher from launcher/src once the launcher that started it has ended.
param([int]$WaitFor)

if ($WaitFor) { Wait-Process -Id $WaitFor -Timeout 60 -ErrorAction SilentlyContinue }
$logs = Join-Path $PSScriptRoot 'logs'
New-Item -ItemType Directory -Force $logs | Out-Null
Add-Content (Join-Path $logs 'update-launcher.log') "$(Get-Date -Format o) the launcher was rebuilt from launcher/src after process $WaitFor ended"
exit 0
