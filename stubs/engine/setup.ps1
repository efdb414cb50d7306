# Stand-in for the engine's installer, run by PowerShell 7: makes the venv at <Home>/venv with the
# machine's python3, gives it Scripts/python.exe where it has bin/python, and checks ffmpeg and ffprobe.
$Root = if ($env:FVC_HOME) { $env:FVC_HOME } else { Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'FreeVoiceConvert' }
$Venv = Join-Path $Root 'venv'
Write-Output "making the venv at $Venv"
& python3 -m venv $Venv
if ($LASTEXITCODE -ne 0) { Write-Output 'python3 -m venv failed'; exit 1 }
$Exe = Join-Path $Venv 'Scripts/python.exe'
if (-not (Test-Path $Exe) -and (Test-Path "$Venv/bin/python")) {
    Write-Output "linking $Exe to bin/python"
    New-Item -ItemType Directory -Force (Join-Path $Venv 'Scripts') | Out-Null
    New-Item -ItemType SymbolicLink -Path $Exe -Target "$Venv/bin/python" | Out-Null
}
foreach ($Tool in 'ffmpeg', 'ffprobe') {
    Write-Output "checking $Tool"
    try { & $Tool -version | Out-Null } catch { Write-Output "$Tool does not run: $_"; exit 1 }
    if ($LASTEXITCODE -ne 0) { Write-Output "$Tool does not run"; exit 1 }
}
Write-Output 'the engine is installed'
exit 0
