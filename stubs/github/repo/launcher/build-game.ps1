# Stand-in for the game's build script (the real one recompiles the game with the ReXGlue SDK): it prints the
# steps, writes the logs the launcher reads, and puts the stand-in game (standin/game) where the build puts the game.
# STANDIN_BUILD_SECONDS: about how long the whole run takes (4); STANDIN_BUILD_FAIL=1: the compile step fails.
param([string]$Toolchain, [string]$ToolsDir, [string]$SdkBundle, [string]$SdkBundleSha256, [switch]$ResetSdk, [switch]$Update)

$root = Split-Path -Parent $PSScriptRoot
Set-Location $root
Write-Output "build-game.ps1 -Toolchain '$Toolchain' -ToolsDir '$ToolsDir' -SdkBundle '$SdkBundle' -SdkBundleSha256 '$SdkBundleSha256' -ResetSdk:$ResetSdk -Update:$Update"

if ($Update) {
    Write-Output '==> Updating the source'
    git pull --ff-only
    if ($LASTEXITCODE -ne 0) {
        Write-Output "error: git pull --ff-only exited with $LASTEXITCODE"
        exit 1
    }
}

$steps = @()
if ($ResetSdk) { $steps += , @('Re-patching the SDK', 'sdk-build') }
$steps += , @("Recompiling the game's code", 'codegen')
$steps += , @('Configuring the game build', 'configure')
$steps += , @('Compiling the game', 'build')

$seconds = if ($env:STANDIN_BUILD_SECONDS) { [double]$env:STANDIN_BUILD_SECONDS } else { 4 }
$lines = 5
$pause = [int]($seconds * 1000 / ($steps.Count * $lines))
$logs = Join-Path $root 'out/logs'
New-Item -ItemType Directory -Force $logs | Out-Null

foreach ($step in $steps) {
    Write-Output "==> $($step[0])"
    $log = Join-Path $logs "$($step[1]).log"
    Set-Content $log "$($step[0])"
    for ($i = 1; $i -le $lines; $i++) {
        Start-Sleep -Milliseconds $pause
        if ($step[1] -eq 'build' -and $env:STANDIN_BUILD_FAIL -eq '1' -and $i -eq 3) {
            $message = "error: compiling unit$i.cpp failed (STANDIN_BUILD_FAIL=1); see $log"
            Add-Content $log $message
            Write-Output $message
            exit 1
        }
        $line = "[$i/$lines] compiling $($step[1])/unit$i.cpp"
        Add-Content $log $line
        Write-Output $line
    }
}

$build = Join-Path $root 'out/build/win-amd64-release'
New-Item -ItemType Directory -Force $build | Out-Null
Copy-Item -Recurse -Force (Join-Path $root 'standin/game/*') $build
$exe = Join-Path $build 'welmelix.exe'
Move-Item -Force (Join-Path $build 'welmelix') $exe
if (-not $IsWindows) { chmod +x $exe }
git rev-parse HEAD | Set-Content (Join-Path $root 'launcher/built-commit.txt')
Write-Output '==> Done'
exit 0
