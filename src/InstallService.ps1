# Registers the Windows service VelteTix (automatic start) that runs the Server from SourceDirectory, then starts it.
param([Parameter(Mandatory = $true)][string]$SourceDirectory)
$program = Join-Path $SourceDirectory 'VelteTix.Server.exe'
New-Service -Name VelteTix -DisplayName 'VelteTix Server' -StartupType Automatic -BinaryPathName "`"$program`" --service"
Start-Service -Name VelteTix
