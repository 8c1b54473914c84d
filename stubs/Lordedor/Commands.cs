// Stand-in for the video editor's scripting API: module commands and the host's domain manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace CalsaVel.Lordedor
{
    /// <summary>
    /// A module the host loads: it is given the host, then asked for its commands.
    /// </summary>
    public interface ICustomCommandModule
    {
        void InitializeModule(Lordedor lordedor);

        ICollection GetCustomCommands();
    }

    public enum CommandCategory
    {
        File,
        Edit,
        View,
        Insert,
        Tools,
        Options,
        Help
    }

    /// <summary>
    /// A command a module offers; the host raises Invoked when it is chosen.
    /// </summary>
    public class CustomCommand
    {
        public CustomCommand(CommandCategory category, string name)
        {
            Category = category;
            Name = name;
            DisplayName = name;
        }

        public CommandCategory Category { get; }

        public string Name { get; }

        public string DisplayName { get; set; }

        public bool CanAddToToolbar { get; set; } = true;

        public bool CanAddToMenu { get; set; } = true;

        public bool CanAddToKeybindings { get; set; } = true;

        public bool Checked { get; set; }

        public event EventHandler Invoked;

        public event EventHandler MenuPopup;

        public void Invoke()
        {
            Invoked?.Invoke(this, EventArgs.Empty);
        }

        public void ShowMenu()
        {
            MenuPopup?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Where modules reach the running host and its commands.
    /// </summary>
    public static class DomainManager
    {
        public static class LordedorDomainManager
        {
            private static Lordedor _lordedor;
            private static readonly AsyncLocal<Lordedor> _flowLordedor = new AsyncLocal<Lordedor>();
            private static readonly Dictionary<string, CustomCommand> _commands = new Dictionary<string, CustomCommand>();

            /// <summary>
            /// The host's own commands that modules invoke by name.
            /// </summary>
            private static readonly Dictionary<string, Action<Lordedor>> _hostCommands = new Dictionary<string, Action<Lordedor>>
            {
                ["Edit.SwapProxy"] = lordedor => lordedor.Project.SwapProxyFiles()
            };

            /// <summary>
            /// The host started in the calling flow, else the one started last.
            /// </summary>
            public static Lordedor GetLordedor()
            {
                return _flowLordedor.Value ?? _lordedor;
            }

            internal static void SetLordedor(Lordedor lordedor)
            {
                _lordedor = lordedor;
                _flowLordedor.Value = lordedor;
            }

            /// <summary>
            /// Makes a module's commands reachable by name.
            /// </summary>
            public static void RegisterCommands(IEnumerable commands)
            {
                foreach (CustomCommand command in commands)
                {
                    _commands[command.Name] = command;
                }
            }

            /// <summary>
            /// Invokes the host's or a module's command of that name; false when there is none.
            /// </summary>
            public static bool InvokeCustomCmdByName(string name)
            {
                Lordedor lordedor = GetLordedor();
                if (_hostCommands.TryGetValue(name, out Action<Lordedor> hostCommand) && lordedor != null)
                {
                    hostCommand(lordedor);
                    return true;
                }
                if (!_commands.TryGetValue(name, out CustomCommand command))
                {
                    return false;
                }
                command.Invoke();
                return true;
            }
        }
    }
}
