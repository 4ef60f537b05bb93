using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Language;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// App-V client package tasks of a single admin deployment.
    /// </summary>
    public class SingleAdminHelper
    {
        private readonly ScriptRunner runScript;

        public SingleAdminHelper(ScriptRunner runScript)
        {
            this.runScript = runScript;
        }

        /// <summary>
        /// Removes the package from the App-V client; true when no error was written.
        /// </summary>
        public bool RemovePackage(AppVApplication package)
        {
            runScript(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Remove-AppvClientPackage -PackageId '{0}' -VersionId '{1}'",
                    CodeGeneration.EscapeSingleQuotedStringContent(package.PackageGuid),
                    CodeGeneration.EscapeSingleQuotedStringContent(package.VersionGuid)),
                out List<string> encountered);
            return !encountered.Any();
        }
    }
}
