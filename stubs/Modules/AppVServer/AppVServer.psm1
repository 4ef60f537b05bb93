# Stand-in for WinRM remoting to an App-V management and publishing server: New-PSSession and
# Invoke-Command -ComputerName reach the server folder that $env:MITETO_APPV_SERVER names, for any
# computer name that resolves (Test-Connection and DNS stay real). The folder holds the server's
# registry keys as folders (HKLM/SOFTWARE/Microsoft/AppV/Server/ManagementService, ...), its
# packages (Packages.json, which Get-AppVServerPackage in Server.ps1 reads) and, optionally, the
# user name and password it accepts (Credential.json). Invoke-Command runs the script block in a
# runspace of its own with HKLM: on that folder, and hands its output through PSSerializer as
# remoting does.

function Connect-AppVServer([string] $ComputerName, [pscredential] $Credential) {
    $prefix = "Connecting to remote server $ComputerName failed with the following error message :"
    try { $null = [Net.Dns]::GetHostEntry($ComputerName) } catch {
        Write-Error "$prefix WinRM cannot process the request because the computer name $ComputerName cannot be resolved."
        return $false
    }
    if (-not $env:MITETO_APPV_SERVER -or -not (Test-Path -LiteralPath $env:MITETO_APPV_SERVER)) {
        Write-Error "$prefix WinRM cannot complete the operation: no WinRM service answers on $ComputerName."
        return $false
    }
    $accepted = Join-Path $env:MITETO_APPV_SERVER 'Credential.json'
    if (Test-Path -LiteralPath $accepted) {
        $expected = Get-Content -Raw -LiteralPath $accepted | ConvertFrom-Json
        if (-not $Credential -or $Credential.UserName -ne $expected.UserName -or $Credential.GetNetworkCredential().Password -ne $expected.Password) {
            Write-Error "$prefix Access is denied. The user name or password is incorrect."
            return $false
        }
    }
    $true
}

function New-PSSession {
    param([Parameter(Mandatory)][string] $ComputerName, [pscredential] $Credential)
    if (Connect-AppVServer $ComputerName $Credential) {
        [pscustomobject]@{ ComputerName = $ComputerName; State = 'Opened'; Availability = 'Available' }
    }
}

function Invoke-Command {
    param([Parameter(Mandatory)][string] $ComputerName, [pscredential] $Credential, [Parameter(Mandatory)][scriptblock] $ScriptBlock, [object[]] $ArgumentList)
    if (-not (Connect-AppVServer $ComputerName $Credential)) { return }
    $remote = [powershell]::Create()
    try {
        $null = $remote.AddScript('param($registry, $server) $null = New-PSDrive -Name HKLM -PSProvider FileSystem -Root $registry -Scope Global; . $server').AddArgument((Join-Path $env:MITETO_APPV_SERVER 'HKLM')).AddArgument((Join-Path $PSScriptRoot 'Server.ps1')).Invoke()
        $remote.Commands.Clear()
        $null = $remote.AddScript($ScriptBlock.ToString())
        foreach ($argument in $ArgumentList) { $null = $remote.AddArgument($argument) }
        foreach ($item in $remote.Invoke()) {
            [System.Management.Automation.PSSerializer]::Deserialize([System.Management.Automation.PSSerializer]::Serialize($item, 3))
        }
        foreach ($record in $remote.Streams.Error) { Write-Error -ErrorRecord $record }
    } finally { $remote.Dispose() }
}

Export-ModuleMember -Function New-PSSession, Invoke-Command
