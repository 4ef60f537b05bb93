// Stand-in for Windows PowerShell's engine (System.Management.Automation), which is not served
// for .NET Framework. Only the members MiteTo calls. Every script and command runs in a real
// PowerShell: each invocation starts pwsh (the setting MITETO_PWSH names it, "pwsh" on the PATH
// by default), which imports the stand-in modules in the Modules folder beside this assembly
// (they stand for the Windows modules), runs the commands and writes output and errors as CliXml.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace System.Management.Automation
{
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class MethodInvocationException : RuntimeException
    {
        public MethodInvocationException(string message) : base(message)
        {
        }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }

    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
        }
    }

    public sealed class PSCommand
    {
        internal List<Command> Commands { get; } = new List<Command>();

        public PSCommand Clear()
        {
            Commands.Clear();
            return this;
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private PowerShell()
        {
        }

        public Runspace Runspace { get; set; }

        public PSCommand Commands { get; } = new PSCommand();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string command)
        {
            Commands.Commands.Add(new Command(command, false));
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            Commands.Commands.Last().Parameters.Add(parameterName, value);
            return this;
        }

        /// <summary>
        /// With no Runspace set, this stub fails on the null runspace, while the real PowerShell
        /// creates a runspace of its own. Errors written without stopping the run are collected
        /// here and then dropped, because this stub has no Streams to read them from.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            return PowerShellProcess.Invoke(Runspace, Commands.Commands, new List<string>());
        }

        /// <summary>
        /// This does nothing in this stub, while the real Dispose also disposes a runspace that the
        /// object created for itself.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs commands in a pwsh process and reads back what they wrote.
    /// </summary>
    internal static class PowerShellProcess
    {
        internal static Collection<PSObject> Invoke(Runspace runspace, IList<Command> commands, List<string> errors)
        {
            if (!runspace.IsOpen)
            {
                throw new InvalidRunspaceStateException("The runspace is not open.");
            }

            string modules = Path.Combine(Path.GetDirectoryName(typeof(PowerShellProcess).Assembly.Location), "Modules");
            string work = Path.Combine(Path.GetTempPath(), "sma-" + Guid.NewGuid().ToString("N"));
            var script = new StringBuilder();
            script.AppendLine("$ErrorActionPreference = 'Stop'");
            script.AppendLine("$env:PSModulePath = " + Literal(modules) + " + [IO.Path]::PathSeparator + $env:PSModulePath");
            script.AppendLine("$ps = [powershell]::Create()");
            script.AppendLine("$null = $ps.AddScript('param($m, $r) Get-ChildItem $m -Directory | ForEach-Object { Import-Module $_.FullName -Global -ErrorAction Stop }; foreach ($x in $r) { Import-Module $x -Global -ErrorAction SilentlyContinue }').AddArgument("
                + Literal(modules) + ").AddArgument(" + Literal(runspace.Modules) + ").Invoke()");
            script.AppendLine("$ps.Commands.Clear(); $ps.Streams.ClearStreams()");
            foreach (var command in commands)
            {
                script.AppendLine("$null = $ps." + (command.IsScript ? "AddScript(" : "AddCommand(") + Literal(command.CommandText) + ")");
                foreach (var parameter in command.Parameters)
                {
                    script.AppendLine("$null = $ps.AddParameter(" + Literal(parameter.Name) + ", " + Literal(parameter.Value) + ")");
                }
            }

            script.AppendLine("$result = [pscustomobject]@{ Output = $null; Errors = $null; Terminating = $null }");
            script.AppendLine("try { $result.Output = [object[]]$ps.Invoke() } catch { $e = $_.Exception; if ($e.InnerException) { $e = $e.InnerException }; $result.Terminating = $e.Message }");
            script.AppendLine("$result.Errors = [string[]]@($ps.Streams.Error | ForEach-Object { $_.ToString() })");
            script.AppendLine("[System.Management.Automation.PSSerializer]::Serialize($result, 8) | Set-Content -LiteralPath " + Literal(work + ".xml") + " -Encoding utf8");
            try
            {
                File.WriteAllText(work + ".ps1", script.ToString());
                var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("MITETO_PWSH") ?? "pwsh", "-NoProfile -NonInteractive -File \"" + work + ".ps1\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                string failure;
                using (var process = Process.Start(startInfo))
                {
                    var standardOutput = process.StandardOutput.ReadToEndAsync();
                    failure = process.StandardError.ReadToEnd() + standardOutput.Result;
                    process.WaitForExit();
                }

                if (!File.Exists(work + ".xml"))
                {
                    throw new RuntimeException("PowerShell did not run: " + failure);
                }

                var result = (PSObject)CliXmlReader.Read(File.ReadAllText(work + ".xml")).Single();
                errors.AddRange(((PSObject)result.Properties["Errors"].Value)?.BaseObject is Collections.ArrayList list ? list.Cast<string>() : Enumerable.Empty<string>());
                if (result.Properties["Terminating"].Value is string terminating)
                {
                    // Every terminating error comes out here as a RuntimeException that holds only
                    // a message, unlike the real engine, which throws the error's own exception
                    // type.
                    throw new RuntimeException(terminating);
                }

                var output = new Collection<PSObject>();
                foreach (var item in ((PSObject)result.Properties["Output"].Value)?.BaseObject as Collections.ArrayList ?? new Collections.ArrayList())
                {
                    output.Add(item as PSObject ?? new PSObject(item));
                }

                return output;
            }
            finally
            {
                File.Delete(work + ".ps1");
                File.Delete(work + ".xml");
            }
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                    return "$null";
                case bool flag:
                    return flag ? "$true" : "$false";
                case int _:
                case long _:
                case double _:
                    return "(" + Convert.ToString(value, CultureInfo.InvariantCulture) + ")";
                case PSCredential credential:
                    IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(credential.Password);
                    try
                    {
                        return "[pscredential]::new(" + Literal(credential.UserName) + ", (ConvertTo-SecureString " + Literal(Marshal.PtrToStringUni(pointer)) + " -AsPlainText -Force))";
                    }
                    finally
                    {
                        Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                    }

                case string text:
                    return "'" + CodeGeneration.EscapeSingleQuotedStringContent(text) + "'";
                case Collections.IEnumerable items:
                    // Parameter values other than null, bool, int, long, double, PSCredential and
                    // strings reach the command as text, and any enumerable reaches it as
                    // string[]. The real engine passes the object itself.
                    return "[string[]]@(" + string.Join(", ", items.Cast<object>().Select(Literal)) + ")";
                default:
                    return Literal(value.ToString());
            }
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>
        /// Doubles every single quote character, so that the value can stand inside a single-quoted string.
        /// </summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            var escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                escaped.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    escaped.Append(c);
                }
            }

            return escaped.ToString();
        }
    }
}

namespace System.Management.Automation.Remoting
{
    public class PSRemotingTransportException : RuntimeException
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }
    }
}
