using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Obrotro.Service;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Runs a script and lists the errors it wrote.
    /// </summary>
    public delegate Collection<PSObject> ScriptRunner(string script, out List<string> encountered);

    /// <summary>
    /// Runs PowerShell scripts in a runspace for the admin functions.
    /// </summary>
    public class CommonFunctions
    {
        protected Runspace _mRunspace;

        /// <summary>
        /// ref passes only the variable; the field keeps the runspace held now, so a later
        /// reassignment by the caller is not seen here.
        /// </summary>
        public CommonFunctions(ref Runspace runspace)
        {
            _mRunspace = runspace;
        }

        public PowerShellHelper PowerShellHelper { get; protected set; }

        public SingleAdminHelper SingleAdminHelper { get; protected set; }

        public IsolationGroupHelper IsolationGroupHelper { get; protected set; }

        /// <summary>
        /// Runs the script and throws the first error it wrote.
        /// </summary>
        public static Collection<PSObject> RunScript(ref Runspace runspace, string script)
        {
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(script);
            var output = pipeline.Invoke();
            // Output is read first, then errors; without this check non-terminating errors would
            // pass silently. All errors are logged but only the first is thrown.
            PrintAnyPipelineErrorsAndThrowFirst(pipeline);
            return output;
        }

        public static Collection<PSObject> RunScript(ref Runspace runspace, string script, out List<string> encountered)
        {
            return RunScript(ref runspace, script, out encountered, new CommandParameterCollection());
        }

        /// <summary>
        /// Runs the script with the parameters; the errors it wrote are listed in encountered.
        /// </summary>
        public static Collection<PSObject> RunScript(ref Runspace runspace, string script, out List<string> encountered, CommandParameterCollection parameters)
        {
            // The true flag makes the text run as a script rather than be looked up as a command
            // name, so the parameters bind to the script's own param block.
            var command = new Command(script, true);
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }

            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.Add(command);
            var output = pipeline.Invoke();
            // Unlike the throwing overload, errors are only collected and logged here; the list is
            // empty when the script wrote none, and callers must check it.
            encountered = pipeline.Error.ReadToEnd().Select(e => e.ToString()).ToList();
            foreach (var error in encountered)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The script wrote an error: {0}", error), nameof(RunScript));
            }

            return output;
        }

        /// <summary>
        /// Registers the staged app attach package for the user.
        /// </summary>
        public static void RegisterAppAttachMsixPackage(AppAttachApplication package)
        {
            Logger.LogEntry(nameof(RegisterAppAttachMsixPackage));
            // A fresh runspace for each call; the finally disposes it and logs the exit even when
            // Open or the script throws.
            Runspace runspace = RunspaceFactory.CreateRunspace();
            try
            {
                runspace.Open();
                RunScript(
                    ref runspace,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Add-AppxPackage -Register -DisableDevelopmentMode -Path (Join-Path (Get-AppxPackage -AllUsers | Where-Object PackageFullName -eq '{0}').InstallLocation 'AppxManifest.xml')",
                        System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(package.PackageFullName)));
            }
            finally
            {
                runspace.Dispose();
                Logger.LogExit(nameof(RegisterAppAttachMsixPackage));
            }
        }

        public static void PrintAnyPipelineErrorsAndThrowFirst(Pipeline pipeline)
        {
            // ReadToEnd drains the error reader, so the errors are captured once and reused for
            // both logging and throwing.
            var errors = pipeline.Error.ReadToEnd();
            foreach (var error in errors)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Pipeline error: {0}", error), nameof(PrintAnyPipelineErrorsAndThrowFirst));
            }

            if (errors.Any())
            {
                throw new RuntimeException(errors.First().ToString());
            }
        }
    }
}
