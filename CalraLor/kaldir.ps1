# torvavo browser uninstaller, named by the UninstallString that the installer writes: stops
# torvavo, deletes its shortcuts, its Apps & features entry and the install folder (this script's
# own). User data (%LOCALAPPDATA%\torvavo browser) stays.
Stop-Process -Name torvavo -Force -ErrorAction SilentlyContinue
Start-Sleep -Seconds 1
Remove-Item "$([Environment]::GetFolderPath('Programs'))\torvavo.lnk", "$([Environment]::GetFolderPath('DesktopDirectory'))\torvavo.lnk" -Force -ErrorAction SilentlyContinue
Remove-Item 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\torvavo browser' -Recurse -Force -ErrorAction SilentlyContinue
Set-Location $env:TEMP
Remove-Item "$env:LOCALAPPDATA\Programs\torvavo browser" -Recurse -Force -ErrorAction SilentlyContinue
