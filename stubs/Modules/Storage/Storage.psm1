# Stand-in for Windows' Storage module, for disk images: a disk image here is a zip file with the
# .vhd or .vhdx name, and mounting extracts it to a folder that stands for its volume. The mounts
# are kept in $env:MITETO_STUB_STATE/Storage (by default a folder in the temp folder).

function Resolve-Image([string] $ImagePath) {
    if (-not [IO.File]::Exists($ImagePath)) { Write-Error "The disk image '$ImagePath' was not found: the system cannot find the file specified."; return }
    [IO.Path]::GetFullPath($ImagePath)
}

function Get-DiskImage {
    param([Parameter(Mandatory)][string] $ImagePath)
    $image = Resolve-Image $ImagePath
    if (-not $image) { return }
    $mount = @(Read-StubState 'Storage' 'DiskImages') | Where-Object ImagePath -eq $image
    [pscustomobject]@{ ImagePath = $image; Attached = [bool]$mount; VolumePath = $mount.VolumePath }
}

function Mount-DiskImage {
    param([Parameter(Mandatory)][string] $ImagePath, [string] $Access, [switch] $NoDriveLetter, [switch] $PassThru)
    $image = Resolve-Image $ImagePath
    if (-not $image) { return }
    $mounts = @(Read-StubState 'Storage' 'DiskImages')
    if ($mounts | Where-Object ImagePath -eq $image) { Write-Error "The disk image '$image' is already mounted."; return }
    $volume = Join-Path (Get-StubStateFolder 'Storage') ('Volumes/' + [guid]::NewGuid())
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    try { [IO.Compression.ZipFile]::ExtractToDirectory($image, $volume) } catch { Write-Error "The disk image '$image' could not be mounted: $($_.Exception.InnerException.Message)"; return }
    Write-StubState 'Storage' 'DiskImages' ($mounts + [pscustomobject]@{ ImagePath = $image; VolumePath = $volume + '/' })
    if ($PassThru) { Get-DiskImage -ImagePath $image }
}

function Dismount-DiskImage {
    param([Parameter(Mandatory)][string] $ImagePath)
    $image = Resolve-Image $ImagePath
    if (-not $image) { return }
    $mounts = @(Read-StubState 'Storage' 'DiskImages')
    $mount = $mounts | Where-Object ImagePath -eq $image
    if (-not $mount) { Write-Error "The disk image '$image' is not mounted."; return }
    Remove-Item -LiteralPath $mount.VolumePath -Recurse -Force
    Write-StubState 'Storage' 'DiskImages' @($mounts | Where-Object ImagePath -ne $image)
}

function Get-Volume {
    param([Parameter(Mandatory, ValueFromPipeline)] $DiskImage)
    process {
        if ($DiskImage.Attached) { [pscustomobject]@{ Path = $DiskImage.VolumePath; DriveLetter = $null } }
    }
}

Export-ModuleMember -Function Get-DiskImage, Mount-DiskImage, Dismount-DiskImage, Get-Volume
