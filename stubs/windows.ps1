# Stand-in for Windows itself, loaded by stubs/powershell.exe: functions named as the Windows-only
# cmdlets the setup script calls (they shadow them), answering from and changing the fake PC
# ($env:GHOST_PC): registry.json (HKCU:/HKLM: keys; locked.txt lists "key|value" or app names that
# refuse changes), appx.txt, processes.txt, services.txt, tasks.txt, adapters.txt, hardware.json,
# drivers.txt and restore-points.txt. Then it runs $env:GHOST_SCRIPT with the arguments given.
# The helpers are named Fake* so that no function of the script can shadow them.
if ($PSStyle) { $PSStyle.OutputRendering = 'PlainText' }

function FakeFile($n) { Join-Path $env:GHOST_PC $n }
function FakeLines($n) { @(Get-Content (FakeFile $n) -ErrorAction SilentlyContinue | Where-Object { $_ -ne '' }) }
function FakeSetLines($n, $lines) { Set-Content (FakeFile $n) @($lines) }
function FakeLocked($what) { if ((FakeLines locked.txt) -contains $what) { throw [UnauthorizedAccessException]"Requested registry access is not allowed." } }

# ---- registry: one JSON object of keys, each an object of values ----
function FakeIsReg($p) { "$p" -match '^HK(CU|LM):' }
function FakeReg {
    $r = @{}
    $j = Get-Content (FakeFile registry.json) -Raw | ConvertFrom-Json
    foreach ($k in $j.PSObject.Properties) { $v = @{}; foreach ($n in $k.Value.PSObject.Properties) { $v[$n.Name] = $n.Value }; $r[$k.Name] = $v }
    $r
}
function FakeSaveReg($r) { $r | ConvertTo-Json -Depth 4 | Set-Content (FakeFile registry.json) }

