# Stands in for Windows' Storage module and the licensing CIM classes (see EasyWinStorage.psm1).
@{
    RootModule = 'EasyWinStorage.psm1'
    ModuleVersion = '1.0'
    GUID = '0b6c5e1e-3f7a-4d2b-9a61-5e0c2f4d8b17'
    FunctionsToExport = @('Get-Disk', 'Get-PhysicalDisk', 'Get-Partition', 'Get-Volume', 'Get-PartitionSupportedSize',
        'New-Partition', 'Format-Volume', 'Add-PartitionAccessPath', 'Remove-PartitionAccessPath', 'Set-Partition',
        'Resize-Partition', 'Remove-Partition', 'Update-Disk', 'Get-DiskImage', 'Mount-DiskImage', 'Dismount-DiskImage',
        'Get-CimInstance')
    CmdletsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
