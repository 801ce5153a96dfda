$total = (1..10 | Measure-Object -Sum).Sum
"Checked $total items"
"PowerShell $($PSVersionTable.PSVersion)"
