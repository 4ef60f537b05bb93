# Stand-in for the App-V management server's cmdlets, loaded into the runspace that the remoting
# stand-in (AppVServer.psm1) opens "on the server": packages come from Packages.json in the
# server folder, with PackageGuid and VersionGuid as GUIDs.

function Get-AppVServerPackage {
    param([guid] $PackageId, [guid] $VersionId)
    $database = Join-Path $env:MITETO_APPV_SERVER 'Packages.json'
    $packages = if (Test-Path -LiteralPath $database) { @(Get-Content -Raw -LiteralPath $database | ConvertFrom-Json) } else { @() }
    foreach ($package in $packages) {
        $package.PackageGuid = [guid]$package.PackageGuid
        $package.VersionGuid = [guid]$package.VersionGuid
        if ((-not $PackageId -or $package.PackageGuid -eq $PackageId) -and (-not $VersionId -or $package.VersionGuid -eq $VersionId)) { $package }
    }
}
