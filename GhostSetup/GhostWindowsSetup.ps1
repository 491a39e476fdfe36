# Ghost Windows Setup's own script, for Windows PowerShell 5.1.
#   -Scan                   prints what this PC has and what can be done, one line an item (Plan.Parse)
#   -Gui -ChoicesFile FILE  does the picks in FILE (Plan.ToJson) and prints its progress (MainForm.OnLine)
param([switch]$Scan, [switch]$Gui, [string]$ChoicesFile)

[Console]::OutputEncoding = New-Object Text.UTF8Encoding $false
$ProgressPreference = 'SilentlyContinue'
function Say($line) { [Console]::Out.WriteLine($line) }

$Cur = 'HKCU:\Software\Microsoft\Windows\CurrentVersion'
$Adv = "$Cur\Explorer\Advanced"
$Pers = "$Cur\Themes\Personalize"
$RunKeys = "$Cur\Run", 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run'
$Styles = 'small', 'crosshair', 'dot', 'ghost', 'neon'
$Walls = 'aurora', 'midnight', 'neon', 'nebula', 'tide'
$Accents = [ordered]@{ cyan = '72E2F7'; violet = 'A78BFA'; pink = 'F472B6'; green = '4ADE80'; amber = 'FBBF24'; red = 'F87171' }

# Store apps that can go: pattern|name|group|ticked by default.
$Junk = @(
    'Microsoft.BingNews|News|Microsoft extras|1', 'Microsoft.BingWeather|Weather|Microsoft extras|1',
    'Microsoft.GetHelp|Get Help|Microsoft extras|1', 'Microsoft.Getstarted|Tips|Microsoft extras|1',
    'Microsoft.WindowsFeedbackHub|Feedback Hub|Microsoft extras|1', 'Microsoft.WindowsMaps|Maps|Microsoft extras|1',
    'Microsoft.Todos|To Do|Microsoft extras|0', 'Clipchamp.Clipchamp|Clipchamp|Microsoft extras|1',
    'Microsoft.PowerAutomateDesktop|Power Automate|Microsoft extras|1', 'MicrosoftWindows.Client.WebExperience|Widgets|Microsoft extras|1',
    'Microsoft.WindowsCamera|Camera|Microsoft extras|0', 'Microsoft.GamingApp|Xbox|Xbox|0',
    'Microsoft.XboxGamingOverlay|Game Bar|Xbox|0', 'Microsoft.YourPhone|Phone Link|Phone and chat|1',
    'MSTeams|Teams|Phone and chat|1', 'Microsoft.SkypeApp|Skype|Phone and chat|1',
    'Microsoft.MicrosoftSolitaireCollection|Solitaire Collection|Trial games and promos|1', '*CandyCrush*|Candy Crush|Trial games and promos|1',
    '*Disney*|Disney+|Trial games and promos|1')
$Groups = 'Microsoft extras|Apps most people never open', 'Xbox|Keep these if you play Game Pass games',
    'Phone and chat|Easy to get back from the Store', 'Trial games and promos|Put there by Microsoft or the PC maker'

# Apps to install: winget id|name|group|colour|letters|what it is.
$Gets = @(
    'Mozilla.Firefox|Firefox|Browsers|FF7139|Fx|A fast, private web browser', 'Google.Chrome|Chrome|Browsers|4285F4|Ch|Google''s web browser',
    'Brave.Brave|Brave|Browsers|FB542B|Br|Blocks ads and trackers', 'Discord.Discord|Discord|Chat and calls|5865F2|Di|Voice, video and text chat',
    'Zoom.Zoom|Zoom|Chat and calls|2D8CFF|Zm|Video meetings', 'VideoLAN.VLC|VLC|Music and video|FF8800|VL|Plays any video or music file',
    'OBSProject.OBSStudio|OBS Studio|Music and video|302E31|OB|Record or stream your screen', 'Spotify.Spotify|Spotify|Music and video|1DB954|Sp|Music and podcasts',
    'Valve.Steam|Steam|Games|1B2838|St|The biggest PC game store', 'EpicGames.EpicGamesLauncher|Epic Games|Games|313131|Ep|Free games every week',
    '7zip.7zip|7-Zip|Tools|2F6DB5|7z|Opens zip, rar and 7z files', 'Notepad++.Notepad++|Notepad++|Tools|90E59A|N+|A better Notepad')
$Essentials = 'Microsoft.VCRedist.2015+.x64|Visual C++ 2015-2022 (64-bit)', 'Microsoft.VCRedist.2013.x64|Visual C++ 2013 (64-bit)',
    'Microsoft.DotNet.DesktopRuntime.8|.NET 8 Desktop Runtime'

# Swaps: id|Windows' app (store name)|its name|colour|letters|winget id|pick|colour|letters|why|what happens|removes Windows' app.
$SwapDefs = @(
    'snip|Microsoft.ScreenSketch|Snipping Tool|0078D4|Sn|ShareX.ShareX|ShareX|2E7BD6|SX|Screenshots, screen recordings and quick edits in one free app.|ShareX takes your screenshots; Snipping Tool is removed.|1',
    'office|Microsoft.MicrosoftOfficeHub|Microsoft 365|D83B01|M|TheDocumentFoundation.LibreOffice|LibreOffice|18A303|LO|Word, Excel and PowerPoint files with no subscription.|LibreOffice opens your documents; Microsoft 365 stays in case you need it.|0',
    'photos|Microsoft.Windows.Photos|Photos|0063B1|Ph|DuongDieuPhap.ImageGlass|ImageGlass|F5A623|IG|Opens pictures at once, with no slow start.|ImageGlass opens your pictures; Photos is removed, and its video editor with it.|1',
    'mail|Microsoft.OutlookForWindows|Outlook (new)|0F6CBD|Ou|Mozilla.Thunderbird|Thunderbird|0A84FF|Th|Mail and calendar with no ads.|Thunderbird handles your mail; Outlook (new) is removed.|1')

# The data-collection tasks Ghost Lite turns off: path|name.
$Tasks = @(
    '\Microsoft\Windows\Application Experience\|Microsoft Compatibility Appraiser', '\Microsoft\Windows\Application Experience\|ProgramDataUpdater',
    '\Microsoft\Windows\Application Experience\|MareBackup', '\Microsoft\Windows\Autochk\|Proxy',
    '\Microsoft\Windows\Customer Experience Improvement Program\|Consolidator', '\Microsoft\Windows\Customer Experience Improvement Program\|UsbCeip',
    '\Microsoft\Windows\DiskDiagnostic\|Microsoft-Windows-DiskDiagnosticDataCollector', '\Microsoft\Windows\Feedback\Siuf\|DmClient',
    '\Microsoft\Windows\Feedback\Siuf\|DmClientOnScenarioDownload', '\Microsoft\Windows\Windows Error Reporting\|QueueReporting',
    '\Microsoft\Windows\Maps\|MapsUpdateTask')
