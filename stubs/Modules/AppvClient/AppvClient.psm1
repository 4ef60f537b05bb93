# Stand-in for the Microsoft App-V client's PowerShell module (AppvClient): the cmdlets MiteTo's
# scripts call, working on state files under $env:MITETO_STUB_STATE/AppvClient (by default a
# folder in the temp folder). A package's ids and name come from the AppxManifest.xml in its
# .appv file; its dynamic deployment configuration is kept where the client's catalog keeps it.

function Get-CatalogConfigurationPath($PackageId, $VersionId) {
    # The path MiteTo reads the catalog's copy from; built as on Windows, so off Windows it is one file name.
    '{0}\Microsoft\AppV\Client\Catalog\Packages\{{{1}}}\{{{2}}}\DeploymentConfiguration.xml' -f [Environment]::GetFolderPath('CommonApplicationData'), $PackageId, $VersionId
}

function Set-CatalogConfiguration($Package, [string] $DynamicDeploymentConfiguration) {
    $catalogCopy = Get-CatalogConfigurationPath $Package.PackageId $Package.VersionId
    if ($DynamicDeploymentConfiguration) {
        [IO.File]::Copy((Resolve-Path -LiteralPath $DynamicDeploymentConfiguration).ProviderPath, $catalogCopy, $true)
    } elseif ([IO.File]::Exists($catalogCopy)) {
        [IO.File]::Delete($catalogCopy)
    }
}

function Find-Package($Packages, $PackageId, $VersionId) {
    @($Packages | Where-Object { (-not $PackageId -or [guid]$_.PackageId -eq [guid]$PackageId) -and (-not $VersionId -or [guid]$_.VersionId -eq [guid]$VersionId) })
}

function Add-AppvClientPackage {
    param([Parameter(Mandatory)][string] $Path, [string] $DynamicDeploymentConfiguration)
    $ErrorActionPreference = 'Stop'
    $file = (Resolve-Path -LiteralPath $Path).ProviderPath
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    $archive = [IO.Compression.ZipFile]::OpenRead($file)
    try {
        $entry = $archive.GetEntry('AppxManifest.xml')
        if (-not $entry) { throw "The package '$Path' holds no AppxManifest.xml." }
        $reader = [IO.StreamReader]::new($entry.Open())
        [xml] $manifest = $reader.ReadToEnd()
        $reader.Dispose()
    } finally { $archive.Dispose() }
    $identity = $manifest.Package.Identity
    $package = [pscustomobject]@{
        PackageId = [string][guid]$identity.PackageId
        VersionId = [string][guid]$identity.VersionId
        Name = [string]$manifest.Package.Properties.DisplayName
        Version = [string]$identity.Version
        Path = $Path
        IsPublishedGlobally = $false
        PublishedToUsers = @()
    }
    $packages = @(Read-StubState 'AppvClient' 'Packages' | Where-Object { -not ($_.PackageId -eq $package.PackageId -and $_.VersionId -eq $package.VersionId) })
    Set-CatalogConfiguration $package $DynamicDeploymentConfiguration
    Write-StubState 'AppvClient' 'Packages' ($packages + $package)
    $package
}

function Get-AppvClientPackage {
    param([string] $PackageId, [string] $VersionId, [string] $Name, [switch] $All)
    Find-Package (Read-StubState 'AppvClient' 'Packages') $PackageId $VersionId | Where-Object { -not $Name -or $_.Name -like $Name }
}

function Set-AppvClientPackage {
    param([string] $Path, [Parameter(Mandatory)][string] $PackageId, [Parameter(Mandatory)][string] $VersionId, [string] $DynamicDeploymentConfiguration)
    $package = Find-Package (Read-StubState 'AppvClient' 'Packages') $PackageId $VersionId
    if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
    Set-CatalogConfiguration $package[0] $DynamicDeploymentConfiguration
    $package[0]
}

function Unpublish-AppvClientPackage {
    param([Parameter(Mandatory)][string] $PackageId, [Parameter(Mandatory)][string] $VersionId, [string] $UserSID, [switch] $Global)
    $packages = @(Read-StubState 'AppvClient' 'Packages')
    $package = Find-Package $packages $PackageId $VersionId
    if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
    if ($Global) { $package[0].IsPublishedGlobally = $false }
    if ($UserSID) { $package[0].PublishedToUsers = @($package[0].PublishedToUsers | Where-Object { $_ -ne $UserSID }) }
    Write-StubState 'AppvClient' 'Packages' $packages
    $package[0]
}

function Remove-AppvClientPackage {
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $PackageId, [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $VersionId)
    process {
        $packages = @(Read-StubState 'AppvClient' 'Packages')
        $package = Find-Package $packages $PackageId $VersionId
        if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
        if (@(Read-StubState 'AppvClient' 'ConnectionGroups' | Where-Object { $_.IsEnabledGlobally -and (Find-Package $_.Packages $PackageId $VersionId) }).Count) {
            Write-Error "The package $PackageId version $VersionId is in an enabled connection group."; return
        }
        Set-CatalogConfiguration $package[0] $null
        Write-StubState 'AppvClient' 'Packages' @($packages | Where-Object { $_ -ne $package[0] })
    }
}

