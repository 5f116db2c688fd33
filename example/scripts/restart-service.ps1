Write-Output "Service restarted"
