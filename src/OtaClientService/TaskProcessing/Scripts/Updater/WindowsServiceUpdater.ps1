# Updates the agent that runs as a Windows service. Started by the agent from its update folder
# with -BaseDir (the program folder), -BackupDirectory and, for a clean install, -Clean.
# It waits until the service whose program lies in BaseDir has stopped, backs up BaseDir (without
# the update folder), removes the old files with -Clean, copies the new build from the newest
# folder in the update folder other than the backup, and starts the service again. If a step
# fails, the backup is copied back before the service starts.
param(
    [Parameter(Mandatory = $true)][string]$BaseDir,
    [Parameter(Mandatory = $true)][string]$BackupDirectory,
    [switch]$Clean
)

$ErrorActionPreference = 'Stop'
$updateDirectory = $PSScriptRoot
$updateDirectoryName = Split-Path $updateDirectory -Leaf
Start-Transcript -Path (Join-Path $updateDirectory 'updater.log') -Force | Out-Null

$service = Get-CimInstance Win32_Service | Where-Object { $_.PathName -like "*$BaseDir\*" } | Select-Object -First 1
$installDirectory = Get-ChildItem $updateDirectory -Directory |
    Where-Object { $_.Name -ne (Split-Path $BackupDirectory -Leaf) } |
    Sort-Object LastWriteTime -Descending | Select-Object -First 1
Write-Output "BaseDir=$BaseDir BackupDirectory=$BackupDirectory Clean=$Clean Service=$($service.Name) InstallDirectory=$($installDirectory.FullName)"

if ($service) {
    (Get-Service -Name $service.Name).WaitForStatus('Stopped', [TimeSpan]::FromMinutes(2))
}

if (Test-Path $BackupDirectory) { Remove-Item $BackupDirectory -Recurse -Force }
New-Item -ItemType Directory -Path $BackupDirectory | Out-Null
Get-ChildItem $BaseDir | Where-Object { $_.Name -ne $updateDirectoryName } | Copy-Item -Destination $BackupDirectory -Recurse -Force

try {
    if ($Clean) {
        Get-ChildItem $BaseDir | Where-Object { $_.Name -ne $updateDirectoryName } | Remove-Item -Recurse -Force
    }
    Get-ChildItem $installDirectory.FullName | Copy-Item -Destination $BaseDir -Recurse -Force
}
catch {
    Write-Output "Update failed, restoring the backup: $_"
    Get-ChildItem $BackupDirectory | Copy-Item -Destination $BaseDir -Recurse -Force
}

if ($service) {
    Start-Service -Name $service.Name
}
Stop-Transcript | Out-Null
