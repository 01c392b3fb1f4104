# Stand-in for the app Assistent.ps1, which update packages deliver and this code does not hold:
# prints what StudioHost gave it and exits 0.
foreach ($name in 'ROOT', 'DATA', 'HOST', 'HOST_PID') {
    Write-Output ("COMMUNITY_STUDIO_$name=" + [Environment]::GetEnvironmentVariable("COMMUNITY_STUDIO_$name"))
}
exit 0
