# Stands in for Windows' Storage module (Get-Disk, Get-Partition, New-Partition, Resize-Partition,
# Mount-DiskImage ...) and for Get-CimInstance of the licensing classes, on this Linux machine: only the parameters
# and output properties that EasyWin's scripts use.
# The disk layout lives in the JSON file $env:EASYWIN_DISKS (seeded from stubs/disks.json when missing).

$MB = [uint64]1MB

function Load {
    if (-not (Test-Path -LiteralPath $env:EASYWIN_DISKS)) {
        [IO.File]::Copy("$PSScriptRoot/../../disks.json", $env:EASYWIN_DISKS, $true)
    }
    $s = Get-Content -LiteralPath $env:EASYWIN_DISKS -Raw | ConvertFrom-Json
    if ($null -eq $s.Images) { $s | Add-Member Images @() -Force }
    foreach ($d in $s.Disks) {   # Windows numbers a disk's partitions in the order they lie on it
        $d.Partitions = @($d.Partitions | Sort-Object { [uint64]$_.Offset })
        $i = 1
        foreach ($p in $d.Partitions) { $p | Add-Member PartitionNumber ($i++) -Force }
    }
    $s
}

function Save($s) { $s | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $env:EASYWIN_DISKS }

# Free extents of a disk, 1 MB aligned: @(start, end) pairs.
function Gaps($d) {
    $end = [uint64][math]::Floor(([uint64]$d.Size - $(if ($d.PartitionStyle -eq 'GPT') { $MB } else { 0 })) / $MB) * $MB
    $pos = $MB
    foreach ($p in $d.Partitions) {
        if ([uint64]$p.Offset -gt $pos) { , @($pos, [uint64]$p.Offset) }
        $pos = [uint64][math]::Ceiling(([uint64]$p.Offset + [uint64]$p.Size) / $MB) * $MB
    }
    if ($end -gt $pos) { , @($pos, $end) }
}

function DiskOf($s, $n) { $s.Disks | Where-Object { $_.Number -eq $n } }
function Letter($l) { if ($l) { [char]"$l".ToUpper() } else { [char]0 } }