function Add-AppvPublishingServer {
    param(
        [Parameter(Mandatory)][string] $Name, [Parameter(Mandatory)][string] $URL,
        [bool] $GlobalRefreshEnabled, [bool] $GlobalRefreshOnLogon, [int] $GlobalRefreshInterval, [ValidateRange(0, 1)][int] $GlobalRefreshIntervalUnit,
        [bool] $UserRefreshEnabled, [bool] $UserRefreshOnLogon, [int] $UserRefreshInterval, [ValidateRange(0, 1)][int] $UserRefreshIntervalUnit)
    $servers = @(Read-StubState 'AppvClient' 'PublishingServers')
    $server = [pscustomobject]@{
        Id = 1 + ($servers | Measure-Object -Property Id -Maximum).Maximum
        SetByGroupPolicy = $false
        Name = $Name
        URL = $URL
        GlobalRefreshEnabled = $GlobalRefreshEnabled
        GlobalRefreshOnLogon = $GlobalRefreshOnLogon
        GlobalRefreshInterval = $GlobalRefreshInterval
        GlobalRefreshIntervalUnit = @('Hour', 'Day')[$GlobalRefreshIntervalUnit]
        UserRefreshEnabled = $UserRefreshEnabled
        UserRefreshOnLogon = $UserRefreshOnLogon
        UserRefreshInterval = $UserRefreshInterval
        UserRefreshIntervalUnit = @('Hour', 'Day')[$UserRefreshIntervalUnit]
    }
    Write-StubState 'AppvClient' 'PublishingServers' ($servers + $server)
    $server
}

function Get-AppvPublishingServer {
    Read-StubState 'AppvClient' 'PublishingServers'
}

function Remove-AppvPublishingServer {
    param([Parameter(Mandatory)][int] $ServerId)
    $servers = @(Read-StubState 'AppvClient' 'PublishingServers')
    if (-not ($servers | Where-Object Id -eq $ServerId)) { Write-Error "No publishing server has the id $ServerId."; return }
    Write-StubState 'AppvClient' 'PublishingServers' @($servers | Where-Object Id -ne $ServerId)
}

function Set-AppvClientConfiguration {
    param([bool] $SharedContentStoreMode)
    $configuration = @(Read-StubState 'AppvClient' 'Configuration' | Where-Object Name -ne 'SharedContentStoreMode')
    $setting = [pscustomobject]@{ Name = 'SharedContentStoreMode'; Value = $SharedContentStoreMode; SetByGroupPolicy = $false }
    Write-StubState 'AppvClient' 'Configuration' ($configuration + $setting)
    $setting
}

function Get-AppvClientConnectionGroup {
    param([string] $GroupId, [string] $VersionId, [switch] $All)
    @(Read-StubState 'AppvClient' 'ConnectionGroups' | Where-Object { (-not $GroupId -or [guid]$_.GroupId -eq [guid]$GroupId) -and (-not $VersionId -or [guid]$_.VersionId -eq [guid]$VersionId) })
}

function Add-AppvClientConnectionGroup {
    param([Parameter(Mandatory)][string] $Path)
    $ErrorActionPreference = 'Stop'
    [xml] $definition = Get-Content -Raw -LiteralPath $Path
    $root = $definition.DocumentElement
    $group = [pscustomobject]@{
        GroupId = [string][guid]$root.AppConnectionGroupId
        VersionId = [string][guid]$root.VersionId
        Name = $root.DisplayName
        Priority = [int]$root.Priority
        IsEnabledGlobally = $false
        Packages = @($root.GetElementsByTagName('Package', $root.NamespaceURI) | ForEach-Object { [pscustomobject]@{ PackageId = [string][guid]$_.PackageId; VersionId = [string][guid]$_.VersionId } })
    }
    $packages = @(Read-StubState 'AppvClient' 'Packages')
    foreach ($member in $group.Packages) {
        if (-not (Find-Package $packages $member.PackageId $member.VersionId)) { Write-Error "The package $($member.PackageId) version $($member.VersionId) is not added to the client."; return }
    }
    $groups = @(Read-StubState 'AppvClient' 'ConnectionGroups' | Where-Object { [guid]$_.GroupId -ne [guid]$group.GroupId })
    Write-StubState 'AppvClient' 'ConnectionGroups' ($groups + $group)
    $group
}

function Set-ConnectionGroupEnabled($GroupId, $VersionId, [bool] $Enabled) {
    $groups = @(Read-StubState 'AppvClient' 'ConnectionGroups')
    $group = $groups | Where-Object { [guid]$_.GroupId -eq [guid]$GroupId -and [guid]$_.VersionId -eq [guid]$VersionId }
    if (-not $group) { Write-Error "No connection group has the id $GroupId version $VersionId."; return }
    $group.IsEnabledGlobally = $Enabled
    Write-StubState 'AppvClient' 'ConnectionGroups' $groups
    $group
}

function Enable-AppvClientConnectionGroup {
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $GroupId, [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $VersionId, [switch] $Global)
    process { Set-ConnectionGroupEnabled $GroupId $VersionId $true }
}

function Disable-AppvClientConnectionGroup {
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $GroupId, [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $VersionId, [switch] $Global)
    process { Set-ConnectionGroupEnabled $GroupId $VersionId $false }
}

function Remove-AppvClientConnectionGroup {
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $GroupId, [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $VersionId)
    process {
        $groups = @(Read-StubState 'AppvClient' 'ConnectionGroups')
        $group = $groups | Where-Object { [guid]$_.GroupId -eq [guid]$GroupId -and [guid]$_.VersionId -eq [guid]$VersionId }
        if (-not $group) { Write-Error "No connection group has the id $GroupId version $VersionId."; return }
        if ($group.IsEnabledGlobally) { Write-Error "The connection group $GroupId is enabled: disable it first."; return }
        Write-StubState 'AppvClient' 'ConnectionGroups' @($groups | Where-Object { $_ -ne $group })
    }
}

Export-ModuleMember -Function *-Appv*
