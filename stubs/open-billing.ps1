# Stand-in for the script that opens the billing page, which is not in this repository.
Write-Output "open-billing stand-in: data $env:TABKEEP_DATA"
