# Stand-in for Windows' Appx module: stages and registers MSIX packages from their AppxManifest.xml
# (an app attach package's folder, named by its full name, on a mounted volume), and lists the
# packages and the MSIX shared package containers, on state files in $env:MITETO_STUB_STATE/Appx
# (by default a folder in the temp folder).

function Add-AppxPackage {
    param([Parameter(Mandatory)][string] $Path, [switch] $Stage, [switch] $Register, [switch] $DisableDevelopmentMode)
    if (-not [IO.File]::Exists($Path)) { Write-Error "Deployment failed: the system cannot find the path specified: $Path"; return }
    $folder = [IO.Path]::GetDirectoryName([IO.Path]::GetFullPath($Path))
    [xml] $manifest = Get-Content -Raw -LiteralPath $Path
    if (-not $manifest) { return }
    $fullName = [IO.Path]::GetFileName($folder)
    $packages = @(Read-StubState 'Appx' 'Packages')
    $package = $packages | Where-Object PackageFullName -eq $fullName
    if ($Register -and -not $package) { Write-Error "Deployment failed: the package $fullName is not staged."; return }
    if (-not $package) {
        $package = [pscustomobject]@{ PackageFullName = $fullName; Name = $manifest.Package.Identity.Name; Version = $manifest.Package.Identity.Version; InstallLocation = $folder; Registered = $false }
        $packages += $package
    }
    if ($Register) { $package.Registered = $true }
    Write-StubState 'Appx' 'Packages' $packages
}

function Get-AppxPackage {
    param([string] $Name, [switch] $AllUsers)
    Read-StubState 'Appx' 'Packages' | Where-Object { ($AllUsers -or $_.Registered) -and (-not $Name -or $_.Name -like $Name) }
}

function Get-AppSharedPackageContainer {
    Read-StubState 'Appx' 'SharedPackageContainers'
}

function Remove-AppSharedPackageContainer {
    param([Parameter(Mandatory)][string] $Name)
    $containers = @(Read-StubState 'Appx' 'SharedPackageContainers')
    if (-not ($containers | Where-Object Name -eq $Name)) { Write-Error "No shared package container is named $Name."; return }
    Write-StubState 'Appx' 'SharedPackageContainers' @($containers | Where-Object Name -ne $Name)
}

Export-ModuleMember -Function Add-AppxPackage, Get-AppxPackage, Get-AppSharedPackageContainer, Remove-AppSharedPackageContainer
