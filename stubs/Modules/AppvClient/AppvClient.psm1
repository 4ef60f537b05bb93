# Stand-in for the Microsoft App-V client's PowerShell module (AppvClient): the cmdlets MiteTo's
# scripts call, working on state files under $env:MITETO_STUB_STATE/AppvClient (by default a
# folder in the temp folder). A package's ids and name come from the AppxManifest.xml in its
# .appv file; its dynamic deployment configuration is kept where the client's catalog keeps it.

function Get-StateFile([string] $Name) {
    $root = if ($env:MITETO_STUB_STATE) { $env:MITETO_STUB_STATE } else { Join-Path ([IO.Path]::GetTempPath()) 'miteto-stubs' }
    $folder = Join-Path $root 'AppvClient'
    $null = New-Item -ItemType Directory -Force -Path $folder
    Join-Path $folder "$Name.json"
}

function Read-State([string] $Name) {
    $file = Get-StateFile $Name
    if (Test-Path -LiteralPath $file) { @(Get-Content -Raw -LiteralPath $file | ConvertFrom-Json) } else { @() }
}

function Write-State([string] $Name, $Items) {
    ConvertTo-Json -InputObject @($Items) -Depth 6 | Set-Content -LiteralPath (Get-StateFile $Name)
}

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
    $packages = @(Read-State 'Packages' | Where-Object { -not ($_.PackageId -eq $package.PackageId -and $_.VersionId -eq $package.VersionId) })
    Write-State 'Packages' ($packages + $package)
    Set-CatalogConfiguration $package $DynamicDeploymentConfiguration
    $package
}

function Get-AppvClientPackage {
    param([string] $PackageId, [string] $VersionId, [string] $Name, [switch] $All)
    Find-Package (Read-State 'Packages') $PackageId $VersionId | Where-Object { -not $Name -or $_.Name -like $Name }
}

function Set-AppvClientPackage {
    param([string] $Path, [Parameter(Mandatory)][string] $PackageId, [Parameter(Mandatory)][string] $VersionId, [string] $DynamicDeploymentConfiguration)
    $package = Find-Package (Read-State 'Packages') $PackageId $VersionId
    if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
    Set-CatalogConfiguration $package[0] $DynamicDeploymentConfiguration
    $package[0]
}

function Unpublish-AppvClientPackage {
    param([Parameter(Mandatory)][string] $PackageId, [Parameter(Mandatory)][string] $VersionId, [string] $UserSID, [switch] $Global)
    $packages = @(Read-State 'Packages')
    $package = Find-Package $packages $PackageId $VersionId
    if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
    if ($Global) { $package[0].IsPublishedGlobally = $false }
    if ($UserSID) { $package[0].PublishedToUsers = @($package[0].PublishedToUsers | Where-Object { $_ -ne $UserSID }) }
    Write-State 'Packages' $packages
    $package[0]
}

function Remove-AppvClientPackage {
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $PackageId, [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string] $VersionId)
    process {
        $packages = @(Read-State 'Packages')
        $package = Find-Package $packages $PackageId $VersionId
        if (-not $package) { Write-Error "The package $PackageId version $VersionId is not added to the client."; return }
        if (@(Read-State 'ConnectionGroups' | Where-Object { $_.IsEnabledGlobally -and (Find-Package $_.Packages $PackageId $VersionId) }).Count) {
            Write-Error "The package $PackageId version $VersionId is in an enabled connection group."; return
        }
        Set-CatalogConfiguration $package[0] $null
        Write-State 'Packages' @($packages | Where-Object { $_ -ne $package[0] })
    }
}

function Add-AppvPublishingServer {
    param(
        [Parameter(Mandatory)][string] $Name, [Parameter(Mandatory)][string] $URL,
        [bool] $GlobalRefreshEnabled, [bool] $GlobalRefreshOnLogon, [int] $GlobalRefreshInterval, [ValidateRange(0, 1)][int] $GlobalRefreshIntervalUnit,
        [bool] $UserRefreshEnabled, [bool] $UserRefreshOnLogon, [int] $UserRefreshInterval, [ValidateRange(0, 1)][int] $UserRefreshIntervalUnit)
    $servers = @(Read-State 'PublishingServers')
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
    Write-State 'PublishingServers' ($servers + $server)
    $server
}

function Get-AppvPublishingServer {
    Read-State 'PublishingServers'
}

function Remove-AppvPublishingServer {
    param([Parameter(Mandatory)][int] $ServerId)
    $servers = @(Read-State 'PublishingServers')
    if (-not ($servers | Where-Object Id -eq $ServerId)) { Write-Error "No publishing server has the id $ServerId."; return }
    Write-State 'PublishingServers' @($servers | Where-Object Id -ne $ServerId)
}

function Set-AppvClientConfiguration {
    param([bool] $SharedContentStoreMode)
    $configuration = @(Read-State 'Configuration' | Where-Object Name -ne 'SharedContentStoreMode')
    $setting = [pscustomobject]@{ Name = 'SharedContentStoreMode'; Value = $SharedContentStoreMode; SetByGroupPolicy = $false }
    Write-State 'Configuration' ($configuration + $setting)
    $setting
}

function Get-AppvClientConnectionGroup {
    param([string] $GroupId, [string] $VersionId, [switch] $All)
    @(Read-State 'ConnectionGroups' | Where-Object { (-not $GroupId -or [guid]$_.GroupId -eq [guid]$GroupId) -and (-not $VersionId -or [guid]$_.VersionId -eq [guid]$VersionId) })
}

function Add-AppvClientConnectionGroup {
    param([Parameter(Mandatory)][string] $Path)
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
    $packages = @(Read-State 'Packages')
    foreach ($member in $group.Packages) {
        if (-not (Find-Package $packages $member.PackageId $member.VersionId)) { Write-Error "The package $($member.PackageId) version $($member.VersionId) is not added to the client."; return }
    }
    $groups = @(Read-State 'ConnectionGroups' | Where-Object { [guid]$_.GroupId -ne [guid]$group.GroupId })
    Write-State 'ConnectionGroups' ($groups + $group)
    $group
}

function Set-ConnectionGroupEnabled($GroupId, $VersionId, [bool] $Enabled) {
    $groups = @(Read-State 'ConnectionGroups')
    $group = $groups | Where-Object { [guid]$_.GroupId -eq [guid]$GroupId -and [guid]$_.VersionId -eq [guid]$VersionId }
    if (-not $group) { Write-Error "No connection group has the id $GroupId version $VersionId."; return }
    $group.IsEnabledGlobally = $Enabled
    Write-State 'ConnectionGroups' $groups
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
        $groups = @(Read-State 'ConnectionGroups')
        $group = $groups | Where-Object { [guid]$_.GroupId -eq [guid]$GroupId -and [guid]$_.VersionId -eq [guid]$VersionId }
        if (-not $group) { Write-Error "No connection group has the id $GroupId version $VersionId."; return }
        if ($group.IsEnabledGlobally) { Write-Error "The connection group $GroupId is enabled: disable it first."; return }
        Write-State 'ConnectionGroups' @($groups | Where-Object { $_ -ne $group })
    }
}

Export-ModuleMember -Function *-Appv*