function PartObj($d, $p) {
    $paths = @()
    if ($p.DriveLetter) { $paths += "$($p.DriveLetter):\" }
    if ($p.Type -ne 'Reserved') { $paths += "\\?\Volume$($p.Guid)\" }
    [pscustomobject]@{
        DiskNumber = [uint32]$d.Number; PartitionNumber = [uint32]$p.PartitionNumber
        Offset = [uint64]$p.Offset; Size = [uint64]$p.Size; DriveLetter = Letter $p.DriveLetter
        GptType = $p.GptType; Type = $p.Type; AccessPaths = $paths; ObjectId = $p.Guid
    }
}

function VolObj($d, $p) {
    [pscustomobject]@{
        DriveLetter = $(if ($p.DriveLetter) { Letter $p.DriveLetter } else { $null })
        FileSystem = $p.FileSystem; FileSystemLabel = $p.Label; SizeRemaining = [uint64]$p.Size - [uint64]$p.Used
        DriveType = $(if ($d.BusType -eq 'USB') { 'Removable' } else { 'Fixed' }); ObjectId = $p.Guid
    }
}

function ImageVol($i) { [pscustomobject]@{ DriveLetter = Letter $i.DriveLetter; DriveType = 'CD-ROM' } }

# Every partition of the state as @(disk, partition) pairs.
function AllParts($s) { foreach ($d in $s.Disks) { foreach ($p in $d.Partitions) { , @($d, $p) } } }

# The partition named by its id (ObjectId of a piped object), a drive letter, or a disk and partition number.
function FindPart($s, $id, $dn, $pn, $letter) {
    $hit = AllParts $s | Where-Object {
        if ($id) { $_[1].Guid -eq $id }
        elseif ($letter) { "$($_[1].DriveLetter)" -eq "$letter" }
        else { $_[0].Number -eq $dn -and $_[1].PartitionNumber -eq $pn }
    } | Select-Object -First 1
    if (-not $hit) { Write-Error 'No MSFT_Partition objects found with the given property values.' }
    $hit
}

function FreeLetter($s) {
    $used = @(AllParts $s | ForEach-Object { "$($_[1].DriveLetter)" }) + @($s.Images | ForEach-Object { "$($_.DriveLetter)" })
    [string]([char[]](68..90) | Where-Object { $used -notcontains "$_" } | Select-Object -First 1)
}

function Get-Disk {
    [CmdletBinding()] param([uint32[]]$Number)
    $s = Load
    foreach ($d in $s.Disks) {
        if ($null -ne $Number -and $Number -notcontains $d.Number) { continue }
        $free = [uint64](@(Gaps $d | ForEach-Object { $_[1] - $_[0] }) + 0 | Measure-Object -Maximum).Maximum
        [pscustomobject]@{
            Number = [uint32]$d.Number; Size = [uint64]$d.Size
            PartitionStyle = $d.PartitionStyle; BusType = $d.BusType; IsOffline = [bool]$d.IsOffline
            IsReadOnly = [bool]$d.IsReadOnly; LargestFreeExtent = $free
        }
    }
}

function Get-PhysicalDisk {
    [CmdletBinding()] param()
    foreach ($d in (Load).Disks) {
        [pscustomobject]@{ DeviceId = "$($d.Number)"; MediaType = $d.MediaType; BusType = $d.BusType }
    }
}

function Get-Partition {
    [CmdletBinding()] param([char[]]$DriveLetter, [uint32[]]$DiskNumber, [uint32[]]$PartitionNumber, $Volume)
    $s = Load
    $want = @($DriveLetter | ForEach-Object { "$_".ToUpper() })
    $found = @(AllParts $s | Where-Object {
        (-not $DriveLetter -or $want -contains "$($_[1].DriveLetter)") -and
        ($null -eq $DiskNumber -or $DiskNumber -contains $_[0].Number) -and
        ($null -eq $PartitionNumber -or $PartitionNumber -contains $_[1].PartitionNumber) -and
        (-not $Volume -or $Volume.ObjectId -eq $_[1].Guid)
    })
    if (-not $found -and ($DriveLetter -or $null -ne $DiskNumber -or $null -ne $PartitionNumber -or $Volume)) {
        Write-Error "No MSFT_Partition objects found with the given property values."
        return
    }
    foreach ($x in $found) { PartObj $x[0] $x[1] }
}

function Get-Volume {
    [CmdletBinding()] param([char[]]$DriveLetter, $Partition, [Parameter(ValueFromPipeline)]$InputObject)
    process {
        $s = Load
        $want = @($DriveLetter | ForEach-Object { "$_".ToUpper() })
        if ($InputObject.ImagePath) {
            $i = $s.Images | Where-Object { $_.ImagePath -eq $InputObject.ImagePath }
            if ($i) { ImageVol $i } else { Write-Error "No MSFT_Volume objects found for the disk image." }
            return
        }
        if ($InputObject) { $Partition = $InputObject }
        $found = @(AllParts $s | Where-Object { $_[1].FileSystem } | Where-Object {
            (-not $DriveLetter -or $want -contains "$($_[1].DriveLetter)") -and (-not $Partition -or $Partition.ObjectId -eq $_[1].Guid)
        } | ForEach-Object { VolObj $_[0] $_[1] })
        if (-not $DriveLetter -and -not $Partition) { $found += @($s.Images | ForEach-Object { ImageVol $_ }) }
        if (-not $found -and ($DriveLetter -or $Partition)) { Write-Error "No MSFT_Volume objects found with the given property values."; return }
        $found
    }
}

function Get-PartitionSupportedSize {
    [CmdletBinding()] param([uint32]$DiskNumber, [uint32]$PartitionNumber)
    $hit = FindPart (Load) $null $DiskNumber $PartitionNumber
    if (-not $hit) { return }
    $d, $p = $hit
    $after = [uint64]$p.Size
    $g = Gaps $d | Where-Object { $_[0] -eq [uint64][math]::Ceiling(([uint64]$p.Offset + [uint64]$p.Size) / $MB) * $MB }
    if ($g) { $after = $g[1] - [uint64]$p.Offset }
    $min = [uint64]$p.Size   # only NTFS shrinks
    if ($p.FileSystem -eq 'NTFS') { $min = [uint64][math]::Ceiling([uint64]$p.Used / $MB) * $MB }
    [pscustomobject]@{ SizeMin = $min; SizeMax = $after }
}

function New-Partition {
    [CmdletBinding()] param([uint32]$DiskNumber, [uint64]$Size, [uint64]$Offset)
    $s = Load
    $d = DiskOf $s $DiskNumber
    if (-not $d) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$DiskNumber'."; return }
    $g = Gaps $d | Where-Object {
        if ($PSBoundParameters.ContainsKey('Offset')) { $Offset -ge $_[0] -and $Offset + $Size -le $_[1] } else { $_[1] - $_[0] -ge $Size }
    } | Select-Object -First 1
    if (-not $g) { Write-Error 'Not enough available capacity'; return }
    if (-not $PSBoundParameters.ContainsKey('Offset')) { $Offset = $g[0] }
    $gpt = $d.PartitionStyle -eq 'GPT'
    $p = [pscustomobject]@{
        Offset = $Offset; Size = $Size; Type = $(if ($gpt) { 'Basic' } else { 'IFS' })
        GptType = $(if ($gpt) { '{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}' } else { $null })
        DriveLetter = ''; Guid = "{$([guid]::NewGuid())}"; FileSystem = ''; Label = ''; Used = 0
    }
    $d.Partitions = @($d.Partitions) + $p
    Save $s
    $s = Load
    $hit = FindPart $s $p.Guid
    PartObj $hit[0] $hit[1]
}

# Changes the partition a cmdlet names ($do gets the state, the disk and the partition) and saves the state.
function Change($id, $dn, $pn, $letter, $do) {
    $s = Load
    $hit = FindPart $s $id $dn $pn $letter
    if ($hit) { & $do $s $hit[0] $hit[1]; Save $s }
}

function Format-Volume {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(ValueFromPipeline)]$InputObject, [string]$DriveLetter,
        [string]$FileSystem = 'NTFS', [string]$NewFileSystemLabel = '', [switch]$Force)
    process {
        Change $InputObject.ObjectId $null $null $DriveLetter.ToUpper() {
            param($s, $d, $p)
            $p.FileSystem = $FileSystem.ToUpper(); $p.Label = $NewFileSystemLabel; $p.Used = [math]::Min([uint64]$p.Size, 16 * $MB)
        }
    }
}

