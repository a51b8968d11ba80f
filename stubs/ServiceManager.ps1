# Stand-in for the Windows service manager's cmdlets, loaded by stubs/bin/powershell.exe. The one
# service, "Bralero Sign Printer Dispatcher", is the Watcher started with `make watcher`, known by
# the process id that it writes to $env:BRALERO_WATCHER_PID_FILE.

function Get-WatcherProcess {
    if (Test-Path $env:BRALERO_WATCHER_PID_FILE) {
        Get-Process -Id ([int](Get-Content $env:BRALERO_WATCHER_PID_FILE)) -ErrorAction SilentlyContinue
    }
}

function Get-Service {
    [CmdletBinding()] param([string]$Name)
    [pscustomobject]@{ Name = $Name; Status = if (Get-WatcherProcess) { 'Running' } else { 'Stopped' } }
}

function Stop-Service {
    [CmdletBinding()] param([string]$Name)
    $watcher = Get-WatcherProcess
    if ($watcher) { $watcher.Kill(); $watcher.WaitForExit(10000) | Out-Null }
}

# Starts the Watcher in the background as `make watcher` does, logging to watcher.log beside its
# process id file.
function Start-Service {
    [CmdletBinding()] param([string]$Name)
    if (Get-WatcherProcess) { return }
    $log = Join-Path (Split-Path $env:BRALERO_WATCHER_PID_FILE) 'watcher.log'
    Start-Process -FilePath make -ArgumentList '-C', (Split-Path $PSScriptRoot), 'watcher' -RedirectStandardOutput $log -RedirectStandardError "$log.err"
    $sw = [Diagnostics.Stopwatch]::StartNew()
    while (-not (Get-WatcherProcess) -and $sw.Elapsed.TotalSeconds -lt 30) { Start-Sleep -Milliseconds 200 }
    if (-not (Get-WatcherProcess)) { throw "Service '$Name' did not start." }
}
