// Stand-in for Obrotro's CDF tracing library (Obrotro.Xaxd.Cdf.Net). The real one sends trace
// events of a registered tracing module to the CDF trace service; this one writes them to
// System.Diagnostics.Trace, tagged with the module's name.
using System;
using System.Configuration.Install;
using System.Diagnostics;

namespace Obrotro.Xaxd.Cdf.Net
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string moduleName, string moduleGuid)
        {
            ModuleName = moduleName;
            ModuleGuid = new Guid(moduleGuid);
        }

        public string ModuleName { get; }

        public Guid ModuleGuid { get; }
    }

    /// <summary>
    /// Base of a tracing module; the installer that registers it with the trace service.
    /// </summary>
    public class TraceModule : Installer
    {
    }

    public class Trace
    {
        private readonly string moduleName;

        public Trace(Type moduleType)
        {
            var attribute = (TracingModuleAttribute)Attribute.GetCustomAttribute(moduleType, typeof(TracingModuleAttribute));
            moduleName = attribute?.ModuleName ?? moduleType.Name;
        }

        public void TraceEntryExit(string message) => Write("ENTRYEXIT", message);

        public void TraceMsg(string message) => Write("INFO", message);

        public void TraceErr(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} [{1}] {2}", moduleName, level, message));
        }
    }
}
