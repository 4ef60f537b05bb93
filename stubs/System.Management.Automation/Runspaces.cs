// Stand-in for Windows PowerShell's runspaces (System.Management.Automation.Runspaces): a runspace
// holds the modules to import; its pipelines run in pwsh (see Engine.cs).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation.Runspaces
{
    public class InvalidRunspaceStateException : Exception
    {
        public InvalidRunspaceStateException(string message) : base(message)
        {
        }
    }

    public class InitialSessionState
    {
        private InitialSessionState()
        {
        }

        internal List<string> Modules { get; } = new List<string>();

        public AuthorizationManager AuthorizationManager { get; set; }

        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public void ImportPSModule(string[] name) => Modules.AddRange(name);
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace(InitialSessionState.CreateDefault());

        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(initialSessionState);
    }

    public class Runspace : IDisposable
    {
        private readonly InitialSessionState initialSessionState;

        internal Runspace(InitialSessionState initialSessionState)
        {
            this.initialSessionState = initialSessionState;
        }

        internal bool IsOpen { get; private set; }

        internal List<string> Modules => initialSessionState.Modules;

        /// <summary>
        /// This only sets a flag in this stub. The real Open builds the session and imports its
        /// modules, but here the modules are imported anew in pwsh on each pipeline run.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline() => new Pipeline(this);
    }

    public enum PipelineState
    {
        NotStarted,
        Running,
        Completed,
        Failed
    }

    public sealed class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state)
        {
            State = state;
        }

        public PipelineState State { get; }
    }

    public class PipelineReader<T>
    {
        private readonly List<T> items;

        internal PipelineReader(List<T> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public Collection<T> ReadToEnd() => new Collection<T>(items.ToList());
    }

    public class Pipeline
    {
        private readonly Runspace runspace;
        private readonly List<object> errors = new List<object>();

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Error = new PipelineReader<object>(errors);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineStateInfo PipelineStateInfo { get; private set; } = new PipelineStateInfo(PipelineState.NotStarted);

        /// <summary>
        /// Errors reach this reader only as message strings, while the real Error reader gives
        /// error record objects.
        /// </summary>
        public PipelineReader<object> Error { get; }

        public Collection<PSObject> Invoke()
        {
            var encountered = new List<string>();
            try
            {
                var output = PowerShellProcess.Invoke(runspace, Commands, encountered);
                PipelineStateInfo = new PipelineStateInfo(PipelineState.Completed);
                return output;
            }
            catch
            {
                PipelineStateInfo = new PipelineStateInfo(PipelineState.Failed);
                throw;
            }
            finally
            {
                errors.AddRange(encountered);
            }
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
    }

    public sealed class Command
    {
        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public sealed class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }
}