function Add-PartitionAccessPath {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [switch]$AssignDriveLetter)
    process {
        Change $InputObject.ObjectId $null $null '' {
            param($s, $d, $p)
            if ($p.DriveLetter) { Write-Error 'The requested access path is already in use.' } else { $p.DriveLetter = FreeLetter $s }
        }
    }
}

function Remove-PartitionAccessPath {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [string]$AccessPath)
    process {
        Change $InputObject.ObjectId $null $null '' {
            param($s, $d, $p)
            if ($p.DriveLetter -and $AccessPath.TrimEnd('\') -eq "$($p.DriveLetter):") { $p.DriveLetter = '' }
            else { Write-Error 'The access path is not valid.' }
        }
    }
}

function Set-Partition {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [bool]$NoDefaultDriveLetter)
    process {
        Change $InputObject.ObjectId $null $null '' {
            param($s, $d, $p)
            $p | Add-Member NoDefaultDriveLetter $NoDefaultDriveLetter -Force
        }
    }
}

function Resize-Partition {
    [CmdletBinding()] param([uint32]$DiskNumber, [uint32]$PartitionNumber, [uint64]$Size)
    $sup = Get-PartitionSupportedSize -DiskNumber $DiskNumber -PartitionNumber $PartitionNumber
    if (-not $sup) { return }
    if ($Size -lt $sup.SizeMin -or $Size -gt $sup.SizeMax) { Write-Error 'Size Not Supported'; return }
    Change $null $DiskNumber $PartitionNumber '' { param($s, $d, $p) $p.Size = $Size }
}

function Remove-Partition {
    [CmdletBinding(SupportsShouldProcess)] param([uint32]$DiskNumber, [uint32]$PartitionNumber)
    Change $null $DiskNumber $PartitionNumber '' {
        param($s, $d, $p)
        $d.Partitions = @($d.Partitions | Where-Object { $_.Guid -ne $p.Guid })
    }
}

function Update-Disk {
    [CmdletBinding()] param([uint32]$Number)
    if (-not (DiskOf (Load) $Number)) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'." }
}

function Get-DiskImage {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ImagePath)
    if (-not (Test-Path -LiteralPath $ImagePath -PathType Leaf)) { Write-Error 'The system cannot find the file specified.'; return }
    $i = (Load).Images | Where-Object { $_.ImagePath -eq $ImagePath }
    [pscustomobject]@{ ImagePath = $ImagePath; Attached = [bool]$i }
}

function Mount-DiskImage {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ImagePath, [switch]$PassThru)
    $img = Get-DiskImage -ImagePath $ImagePath
    if (-not $img) { return }
    if ($img.Attached) { Write-Error 'The process cannot access the file because it is being used by another process.'; return }
    $s = Load
    $s.Images = @($s.Images) + [pscustomobject]@{ ImagePath = $ImagePath; DriveLetter = FreeLetter $s }
    Save $s
    if ($PassThru) { Get-DiskImage -ImagePath $ImagePath }
}

function Dismount-DiskImage {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ImagePath)
    $s = Load
    $s.Images = @($s.Images | Where-Object { $_.ImagePath -ne $ImagePath })
    Save $s
}

# Licensing: no Windows product is activated and the firmware holds no OEM key. A stand-in never grants a licence.
function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName, [string]$Filter)
    switch ($ClassName) {
        'SoftwareLicensingProduct' { }
        'SoftwareLicensingService' { [pscustomobject]@{ OA3xOriginalProductKeyDescription = '' } }
        default { Write-Error "Invalid class '$ClassName'" }
    }
}

Export-ModuleMember -Function Get-Disk, Get-PhysicalDisk, Get-Partition, Get-Volume, Get-PartitionSupportedSize,
    New-Partition, Format-Volume, Add-PartitionAccessPath, Remove-PartitionAccessPath, Set-Partition, Resize-Partition,
    Remove-Partition, Update-Disk, Get-DiskImage, Mount-DiskImage, Dismount-DiskImage, Get-CimInstance