function Test-Path {
    if (-not (FakeIsReg $args[0])) { return Microsoft.PowerShell.Management\Test-Path @args }
    (FakeReg).ContainsKey("$($args[0])".TrimEnd('\'))
}
function New-Item {
    param([Parameter(Position = 0)]$Path, $ItemType, [switch]$Force)
    if (-not (FakeIsReg $Path)) { return Microsoft.PowerShell.Management\New-Item @PSBoundParameters }
    $r = FakeReg; $k = "$Path".TrimEnd('\')
    if (-not $r.ContainsKey($k)) { $r[$k] = @{}; FakeSaveReg $r }
    [pscustomobject]@{ Name = $k }
}
function Get-ItemProperty {
    param([Parameter(Position = 0)]$Path, [Parameter(Position = 1)]$Name)
    if (-not (FakeIsReg $Path)) { return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters }
    $v = (FakeReg)["$Path".TrimEnd('\')]
    if ($null -eq $v) { return }
    if ($Name) { if (-not $v.ContainsKey($Name)) { return }; $v = @{ $Name = $v[$Name] } }
    [pscustomobject]$v
}
function Set-ItemProperty {
    param([Parameter(Position = 0)]$Path, [Parameter(Position = 1)]$Name, [Parameter(Position = 2)]$Value, $Type)
    if (-not (FakeIsReg $Path)) { return Microsoft.PowerShell.Management\Set-ItemProperty @PSBoundParameters }
    $r = FakeReg; $k = "$Path".TrimEnd('\')
    if (-not $r.ContainsKey($k)) { throw "Cannot find path '$k' because it does not exist." }
    FakeLocked "$k|$Name"
    $r[$k][$Name] = $Value
    FakeSaveReg $r
}

# ---- store apps ----
function Get-AppxPackage {
    param([Parameter(Position = 0)][string]$Name = '*')
    foreach ($n in FakeLines appx.txt) { if ($n -like $Name) { [pscustomobject]@{ Name = $n; PackageFullName = "$($n)_1.0.0.0_x64__8wekyb3d8bbwe" } } }
}
function Remove-AppxPackage {
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][Alias('PackageFullName')][string]$Package)
    process
    {
        $n = ($Package -split '_')[0]
        FakeLocked $n
        FakeSetLines appx.txt (FakeLines appx.txt | Where-Object { $_ -ne $n })
    }
}

# ---- processes: "name MB [how many]" ----
function Get-Process {
    param([Parameter(Position = 0)][string[]]$Name = '*')
    foreach ($l in FakeLines processes.txt) {
        $f = -split $l
        if (-not ($Name | Where-Object { $f[0] -like $_ })) { continue }
        $count = 1; if ($f.Count -gt 2) { $count = [int]$f[2] }
        for ($i = 0; $i -lt $count; $i++) { [pscustomobject]@{ Name = $f[0]; WorkingSet64 = [long]$f[1] * 1MB } }
    }
}
function Stop-Process {
    param([Parameter(Position = 0)][string[]]$Name, [switch]$Force)
    FakeSetLines processes.txt (FakeLines processes.txt | Where-Object { $Name -notcontains (-split $_)[0] })
}
# A program the script starts runs detached (a Windows .exe through Mono), so it holds none of
# PowerShell's output open; it then counts as running. Opening a .theme file applies it.
function Start-Process {
    param([Parameter(Position = 0)][string]$FilePath, [Parameter(Position = 1)][string[]]$ArgumentList)
    if ($FilePath -like '*.theme') {
        $r = FakeReg; $k = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes'
        if (-not $r.ContainsKey($k)) { $r[$k] = @{} }
        $r[$k]['CurrentTheme'] = $FilePath; FakeSaveReg $r; return
    }
    $run = @($FilePath) + $ArgumentList
    if ($FilePath -like '*.exe' -and (Microsoft.PowerShell.Management\Test-Path -LiteralPath $FilePath -PathType Leaf)) { $run = @('mono') + $run }
    & /bin/sh -c '"$0" "$@" </dev/null >/dev/null 2>&1 &' @run
    FakeSetLines processes.txt ((FakeLines processes.txt) + "$([IO.Path]::GetFileNameWithoutExtension($FilePath)) 40")
}

# ---- services: "name|start type|status|display name|its process" ----
function FakeServices($Name, [scriptblock]$change) {
    $out = foreach ($l in FakeLines services.txt) {
        $f = $l -split '\|'
        if ($f[0] -eq $Name) { & $change $f }
        $f -join '|'
    }
    FakeSetLines services.txt $out
}
function Stop-Service {
    param([Parameter(Position = 0)][string]$Name, [switch]$Force)
    FakeServices $Name { param($f) $f[2] = 'Stopped'; if ($f[4]) { Stop-Process -Name $f[4] } }
}
function Start-Service { param([Parameter(Position = 0)][string]$Name) FakeServices $Name { param($f) $f[2] = 'Running' } }
function Set-Service {
    param([Parameter(Position = 0)][string]$Name, $StartupType)
    FakeServices $Name { param($f) $f[1] = $StartupType }
}

# ---- scheduled tasks: "path|name|state" ----
function Get-ScheduledTask {
    param($TaskPath = '*', $TaskName = '*')
    foreach ($l in FakeLines tasks.txt) {
        $f = $l -split '\|'
        if ($f[0] -like $TaskPath -and $f[1] -like $TaskName) { [pscustomobject]@{ TaskPath = $f[0]; TaskName = $f[1]; State = $f[2] } }
    }
}
function Disable-ScheduledTask {
    param($TaskPath, $TaskName)
    FakeSetLines tasks.txt (FakeLines tasks.txt | ForEach-Object { $f = $_ -split '\|'; if ($f[0] -eq $TaskPath -and $f[1] -eq $TaskName) { $f[2] = 'Disabled' }; $f -join '|' })
}

function Checkpoint-Computer {
    param($Description, $RestorePointType)
    Add-Content (FakeFile restore-points.txt) "$(Get-Date -Format s)|$Description|$RestorePointType"
}

# ---- network adapters: "name|status|IPv4 DNS|IPv6 DNS" (dhcp: from the router) ----
function Get-NetAdapter {
    foreach ($l in FakeLines adapters.txt) { $f = $l -split '\|'; [pscustomobject]@{ Name = $f[0]; Status = $f[1] } }
}
function Get-DnsClientServerAddress {
    param($InterfaceAlias, $AddressFamily)
    foreach ($l in FakeLines adapters.txt) {
        $f = $l -split '\|'
        if ($f[0] -ne $InterfaceAlias) { continue }
        $d = $f[2]; if ($d -eq 'dhcp') { $d = '192.168.1.1' }
        [pscustomobject]@{ ServerAddresses = @($d -split ',') }
    }
}
function Set-DnsClientServerAddress {
    param($InterfaceAlias, [string[]]$ServerAddresses, [switch]$ResetServerAddresses)
    $v4 = ($ServerAddresses | Where-Object { $_ -notlike '*:*' }) -join ','
    $v6 = ($ServerAddresses | Where-Object { $_ -like '*:*' }) -join ','
    FakeSetLines adapters.txt (FakeLines adapters.txt | ForEach-Object {
        $f = $_ -split '\|'
        if ($f[0] -eq $InterfaceAlias) { if ($ResetServerAddresses) { $f[2] = $f[3] = 'dhcp' } else { $f[2] = $v4; $f[3] = $v6 } }
        $f -join '|' })
}

# ---- WMI: the hardware from hardware.json; a real process by its id, a Windows .exe run by Mono
# showing as that .exe, and the script's own parent being what started stubs/powershell.exe ----
function Get-CimInstance {
    param([Parameter(Position = 0)]$ClassName, $Filter)
    $h = Get-Content (FakeFile hardware.json) -Raw | ConvertFrom-Json
    switch ($ClassName) {
        'Win32_Processor' { [pscustomobject]@{ Name = $h.cpu; NumberOfCores = $h.cores } }
        'Win32_VideoController' { [pscustomobject]@{ Name = $h.gpu } }
        'Win32_ComputerSystem' { [pscustomobject]@{ TotalPhysicalMemory = [long]$h.ramGB * 1GB } }
        'Win32_LogicalDisk' { [pscustomobject]@{ DeviceID = 'C:'; Size = [long]$h.diskGB * 1GB; FreeSpace = [long]$h.freeGB * 1GB } }
        'Win32_OperatingSystem' {
            $used = $h.baseMB + ((Get-Process | Measure-Object WorkingSet64 -Sum).Sum / 1MB)
            [pscustomobject]@{ Caption = $h.os; BuildNumber = $h.build
                TotalVisibleMemorySize = [long]$h.ramGB * 1MB; FreePhysicalMemory = [long](($h.ramGB * 1KB - $used) * 1KB) }
        }
        'Win32_Process' {
            $id = [int]($Filter -replace '\D', '')
            $argv = (Get-Content "/proc/$id/cmdline" -Raw) -split "`0"
            $exe = (Get-Item "/proc/$id/exe").Target
            $cs = $argv | Where-Object { $_ -like '*.exe' } | Select-Object -First 1
            if ($exe -like '*mono*' -and $cs) { $exe = [IO.Path]::GetFullPath([IO.Path]::Combine((Get-Item "/proc/$id/cwd").Target, $cs)) }
            $parent = [int]((Get-Content "/proc/$id/stat" -Raw) -split ' ')[3]
            if ($id -eq $PID) { $parent = [int]$env:GHOST_PARENT }
            [pscustomobject]@{ ProcessId = $id; ParentProcessId = $parent; ExecutablePath = $exe }
        }
    }
}

# ---- Windows Update's driver search: drivers.txt holds the newer drivers it offers ----
function New-Object {
    param([Parameter(Position = 0)]$TypeName, [Parameter(Position = 1)]$ArgumentList, $ComObject)
    if ($ComObject -ne 'Microsoft.Update.Session') { return Microsoft.PowerShell.Utility\New-Object @PSBoundParameters }
    $s = [pscustomobject]@{}
    $s | Add-Member ScriptMethod CreateUpdateSearcher {
        [pscustomobject]@{} | Add-Member ScriptMethod Search { [pscustomobject]@{ Updates = @(FakeLines drivers.txt | ForEach-Object { [pscustomobject]@{ Title = $_ } }) } } -PassThru }
    $s | Add-Member ScriptMethod CreateUpdateDownloader { [pscustomobject]@{ Updates = $null } | Add-Member ScriptMethod Download { } -PassThru }
    $s | Add-Member ScriptMethod CreateUpdateInstaller {
        [pscustomobject]@{ Updates = $null } | Add-Member ScriptMethod Install {
            $done = @($this.Updates | ForEach-Object { $_.Title })
            FakeSetLines drivers.txt (FakeLines drivers.txt | Where-Object { $done -notcontains $_ })
            [pscustomobject]@{ RebootRequired = $done.Count -gt 0 } } -PassThru }
    $s
}

# SystemParametersInfo (user32) is what applies a wallpaper or cursors; here it is recorded.
if ($args -contains '-Gui') {
    Add-Type -TypeDefinition @'
namespace Ghost { public static class Win { public static int SystemParametersInfo(int a, int b, string c, int d) {
    System.IO.File.AppendAllText(System.Environment.GetEnvironmentVariable("GHOST_PC") + "/calls.log", "SystemParametersInfo " + a + " " + c + "\n"); return 1; } } }
'@
}

$global:LASTEXITCODE = 0
& $env:GHOST_SCRIPT @args
exit $LASTEXITCODE
