# The state files of the Windows stand-in modules: lists kept as JSON in a folder of each module's
# under $env:MITETO_STUB_STATE (by default a folder in the temp folder), so that state lasts
# across pwsh processes.

function Get-StubStateFolder([string] $Module) {
    $root = if ($env:MITETO_STUB_STATE) { $env:MITETO_STUB_STATE } else { Join-Path ([IO.Path]::GetTempPath()) 'miteto-stubs' }
    (New-Item -ItemType Directory -Force -Path (Join-Path $root $Module)).FullName
}

function Read-StubState([string] $Module, [string] $Name) {
    $file = Join-Path (Get-StubStateFolder $Module) "$Name.json"
    if (Test-Path -LiteralPath $file) { @(Get-Content -Raw -LiteralPath $file | ConvertFrom-Json) } else { @() }
}

function Write-StubState([string] $Module, [string] $Name, $Items) {
    ConvertTo-Json -InputObject @($Items) -Depth 6 | Set-Content -LiteralPath (Join-Path (Get-StubStateFolder $Module) "$Name.json")
}

Export-ModuleMember -Function Get-StubStateFolder, Read-StubState, Write-StubState
