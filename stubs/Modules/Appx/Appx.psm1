# Stand-in for Windows' Appx module: stages and registers MSIX packages from their AppxManifest.xml
# (an app attach package's folder, named by its full name, on a mounted volume), and lists the
# packages and the MSIX shared package containers, on state files in $env:MITETO_STUB_STATE/Appx
# (by default a folder in the temp folder).

function Get-AppxStateFile([string] $Name) {
    $root = if ($env:MITETO_STUB_STATE) { $env:MITETO_STUB_STATE } else { Join-Path ([IO.Path]::GetTempPath()) 'miteto-stubs' }
    Join-Path (New-Item -ItemType Directory -Force -Path (Join-Path $root 'Appx')).FullName "$Name.json"
}

function Read-AppxState([string] $Name) {
    $file = Get-AppxStateFile $Name
    if (Test-Path -LiteralPath $file) { @(Get-Content -Raw -LiteralPath $file | ConvertFrom-Json) } else { @() }
}

function Write-AppxState([string] $Name, $Items) {
    ConvertTo-Json -InputObject @($Items) -Depth 4 | Set-Content -LiteralPath (Get-AppxStateFile $Name)
}

function Add-AppxPackage {
    param([Parameter(Mandatory)][string] $Path, [switch] $Stage, [switch] $Register, [switch] $DisableDevelopmentMode)
    if (-not [IO.File]::Exists($Path)) { Write-Error "Deployment failed: the system cannot find the path specified: $Path"; return }
    $folder = [IO.Path]::GetDirectoryName([IO.Path]::GetFullPath($Path))
    [xml] $manifest = Get-Content -Raw -LiteralPath $Path
    $fullName = [IO.Path]::GetFileName($folder)
    $packages = @(Read-AppxState 'Packages')
    $package = $packages | Where-Object PackageFullName -eq $fullName
    if ($Register -and -not $package) { Write-Error "Deployment failed: the package $fullName is not staged."; return }
    if (-not $package) {
        $package = [pscustomobject]@{ PackageFullName = $fullName; Name = $manifest.Package.Identity.Name; Version = $manifest.Package.Identity.Version; InstallLocation = $folder; Registered = $false }
        $packages += $package
    }
    if ($Register) { $package.Registered = $true }
    Write-AppxState 'Packages' $packages
}

function Get-AppxPackage {
    param([string] $Name, [switch] $AllUsers)
    Read-AppxState 'Packages' | Where-Object { ($AllUsers -or $_.Registered) -and (-not $Name -or $_.Name -like $Name) }
}

function Get-AppSharedPackageContainer {
    Read-AppxState 'SharedPackageContainers'
}

function Remove-AppSharedPackageContainer {
    param([Parameter(Mandatory)][string] $Name)
    $containers = @(Read-AppxState 'SharedPackageContainers')
    if (-not ($containers | Where-Object Name -eq $Name)) { Write-Error "No shared package container is named $Name."; return }
    Write-AppxState 'SharedPackageContainers' @($containers | Where-Object Name -ne $Name)
}

Export-ModuleMember -Function Add-AppxPackage, Get-AppxPackage, Get-AppSharedPackageContainer, Remove-AppSharedPackageContainer