# What each lite level stops running now, added to the lighter level's.
$LiteStops = @{ light = 'Widgets', 'WidgetService'; ultra = 'PhoneExperienceHost', 'SearchIndexer' }
$Dns = [ordered]@{ cloudflare = '1.1.1.1', '1.0.0.1', '2606:4700:4700::1111', '2606:4700:4700::1001'
    google = '8.8.8.8', '8.8.4.4', '2001:4860:4860::8888', '2001:4860:4860::8844'
    quad9 = '9.9.9.9', '149.112.112.112', '2620:fe::fe', '2620:fe::9'
    adguard = '94.140.14.14', '94.140.15.15', '2a10:50c0::ad1:ff', '2a10:50c0::ad2:ff' }
# Temp files (over a day old) and caches: folders under the user's and Windows' folders.
$TempDirs = "$env:TEMP", "$env:WINDIR\Temp", "$env:LOCALAPPDATA\CrashDumps", "$env:ProgramData\Microsoft\Windows\WER\ReportArchive", "$env:ProgramData\Microsoft\Windows\WER\ReportQueue"
$CacheDirs = "$env:LOCALAPPDATA\Microsoft\Edge\User Data\Default\Cache", "$env:LOCALAPPDATA\Google\Chrome\User Data\Default\Cache",
    "$env:LOCALAPPDATA\D3DSCache", "$env:LOCALAPPDATA\Microsoft\Windows\Explorer\thumbcache_*", "$env:WINDIR\SoftwareDistribution\Download"

function Fields($s) { $s -split '\|' }
function Name($v) { $m = @{ cyan = 'Ghost cyan'; small = 'Small red'; adguard = 'AdGuard' }; if ($m[$v]) { $m[$v] } else { $v.Substring(0, 1).ToUpper() + $v.Substring(1) } }
function RegGet($path, $name) { $p = Get-ItemProperty -Path $path -Name $name -ErrorAction SilentlyContinue; if ($p) { $p.$name } }
function Installed {
    $ids = @{}
    if (-not (Get-Command winget.exe -ErrorAction SilentlyContinue)) { return $ids }
    $f = Join-Path $env:TEMP 'ghost-apps.json'
    winget.exe export -o $f --accept-source-agreements 2>$null | Out-Null
    if (Test-Path $f) {
        foreach ($s in (Get-Content $f -Raw | ConvertFrom-Json).Sources) { foreach ($p in $s.Packages) { $ids[$p.PackageIdentifier] = 1 } }
        Remove-Item $f
    }
    $ids
}
# Files under the folders, skipping this script's own work folder; -Old only those over a day old.
function Files($dirs, [switch]$Old) {
    $cut = (Get-Date).AddDays(-1)
    foreach ($d in $dirs) {
        Get-ChildItem -Path $d -Recurse -Force -File -ErrorAction SilentlyContinue |
            Where-Object { -not $_.FullName.StartsWith($PSScriptRoot) -and (-not $Old -or $_.LastWriteTime -lt $cut) }
    }
}
function MB($files) { [int](($files | Measure-Object Length -Sum).Sum / 1MB) }
function Size($mb) { if ($mb -ge 1024) { ($mb / 1024).ToString('0.0', [Globalization.CultureInfo]::InvariantCulture) + ' GB' } else { "$mb MB" } }
# Start-up entries: a Run value, on unless Task Manager's StartupApproved copy says off (odd first byte).
function StartupEntries {
    foreach ($k in $RunKeys) {
        $run = Get-ItemProperty -Path $k -ErrorAction SilentlyContinue
        if (-not $run) { continue }
        $ok = $k -replace 'CurrentVersion\\Run$', 'CurrentVersion\Explorer\StartupApproved\Run'
        foreach ($v in $run.PSObject.Properties) {
            if ($v.Name -like 'PS*') { continue }
            $b = RegGet $ok $v.Name
            [pscustomobject]@{ Id = $v.Name; Key = $k; Approved = $ok; On = (-not $b -or $b[0] % 2 -eq 0) }
        }
    }
}
function StartupName($id) {
    switch -wildcard ($id) {
        'MicrosoftEdgeAutoLaunch*' { 'Microsoft Edge' } 'OneDrive' { 'Microsoft OneDrive' } 'SecurityHealth' { 'Windows Security icon' }
        'RtkAud*' { 'Realtek audio' } 'EpicGamesLauncher' { 'Epic Games Launcher' } 'GhostClock' { 'Ghost desktop clock' } default { $id }
    }
}
function Opt($key, $kind, $cat, $group, $icon, $title, $desc, $time, $details, $more) {
    $o = [ordered]@{ key = $key; kind = $kind; cat = $cat; group = $group; icon = $icon; title = $title; desc = $desc; time = $time; def = $false; details = @($details) }
    if ($more) { foreach ($k in $more.Keys) { $o[$k] = $more[$k] } }
    $o
}
function Pick($values, $labels, $summaries, $def) { @{ values = @($values); labels = @($labels); summaries = @($summaries); def = $def } }

