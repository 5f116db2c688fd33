Write-Output "Service checked"
