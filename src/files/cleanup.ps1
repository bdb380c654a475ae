# CyreDex cleanup: removes the leftover boot entry and the workspace partition, and gives its space
# back to C:. SetupComplete.cmd runs it once; the finishing window runs it when that left no log.
$id = Get-Content "$PSScriptRoot\boot.id" -ErrorAction SilentlyContinue
if ($id) { bcdedit /delete $id /cleanup }
Get-Volume -FileSystemLabel {LABEL} -ErrorAction SilentlyContinue | Get-Partition | Remove-Partition -Confirm:$false
$max = (Get-PartitionSupportedSize -DriveLetter C).SizeMax
Resize-Partition -DriveLetter C -Size $max -ErrorAction SilentlyContinue
"cleanup done"