function Do-Scan {
    $appx = @(Get-AppxPackage | ForEach-Object { $_.Name })
    $have = Installed
    $procs = @(Get-Process)
    $startup = @(StartupEntries | Where-Object { $_.On })
    $found = @($Junk | Where-Object { $appx -like (Fields $_)[0] })
    $missing = @($Essentials | Where-Object { -not $have[(Fields $_)[0]] })
    $updates = 0
    if ($have.Count -gt 0 -and ((winget.exe upgrade --accept-source-agreements 2>$null | Out-String) -match '(\d+) upgrades? available')) { $updates = [int]$Matches[1] }
    $space = MB (Files $TempDirs -Old)
    $caches = MB (Files $CacheDirs)
    $up = @(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' })
    $now = 'your router''s'
    foreach ($a in $up) {
        $s = @((Get-DnsClientServerAddress -InterfaceAlias $a.Name -AddressFamily IPv4).ServerAddresses)
        foreach ($d in $Dns.Keys) { if ($Dns[$d] -contains $s[0]) { $now = Name $d } }
    }
    $plan = (powercfg.exe /getactivescheme) -join ' '
    $os = Get-CimInstance Win32_OperatingSystem
    $set = @{
        gamebar = (RegGet 'HKCU:\Software\Microsoft\GameBar' 'UseNexusForGameBarEnabled') -eq 0
        sticky = (RegGet 'HKCU:\Control Panel\Accessibility\StickyKeys' 'Flags') -eq '506'
        games = (RegGet 'HKCU:\Control Panel\Mouse' 'MouseSpeed') -eq '0'
        shutdown = (RegGet 'HKLM:\SYSTEM\CurrentControlSet\Control' 'WaitToKillServiceTimeout') -eq '2000'
        privacy = (RegGet "$Cur\AdvertisingInfo" 'Enabled') -eq 0
        privplus = (RegGet 'HKCU:\Software\Microsoft\InputPersonalization' 'RestrictImplicitTextCollection') -eq 1
        ultimate = $plan -match 'Ultimate'
    }

    $opts = @(
        (Opt restorePoint check '' '' undo 'Make a restore point first' 'So System Restore can take Windows back to how it is now.' 1 `
            'Makes a System Restore point before anything else changes.' @{ def = $true }),
        (Opt clean tile apps 'Remove and replace' clean 'Remove junk apps' 'Take out the trial games, ads and extras Windows came with.' 2 @(
            'Removes the apps ticked on its page, for your account. The Microsoft Store can put any of them back.',
            'Turns off ads, tips and promo apps that install themselves.', 'Keeps Start search on your PC; Copilot and Recall off.',
            'File Explorer shows file extensions and opens on This PC.') @{ page = 'remove' }),
        (Opt swap tile apps 'Remove and replace' swap 'Swap Windows apps' 'Swap Windows'' own apps for lighter, free ones.' 1 @(
            'Installs each pick you choose, straight from its maker, with winget.', 'Only then removes Windows'' own app. The Microsoft Store can put it back.') @{ page = 'swap' }),
        (Opt install tile apps 'Install and update' install 'Install apps' 'Browsers, chat, games and tools, installed quietly in one go.' 0 @(
            'Installs the apps you pick with winget, straight from their makers.', 'Apps you already have are skipped.') @{ page = 'install' }),
        (Opt updates tile apps 'Install and update' updates 'Update your apps' 'Bring every app winget knows about up to date.' 5 @(
            'Runs winget upgrade for all your apps, quietly.', 'An app that is open may finish updating when it closes.')),
        (Opt essentials tile apps 'Install and update' essentials 'Install the essentials' 'The Visual C++ and .NET runtimes many apps and games need.' 2 @(
            'Installs whichever of these is missing: ' + (($Essentials | ForEach-Object { (Fields $_)[1] }) -join ', ') + '.')),
        (Opt startup tile speed 'Start-up' startup 'Faster start-up' 'Stop apps opening by themselves when Windows starts.' 0 @(
            'Turns off the start-up entries ticked on its page, the way Task Manager does.', 'They still open when you click them.') @{ page = 'startup' }),
        (Opt games tile speed Games games 'Speed up games' 'Game Mode, GPU scheduling, snappier menus and no mouse acceleration.' 1 @(
            'Game Mode and hardware GPU scheduling on (GPU scheduling after a restart).', 'Menus open at once, and start-up apps aren''t held back.',
            'Optimisations for windowed games and variable refresh rate on.', 'Mouse acceleration off.')),
        (Opt gamebar tile speed Games play 'Quiet Game Bar' 'No Game Bar pop-ups from the controller or when a game starts.' 0 @(
            'The Xbox button no longer opens Game Bar, and its tips don''t show when a game starts.', 'Win+G still opens it.')),
        (Opt sticky tile speed 'Windows itself' info 'No Sticky Keys pop-up' 'Pressing Shift five times no longer stops your game.' 0 @(
            'Turns off the shortcuts for Sticky Keys, Filter Keys and Toggle Keys (after you sign out and in).', 'The features themselves stay in Settings.')),
        (Opt shutdown tile speed 'Windows itself' clock 'Faster shutdown' 'Shut down and restart without the long wait for stuck apps.' 0 @(
            'Shutdown and restart wait 2 seconds for stuck apps and services, not 5 to 20.')),
        (Opt parts tile speed 'Windows itself' cpu 'Keep USB and PCI Express awake' 'No lag from devices waking up while plugged in.' 0 @(
            'USB selective suspend and PCI Express link power saving off when plugged in, in the power plan in use.')),
        (Opt ultimate tile speed 'Windows itself' bolt 'Max performance power plan' 'The Ultimate Performance power plan: no power saving at all.' 0 @(
            'Adds the Ultimate Performance power plan and turns it on.', 'Change it back in Settings > System > Power, or with Balanced power plan on Tools.')),
        (Opt lite level speed 'Windows itself' lite 'Ghost Lite' 'Stop the background extras Windows keeps running.' 1 @(
            'light|Edge only runs when you open it.', 'light|Widgets board off.', "light|$($Tasks.Count) background data-collection tasks off.",
            'light|Crash reports aren''t sent to Microsoft.', 'light|Downloaded Maps Manager and Distributed Link Tracking Client start only when needed.',
            'ultra|Store apps don''t run in the background.', 'ultra|Phone Link only runs when you open it.',
            'ultra|Search indexing off. Start still finds apps and settings.', 'ultra|SysMain off.',
            'ultra|Windows services share fewer processes (after a restart).', 'ultra|Window animations off. The taskbar still slides.',
            'Never turns off Windows Update, Defender or the firewall.') `
            ((Pick keep, light, ultra 'No change', Light, Lightest @('With Faster start-up: fewer apps open when Windows starts') keep) + @{ ours = @('startup') })),
        (Opt dnsServer level network Connection dns 'Faster DNS' "Pick who looks up website names for you. Now: $now." 1 @(
            'Sets the DNS servers, IPv4 and IPv6, on every connected network adapter.', 'Automatic puts back the ones your router gives.',
            'DNS back to automatic on Tools undoes it.') `
            (Pick (@('keep', 'auto') + $Dns.Keys) (@('No change', 'Automatic') + ($Dns.Keys | ForEach-Object { Name $_ })) @(
                'DNS stays as it is.', 'Your router''s DNS, as Windows comes.', 'Cloudflare: 1.1.1.1, usually the fastest.',
                'Google: 8.8.8.8, fast and steady.', 'Quad9: 9.9.9.9, blocks known harmful sites.', 'AdGuard: blocks ads and trackers for every app.') keep)),
        (Opt netfresh tile network Connection dns 'Refresh the connection' 'Clear remembered addresses: fixes sites that won''t load.' 0 @(
            'Clears the DNS cache and the address (ARP) cache.')),
        (Opt wifi tile network Connection wifi 'Wi-Fi at full power' 'No Wi-Fi power saving while plugged in.' 0 @(
            'Sets the wireless adapter''s power saving to maximum performance when plugged in, in the power plan in use.')),
        (Opt privacy tile privacy Privacy privacy 'Send Microsoft less' 'Advertising ID, tailored tips and extra diagnostic data off.' 1 @(
            'Advertising ID and tailored experiences off.', 'Diagnostic data down to the required minimum; its telemetry service off.',
            'Turns off ads and tips too, and keeps Start search on your PC.')),
        (Opt privplus tile privacy Privacy privacy 'Stricter privacy' 'No typing profile, clipboard sync, app inventory or Edge reports.' 0 @(
            'Windows stops learning from what you type and write.', 'Clipboard history isn''t synced to other devices.',
            'No app inventory sent to Microsoft.', 'Edge sends no diagnostic data or browsing reports.')),
        (Opt space tile clean 'Free up space' space 'Free up space' 'Clear old temp files and crash reports.' 1 @(
            'Deletes files over a day old in your temp folder and Windows'' temp folder.', 'Deletes saved crash dumps and error reports.',
            'Anything in use is left alone.')),
        (Opt caches tile clean 'Free up space' disk 'Clear caches' 'Browser, graphics, thumbnail and Windows Update caches. They fill again as needed.' 2 @(
            'Empties the Edge and Chrome caches (not your history, passwords or cookies).', 'Empties the graphics shader and thumbnail caches.',
            'Empties Windows Update''s download cache.', 'Anything in use is left alone.')),
        (Opt drivers tile drivers Drivers drivers 'Update drivers' 'Get the newest drivers Windows Update has for this PC.' 5 @(
            'Searches Windows Update for newer drivers and installs them.', 'A new driver may need a restart.')),
        (Opt wallpaper wallpaper look '' palette 'Dark Ghost look' 'Dark mode, a Ghost wallpaper and a matching accent colour.' 1 @(
            'Dark mode for apps and Windows.', 'The accent colour you pick, on Start, the taskbar and title bars.',
            'The wallpaper on the desktop, the lock screen and the sign-in screen.', 'Shuffle changes the wallpaper every 30 minutes.') `
            (Pick (@('keep', 'shuffle') + $Walls) (@('No change', 'Shuffle') + ($Walls | ForEach-Object { Name $_ })) @() keep)),
        (Opt accentColor accent look '' palette 'Accent colour' 'The colour of Start, the taskbar and title bars.' 0 @() `
            ((Pick (@('keep') + $Accents.Keys) (@('No change') + ($Accents.Keys | ForEach-Object { Name $_ })) @() keep) + @{ colors = @('') + $Accents.Values })),
        (Opt pointer pointer look '' cursor 'Mouse pointer' 'Ghost''s own pointers, made for this PC.' 0 @(
            'Sets the arrow, link, busy and text pointers as your pointer scheme.', 'Windows puts Windows'' own pointers back.') `
            (Pick (@('keep', 'windows') + $Styles) (@('No change', 'Windows') + ($Styles | ForEach-Object { Name $_ })) @(
                'Your pointer stays as it is.', 'Windows'' own white arrow, as it came.', 'A small red crosshair you can see in any game.',
                'A crosshair in the colour you pick.', 'Just a dot, for aiming.', 'Ghost''s own arrow.', 'A glowing neon arrow.') keep)),
        (Opt pointerColor pointercolor look '' cursor 'Pointer colour' 'The colour of the Ghost and gaming pointers.' 0 @() `
            ((Pick accent, green, red, pink, white, yellow 'Accent', Green, Red, Pink, White, Yellow @() accent) + @{ colors = '', '3DFF7A', 'FF4040', 'FF4FD8', 'FFFFFF', 'FFE14D' })),
        (Opt taskbarStyle taskbar look '' desktop 'Taskbar' 'Where the taskbar''s apps sit, and how it looks.' 1 @(
            'No Task View, Widgets or Copilot buttons; search is a small icon.', 'Right-click an app on the taskbar > End task.') `
            (Pick keep, center, left, clear, hide 'No change', Centred, Left, Clear, 'Auto-hide' @(
                'The taskbar stays as it is.', 'Apps in the middle.', 'Apps on the left, like older Windows.',
                'See-through, with apps in the middle.', 'Hides until you point at the bottom of the screen.') keep)),
        (Opt sounds makeover look '' sound 'Ghost sounds' 'Soft chimes for notifications, warnings and plugging things in.' 0 @(
            'Sets Ghost''s five sounds as your sound scheme.')),
        (Opt hideIcons makeover look '' desktop 'Clean desktop' 'Hide the desktop icons for a clear wallpaper.' 0 @(
            'Hides the desktop icons. Right-click the desktop > View > Show desktop icons brings them back.')),
        (Opt widget makeover look '' widget 'Desktop clock' 'A Ghost clock with CPU, memory and disk on your desktop.' 0 @(
            'Starts the Ghost desktop clock now and at every sign-in.'))
    )
    $notes = @{
        clean = "$($found.Count) junk apps found"; startup = "$($startup.Count) apps open at start-up"
        essentials = $(if ($missing.Count) { "$($missing.Count) missing" } else { 'All in place already' })
        updates = $(if ($updates) { "$updates apps have updates" } else { 'All your apps are up to date' })
        space = $(if ($space) { "About $(Size $space) to free now" } else { 'All clean already' }); caches = "$(Size $caches) in caches now"
    }
    if (-not (Get-NetAdapter | Where-Object { $_.Name -like '*Wi*Fi*' })) { $notes.wifi = 'No Wi-Fi adapter on this PC' }
    foreach ($k in $set.Keys) { if ($set[$k]) { $notes[$k] = 'All set: this is on already' } }
    foreach ($o in $opts) {
        Say ('@opt ' + (ConvertTo-Json $o -Compress -Depth 3))
        if ($notes[$o.key]) { Say "@note $($o.key)|$($notes[$o.key])" }
    }

    foreach ($g in $Groups) { Say "@group $g" }
    foreach ($a in $Junk) { $f = Fields $a; Say "@app $($f[0])|$($f[1])|$($f[2])|$($f[3])|$([int][bool]($appx -like $f[0]))" }
    foreach ($a in $Gets) { Say "@get $a|$([int][bool]$have[(Fields $a)[0]])" }
    foreach ($s in $SwapDefs) {
        $f = Fields $s; $in = [int][bool]$have[$f[5]]; $win = [int][bool]($appx -like $f[1])
        Say "@swap $($f[0])|$($f[2])|$($f[3])|$($f[4])|$($f[6])|$($f[7])|$($f[8])|$($f[9])|$($f[10])|$in|$win|$([int]($in -and $win))|$($f[11])"
    }
    foreach ($s in $startup) { Say "@startup $($s.Id)|$(StartupName $s.Id)|$([int]($s.Id -notmatch '^(SecurityHealth|RtkAud|OneDrive|GhostClock)'))" }
    Say '@preset keep|No changes||lite=keep,dnsServer=keep,wallpaper=keep,accentColor=keep,pointer=keep,taskbarStyle=keep'
    Say '@preset tidy|Tidy up|clean,privacy,startup,space|lite=light'
    Say '@preset gaming|Gaming PC|games,gamebar,sticky,parts,ultimate,startup,netfresh|lite=light,dnsServer=cloudflare'
    Say '@preset ghost|Ghost''s picks|clean,swap,updates,essentials,startup,games,gamebar,sticky,shutdown,netfresh,privacy,space,caches,sounds,widget|lite=light,dnsServer=cloudflare,taskbarStyle=center'

    $inv = [Globalization.CultureInfo]::InvariantCulture
    $used = ($os.TotalVisibleMemorySize - $os.FreePhysicalMemory) / 1MB
    Say "@usage $(@($procs | Select-Object -Unique Name).Count)|$($used.ToString('0.0', $inv))|$(@($procs | Where-Object { $_.Name -eq 'svchost' }).Count)"
    $stop = @()
    foreach ($l in 'light', 'ultra') {
        $stop += $LiteStops[$l]
        $p = @($procs | Where-Object { $stop -contains $_.Name })
        Say "@lite $l|$([int](($p | Measure-Object WorkingSet64 -Sum).Sum / 1MB))|$($p.Count)"
    }
    $cpu = Get-CimInstance Win32_Processor | Select-Object -First 1
    $disk = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='C:'"
    Say "@hw cpu|$($cpu.Name.Trim()), $($cpu.NumberOfCores) cores"
    Say "@hw gpu|$((Get-CimInstance Win32_VideoController | Select-Object -First 1).Name)"
    Say "@hw ram|$([math]::Round((Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory / 1GB)) GB memory"
    Say "@hw disk|$([math]::Round($disk.FreeSpace / 1GB)) GB free"
    Say "@hw windows|$($os.Caption -replace '^Microsoft ', ''), build $($os.BuildNumber)"
    if ($startup.Count -ge 4) { Say "@tip $($startup.Count) apps open by themselves when Windows starts. Faster start-up on Speed can stop them." }
    if ($disk.FreeSpace -lt $disk.Size * 0.15) { Say '@tip Your drive is nearly full. Clean up can free some space.' }
    Say '@scanned'
}

# ---- the run ----
# One setting: the key is made when missing; each value written counts as a change.
function Reg($path, $name, $value, $type = 'DWord') {
    if (-not (Test-Path $path)) { New-Item -Path $path -Force | Out-Null }
    Set-ItemProperty -Path $path -Name $name -Value $value -Type $type -ErrorAction Stop
    $script:counts.changed++
}
# A Windows program; a failure (its exit code) stops the line it is in.
function Exe {
    $exe = $args[0]; $rest = @($args | Select-Object -Skip 1)
    $out = & $exe @rest 2>&1 | Out-String
    if ($LASTEXITCODE) { throw "$exe said: $($out.Trim())" }
    $out
}
# Deletes the files it can (one in use stays) and gives the MB freed.
function Clear-Files($files) {
    $files = @($files); $gone = 0; $i = 0
    foreach ($f in $files) {
        $i++; Say "@sub $i/$($files.Count)"
        try { Remove-Item -LiteralPath $f.FullName -Force -ErrorAction Stop; $gone += $f.Length } catch { }
    }
    $mb = [int]($gone / 1MB); $script:counts.freed += $mb; $mb
}
# A step's line, planned now and run later with $arg: the change is made and said (@ok), or
# skipped and said why (@warn). What the change gives back, if anything, is said in place of $text.
function Line($title, $text, [scriptblock]$do, $arg) {
    if (-not $steps.Contains($title)) { $steps[$title] = New-Object Collections.ArrayList }
    [void]$steps[$title].Add(@($text, $do, $arg))
}
function Copy-To($from, $to) { New-Item -ItemType Directory -Path $to -Force | Out-Null; Copy-Item -Path $from -Destination $to -Force -ErrorAction Stop }

function Do-Run {
    $c = Get-Content -LiteralPath $ChoicesFile -Raw | ConvertFrom-Json
    $script:counts = [ordered]@{ removed = 0; changed = 0; skipped = 0; installed = 0; swapped = 0; freed = 0; restart = 0 }
    $steps = [ordered]@{}
    $have = Installed
    $mine = "$env:LOCALAPPDATA\GhostSetup"
    if (-not ('Ghost.Win' -as [type])) {
        Add-Type -Namespace Ghost -Name Win -MemberDefinition '[DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int SystemParametersInfo(int a, int b, string c, int d);'
    }

    if ($c.restorePoint) {
        Line 'Making a restore point' 'Restore point made. To undo later: Start > type "restore point" > System Restore.' {
            Checkpoint-Computer -Description 'Ghost Setup' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop }
    }
    if ($c.clean) {
        foreach ($p in $c.apps) {
            $a = $Junk | Where-Object { (Fields $_)[0] -eq $p } | Select-Object -First 1
            Line 'Removing junk apps' "removed $((Fields $a)[1])" {
                param($p)
                $pk = @(Get-AppxPackage -Name $p)
                if (-not $pk) { throw 'It isn''t on this PC.' }
                $pk | Remove-AppxPackage -ErrorAction Stop
                $script:counts.removed++
            } $p
        }
    }
    $t = 'Dark Ghost look'
    if ($c.wallpaper -ne 'keep') { Line $t 'Dark mode on.' { Reg $Pers AppsUseLightTheme 0; Reg $Pers SystemUsesLightTheme 0 } }
    if ($c.accentColor -ne 'keep') {
        Line $t "$(Name $c.accentColor) accent set (fully shows after a restart)." {
            $h = $Accents[$c.accentColor]
            $r, $g, $b = 0, 2, 4 | ForEach-Object { [Convert]::ToByte($h.Substring($_, 2), 16) }
            $abgr = [BitConverter]::ToInt32([byte[]]($r, $g, $b, 255), 0)
            Reg 'HKCU:\Software\Microsoft\Windows\DWM' AccentColor $abgr
            Reg 'HKCU:\Software\Microsoft\Windows\DWM' ColorizationColor ([BitConverter]::ToInt32([byte[]]($b, $g, $r, 196), 0))
            Reg "$Cur\Explorer\Accent" AccentPalette ([byte[]](@($r, $g, $b, 0) * 8)) Binary
            Reg "$Cur\Explorer\Accent" AccentColorMenu $abgr
            Reg "$Cur\Explorer\Accent" StartColorMenu $abgr
            Reg $Pers ColorPrevalence 1
        }
    }
    if ($c.wallpaper -ne 'keep') {
        $w = $c.wallpaper; $first = $w; if ($w -eq 'shuffle') { $first = $Walls[0] }
        $pic = "$mine\Wallpapers\$first.jpg"
        if ($w -eq 'shuffle') {
            Line $t 'Wallpaper: Ghost shuffle, a new one every 30 minutes.' {
                Copy-To ($Walls | ForEach-Object { Join-Path $PSScriptRoot "$_.jpg" }) "$mine\Wallpapers"
                $theme = "$mine\Ghost.theme"
                Set-Content $theme "[Theme]`r`nDisplayName=Ghost shuffle`r`n[Control Panel\Desktop]`r`nWallpaper=$pic`r`n[Slideshow]`r`nInterval=1800000`r`nShuffle=1`r`nImagesRootPath=$mine\Wallpapers`r`n[VisualStyles]`r`nPath=%SystemRoot%\resources\Themes\Aero\Aero.msstyles`r`nAppMode=Dark`r`nSystemMode=Dark"
                Start-Process $theme
            }
        } else {
            Line $t "Wallpaper: Ghost $(Name $w)." {
                Copy-To (Join-Path $PSScriptRoot "$w.jpg") "$mine\Wallpapers"
                Reg 'HKCU:\Control Panel\Desktop' Wallpaper $pic String
                [void][Ghost.Win]::SystemParametersInfo(20, 0, $pic, 3)
            }
        }
        Line $t 'Lock screen and sign-in screen set.' {
            $k = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP'
            Reg $k LockScreenImagePath $pic String; Reg $k LockScreenImageUrl $pic String; Reg $k LockScreenImageStatus 1
        }
    }
    if ($c.pointer -ne 'keep') {
        if ($c.pointer -eq 'windows') {
            Line 'Mouse pointer' 'Mouse pointer: Windows'' normal pointers are back.' {
                $k = 'HKCU:\Control Panel\Cursors'
                Reg $k '(default)' 'Windows Default' String
                foreach ($role in 'Arrow|arrow.cur', 'Hand|link.cur', 'Wait|busy.ani', 'AppStarting|working.ani') { Reg $k (Fields $role)[0] "%SystemRoot%\cursors\aero_$((Fields $role)[1])" ExpandString }
                Reg $k IBeam '' ExpandString; Reg $k 'Scheme Source' 2
                [void][Ghost.Win]::SystemParametersInfo(87, 0, $null, 3)
            }
        } else {
            Line 'Mouse pointer' "Mouse pointer: $(Name $c.pointer)." {
                $k = 'HKCU:\Control Panel\Cursors'
                $dir = "$mine\Cursors\$($c.pointer)"
                Copy-To (Join-Path $PSScriptRoot 'cursors\*') $dir
                $roles = @{ Arrow = 'arrow.cur'; Hand = 'link.cur'; Wait = 'busy.ani'; IBeam = 'text.cur' }
                foreach ($role in $roles.Keys) { Reg $k $role "$dir\$($roles[$role])" ExpandString }
                $scheme = 'Ghost ' + (Name $c.pointer)
                $order = 'Arrow', 'Help', 'AppStarting', 'Wait', 'Crosshair', 'IBeam', 'NWPen', 'No', 'SizeNS', 'SizeWE', 'SizeNWSE', 'SizeNESW', 'SizeAll', 'UpArrow', 'Hand'
                Reg "$k\Schemes" $scheme (($order | ForEach-Object { if ($roles[$_]) { "$dir\$($roles[$_])" } else { '' } }) -join ',') ExpandString
                Reg $k '(default)' $scheme String; Reg $k 'Scheme Source' 1
                [void][Ghost.Win]::SystemParametersInfo(87, 0, $null, 3)
            }
        }
    }
    $t = 'Ghost makeover'
    if ($c.sounds) {
        Line $t 'Ghost sounds on: soft chimes for notifications, warnings and plugging things in.' {
            Copy-To (Join-Path $PSScriptRoot 'sounds\*.wav') "$mine\Sounds"
            $cues = @{ '.Default' = 'ghost-pop'; 'Notification.Default' = 'ghost-chime'; SystemHand = 'ghost-error'; SystemExclamation = 'ghost-error'
                DeviceConnect = 'ghost-connect'; DeviceDisconnect = 'ghost-disconnect' }
            foreach ($e in $cues.Keys) { Reg "HKCU:\AppEvents\Schemes\Apps\.Default\$e\.Current" '(default)' "$mine\Sounds\$($cues[$e]).wav" String }
            Reg 'HKCU:\AppEvents\Schemes' '(default)' '.Current' String
        }
    }
    if ($c.hideIcons) { Line $t 'Desktop icons hidden. Right-click the desktop > View > Show desktop icons brings them back.' { Reg $Adv HideIcons 1 } }
    if ($c.widget) {
        Line $t 'Desktop clock on. Drag it anywhere; right-click it for options.' {
            # This program started the script, so it is the parent process.
            $me = Get-CimInstance Win32_Process -Filter "ProcessId=$PID"
            $exe = (Get-CimInstance Win32_Process -Filter "ProcessId=$($me.ParentProcessId)").ExecutablePath
            Reg "$Cur\Run" GhostClock "`"$exe`" --widget" String
            Start-Process -FilePath $exe -ArgumentList '--widget'
        }
    }
    if ($c.taskbarStyle -ne 'keep') {
        $t = 'Taskbar'; $bar = $c.taskbarStyle
        $say = @{ center = 'Apps in the middle.'; left = 'Apps on the left, like older Windows.'; clear = 'See-through, with apps in the middle.'
            hide = 'The taskbar hides until you point at the bottom of the screen.' }
        Line $t $say[$bar] {
            if ($bar -ne 'hide') { Reg $Adv TaskbarAl ([int]($bar -ne 'left')) }
            if ($bar -eq 'clear') { Reg $Pers EnableTransparency 1; Reg $Adv TaskbarAcrylicOpacity 0 }
            $k = "$Cur\Explorer\StuckRects3"; $b = RegGet $k Settings
            if ($b) { $b = [byte[]]$b; $b[8] = 2 + [int]($bar -eq 'hide'); Reg $k Settings $b Binary }
        }
        Line $t 'No Task View, Widgets or Copilot buttons; search is a small icon.' {
            Reg $Adv ShowTaskViewButton 0; Reg $Adv ShowCopilotButton 0; Reg "$Cur\Search" SearchboxTaskbarMode 1; Reg $Adv TaskbarDa 0 }
        Line $t 'Right-click an app on the taskbar > End task.' { Reg "$Adv\TaskbarDeveloperSettings" TaskbarEndTask 1 }
    }
    if ($c.clean -or $c.privacy) {
        $t = 'Turning off ads and tidying up'
        Line $t 'No more ads, tips or promo apps.' {
            foreach ($v in 'SilentInstalledAppsEnabled', 'SystemPaneSuggestionsEnabled', 'SoftLandingEnabled', 'SubscribedContent-338388Enabled', 'SubscribedContent-338389Enabled', 'SubscribedContent-353694Enabled') {
                Reg "$Cur\ContentDeliveryManager" $v 0 }
            Reg $Adv Start_IrisRecommendations 0; Reg $Adv ShowSyncProviderNotifications 0
        }
        Line $t 'Start search stays on your PC; Copilot and Recall off.' {
            Reg "$Cur\Search" BingSearchEnabled 0
            Reg 'HKCU:\Software\Policies\Microsoft\Windows\Explorer' DisableSearchBoxSuggestions 1
            Reg 'HKCU:\Software\Policies\Microsoft\Windows\WindowsCopilot' TurnOffWindowsCopilot 1
            Reg 'HKCU:\Software\Policies\Microsoft\Windows\WindowsAI' DisableAIDataAnalysis 1
        }
        Line $t 'File Explorer shows file extensions and opens on This PC.' { Reg $Adv HideFileExt 0; Reg $Adv LaunchTo 1 }
        if ($c.privacy) {
            Line $t 'Advertising ID and tailored experiences off.' {
                Reg "$Cur\AdvertisingInfo" Enabled 0; Reg "$Cur\Privacy" TailoredExperiencesWithDiagnosticDataEnabled 0 }
            Line $t 'Diagnostic data down to the required minimum; its telemetry service off.' {
                Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\DataCollection' AllowTelemetry 1
                Stop-Service DiagTrack -Force -ErrorAction Stop; Set-Service DiagTrack -StartupType Disabled -ErrorAction Stop; $script:counts.changed++
            }
        }
    }
    if ($c.lite -ne 'keep') {
        $t = 'Lighter Windows'
        Line $t 'Edge only runs when you open it.' { Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Edge' StartupBoostEnabled 0; Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Edge' BackgroundModeEnabled 0 }
        Line $t 'Widgets board off.' { Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Dsh' AllowNewsAndInterests 0; Stop-Process -Name $LiteStops.light -Force -ErrorAction SilentlyContinue }
        Line $t 'Background data-collection tasks off.' {
            $off = 0
            foreach ($k in $Tasks) {
                $f = Fields $k
                if (Get-ScheduledTask -TaskPath $f[0] -TaskName $f[1] -ErrorAction SilentlyContinue) {
                    Disable-ScheduledTask -TaskPath $f[0] -TaskName $f[1] -ErrorAction Stop | Out-Null; $off++; $script:counts.changed++ }
            }
            "$off background data-collection tasks off."
        }
        Line $t 'Crash reports aren''t sent to Microsoft any more.' { Reg 'HKLM:\SOFTWARE\Microsoft\Windows\Windows Error Reporting' Disabled 1 }
        Line $t 'Start only when needed now: Downloaded Maps Manager and Distributed Link Tracking Client.' {
            foreach ($v in 'MapsBroker', 'TrkWks') { Set-Service $v -StartupType Manual -ErrorAction Stop; $script:counts.changed++ } }
        if ($c.lite -eq 'ultra') {
            Line $t 'Store apps don''t run in the background any more.' { Reg "$Cur\BackgroundAccessApplications" GlobalUserDisabled 1 }
            Line $t 'Phone Link only runs when you open it.' {
                $k = "$Cur\BackgroundAccessApplications\Microsoft.YourPhone_8wekyb3d8bbwe"; Reg $k Disabled 1; Reg $k DisabledByUser 1
                Stop-Process -Name PhoneExperienceHost -Force -ErrorAction SilentlyContinue
            }
            foreach ($v in 'WSearch|Search indexing off. Start still finds apps and settings; File Explorer searches without the index.', 'SysMain|SysMain off (on an SSD it mostly just fills memory).') {
                Line $t (Fields $v)[1] { param($svc) Stop-Service $svc -Force -ErrorAction Stop; Set-Service $svc -StartupType Disabled -ErrorAction Stop; $script:counts.changed++ } (Fields $v)[0]
            }
            Line $t 'Windows services will share fewer processes after a restart.' {
                Reg 'HKLM:\SYSTEM\CurrentControlSet\Control' SvcHostSplitThresholdInKB ([int]((Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory / 1KB)) }
            Line $t 'Snappier: window animations off. The taskbar still slides.' { Reg 'HKCU:\Control Panel\Desktop\WindowMetrics' MinAnimate '0' String }
        }
    }
    if ($c.startup) {
        $entries = @(StartupEntries)
        foreach ($id in $c.startupOff) {
            Line 'Faster start-up' "$(StartupName $id) won't open at start-up." {
                param($id)
                $e = $entries | Where-Object { $_.Id -eq $id } | Select-Object -First 1
                if (-not $e) { throw 'It isn''t a start-up entry any more.' }
                Reg $e.Approved $e.Id ([byte[]](3, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0)) Binary
            } $id
        }
    }
    if ($c.dnsServer -ne 'keep') {
        $up = @(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' })
        $on = ($up | ForEach-Object { $_.Name }) -join ' and '; if (-not $on) { $on = 'this PC' }
        $text = "DNS is now $(Name $c.dnsServer) on $on."; if ($c.dnsServer -eq 'auto') { $text = "DNS is back to automatic on $on." }
        Line 'Faster DNS' $text {
            if (-not $up) { throw 'No network adapter is connected.' }
            foreach ($a in $up) {
                if ($c.dnsServer -eq 'auto') { Set-DnsClientServerAddress -InterfaceAlias $a.Name -ResetServerAddresses -ErrorAction Stop }
                else { Set-DnsClientServerAddress -InterfaceAlias $a.Name -ServerAddresses $Dns[$c.dnsServer] -ErrorAction Stop }
                $script:counts.changed++
            }
        }
    }
    $t = 'Connection tune-up'
    if ($c.netfresh) { Line $t 'DNS and address caches cleared.' { Exe ipconfig.exe /flushdns | Out-Null; Exe netsh.exe interface ip delete arpcache | Out-Null; $script:counts.changed += 2 } }
    if ($c.wifi) {
        Line $t 'Wi-Fi at full power when plugged in.' {
            Exe powercfg.exe /setacvalueindex SCHEME_CURRENT 19cbb8fa-5279-450e-9fac-8a3d5fedd0c1 12bbebe6-58d6-4636-95bb-3217ef867c1a 0 | Out-Null
            Exe powercfg.exe /setactive SCHEME_CURRENT | Out-Null; $script:counts.changed++
        }
    }
    if ($c.ultimate) {
        Line 'Max performance power plan' 'Ultimate Performance power plan on. Change it in Settings > System > Power.' {
            $g = $null
            if ((Exe powercfg.exe /list) -match '([0-9a-f-]{36})\s+\(Ultimate Performance\)') { $g = $Matches[1] }
            elseif ((Exe powercfg.exe /duplicatescheme e9a42b02-d5df-448d-aa00-03f14749eb61) -match '([0-9a-f-]{36})') { $g = $Matches[1] }
            Exe powercfg.exe /setactive $g | Out-Null; $script:counts.changed++
        }
    }
    if ($c.gamebar) {
        Line 'Quiet Game Bar' 'No Game Bar pop-ups from the controller or when a game starts. Win+G still opens it.' {
            Reg 'HKCU:\Software\Microsoft\GameBar' UseNexusForGameBarEnabled 0; Reg 'HKCU:\Software\Microsoft\GameBar' ShowStartupPanel 0 }
    }
    if ($c.sticky) {
        Line 'No Sticky Keys pop-up' 'The Sticky Keys, Filter Keys and Toggle Keys shortcuts are off (after you sign out and back in).' {
            $k = 'HKCU:\Control Panel\Accessibility'
            Reg "$k\StickyKeys" Flags '506' String; Reg "$k\Keyboard Response" Flags '122' String; Reg "$k\ToggleKeys" Flags '58' String
        }
    }
    if ($c.parts) {
        Line 'Keep USB and PCI Express awake' 'USB and PCI Express power saving off when plugged in.' {
            Exe powercfg.exe /setacvalueindex SCHEME_CURRENT 2a737441-1930-4402-8d77-b2bebba308a3 48e6b7a6-50f5-4782-a5d4-53bb8f07e226 0 | Out-Null
            Exe powercfg.exe /setacvalueindex SCHEME_CURRENT 501a4d13-42af-4429-9fd1-a8139be1fa8f ee12f906-d277-404b-b6da-e5fa1a576df5 0 | Out-Null
            Exe powercfg.exe /setactive SCHEME_CURRENT | Out-Null; $script:counts.changed += 2
        }
    }
    if ($c.shutdown) {
        Line 'Faster shutdown' 'Shutdown and restart wait 2 seconds for stuck apps and services, not 5 or more.' {
            Reg 'HKLM:\SYSTEM\CurrentControlSet\Control' WaitToKillServiceTimeout '2000' String
            Reg 'HKCU:\Control Panel\Desktop' WaitToKillAppTimeout '2000' String; Reg 'HKCU:\Control Panel\Desktop' HungAppTimeout '2000' String
        }
    }
    if ($c.privplus) {
        Line 'Stricter privacy' 'Stricter privacy on: no typing profile, clipboard sync, app inventory or Edge reports.' {
            Reg 'HKCU:\Software\Microsoft\InputPersonalization' RestrictImplicitTextCollection 1
            Reg 'HKCU:\Software\Microsoft\InputPersonalization' RestrictImplicitInkCollection 1
            Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\System' AllowCrossDeviceClipboard 0
            Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\AppCompat' DisableInventory 1
            Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Edge' DiagnosticData 0; Reg 'HKLM:\SOFTWARE\Policies\Microsoft\Edge' PersonalizationReportingEnabled 0
        }
    }
    if ($c.games) {
        $t = 'Speeding up games'
        Line $t 'Game Mode, GPU scheduling, faster menus and start-up.' {
            Reg 'HKCU:\Software\Microsoft\GameBar' AutoGameModeEnabled 1; Reg 'HKLM:\SYSTEM\CurrentControlSet\Control\GraphicsDrivers' HwSchMode 2
            Reg 'HKCU:\Control Panel\Desktop' MenuShowDelay '0' String; Reg "$Cur\Explorer\Serialize" StartupDelayInMSec 0
        }
        Line $t 'Optimisations for windowed games and variable refresh rate on.' {
            Reg 'HKCU:\Software\Microsoft\DirectX\UserGpuPreferences' DirectXUserGlobalSettings 'SwapEffectUpgradeEnable=1;VRROptimizeEnable=1;' String }
        Line $t 'Mouse acceleration off.' { foreach ($v in 'MouseSpeed', 'MouseThreshold1', 'MouseThreshold2') { Reg 'HKCU:\Control Panel\Mouse' $v '0' String } }
    }
    if ($c.space) { Line 'Freeing up space' 'Old temp files and crash reports cleared.' { "Old temp files and crash reports cleared: $(Size (Clear-Files (Files $TempDirs -Old))) freed." } }
    if ($c.caches) {
        Line 'Clearing caches' 'Caches cleared.' {
            Stop-Service wuauserv -Force -ErrorAction SilentlyContinue
            $mb = Clear-Files (Files $CacheDirs)
            Start-Service wuauserv -ErrorAction SilentlyContinue
            "Caches cleared: $(Size $mb) freed. (Anything still in use was left alone.)"
        }
    }

    # Downloads and installs: drivers, the essentials, swaps (the pick before Windows' app goes),
    # picked apps, then updates.
    $t = 'Downloads and installs'
    if ($c.drivers) {
        Line $t 'Drivers checked.' {
            $s = New-Object -ComObject Microsoft.Update.Session
            $found = $s.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Driver'").Updates
            if (-not $found.Count) { return 'Windows Update has no newer drivers: yours are up to date.' }
            Say '@sub 1/3'; $d = $s.CreateUpdateDownloader(); $d.Updates = $found; [void]$d.Download()
            Say '@sub 2/3'; $i = $s.CreateUpdateInstaller(); $i.Updates = $found; $r = $i.Install()
            if ($r.RebootRequired) { $script:counts.restart = 1 }
            foreach ($u in $found) { $script:counts.changed++; "$($u.Title) installed." }
        }
    }
    $get = {
        param($id)
        Exe winget.exe install --id $id -e --silent --accept-package-agreements --accept-source-agreements | Out-Null
        $have[$id] = 1; $script:counts.installed++
    }
    $apps = 0
    if ($c.essentials) { foreach ($e in $Essentials) { if (-not $have[(Fields $e)[0]]) { $apps++; Line $t "$((Fields $e)[1]) installed." $get (Fields $e)[0] } } }
    foreach ($id in $c.swapApps) {
        $f = Fields ($SwapDefs | Where-Object { (Fields $_)[0] -eq $id } | Select-Object -First 1); $apps++
        if (-not $have[$f[5]]) { Line $t "$($f[6]) installed." $get $f[5] }
        Line $t "$($f[2]) swapped for $($f[6])." {
            param($f)
            if (-not $have[$f[5]]) { throw "$($f[6]) isn't installed." }
            if ($f[11] -eq '1') { Get-AppxPackage -Name $f[1] | Remove-AppxPackage -ErrorAction Stop }
            $script:counts.swapped++
        } $f
    }
    foreach ($a in $Gets) { $f = Fields $a; if ($c.installApps -contains $f[0] -and -not $have[$f[0]]) { $apps++; Line $t "$($f[1]) installed." $get $f[0] } }
    if ($c.updates) {
        Line $t 'Apps updated.' {
            $k = 0; if ((Exe winget.exe upgrade --accept-source-agreements) -match '(\d+) upgrades? available') { $k = [int]$Matches[1] }
            if (-not $k) { return 'All your apps are up to date.' }
            Exe winget.exe upgrade --all --silent --accept-package-agreements --accept-source-agreements | Out-Null
            $script:counts.installed += $k; "Updated $k apps."
        }
    }
    if ($steps.Contains($t)) {
        $parts = [int][bool]$c.drivers + [int][bool]$c.updates + [int]($apps -gt 0)
        if ($parts -eq 1) { $steps[$(if ($apps) { 'Installing apps' } elseif ($c.drivers) { 'Drivers' } else { 'Updating your apps' })] = $steps[$t]; $steps.Remove($t) }
    }
    Line 'Finishing up' 'Taskbar restarted.' {
        Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
        Start-Sleep -Seconds 2
        if (-not (Get-Process explorer -ErrorAction SilentlyContinue)) { Start-Process explorer.exe }
    }

    # The lines run here, so their blocks see this function's variables as they are now: the
    # runner's own names start with "run" so that no block reads them.
    foreach ($runTitle in $steps.Keys) { Say "@plan $runTitle" }
    $runNo = 0
    foreach ($runTitle in $steps.Keys) {
        $runNo++; Say "@step $runNo/$($steps.Count) $runTitle"
        $runLines = $steps[$runTitle]; $runI = 0
        foreach ($runLine in $runLines) {
            $runI++; if ($runLines.Count -gt 2) { Say "@sub $runI/$($runLines.Count)" }
            try { $runSaid = @(& $runLine[1] $runLine[2]); if (-not $runSaid) { $runSaid = $runLine[0] }; foreach ($runOk in $runSaid) { Say "@ok $runOk" } }
            catch { $script:counts.skipped++; Say "@warn Skipped: $($runLine[0]) $($_.Exception.Message)" }
        }
    }
    Say ('@done ' + (($counts.Keys | ForEach-Object { "$_=$($counts[$_])" }) -join ' '))
}

if ($Scan) { Do-Scan }
if ($Gui) { Do-Run }
exit 0
