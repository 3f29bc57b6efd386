// Stand-in for Rhino's commands (Rhino.Commands): the command line runs them by name, one at a time, each as one undo step.
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's Result also has CancelModalDialog and ExitRhino, which this stub leaves out.
    /// </summary>
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name, Result result) { CommandEnglishName = name; CommandResult = result; }
        public string CommandEnglishName { get; }
        public Result CommandResult { get; }
    }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();
        static int running;

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public PlugIns.PlugIn PlugIn { get; internal set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static bool InCommand() => running > 0;

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        /// <summary>Runs one command by its English name (Undo and Redo are Rhino's own); false for an unknown or failed one.</summary>
        internal static bool Run(string name)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Command command = Registered.Find(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            bool undo = string.Equals(name, "Undo", StringComparison.OrdinalIgnoreCase);
            if (command == null && !undo && !string.Equals(name, "Redo", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("Unknown command: " + name);
                return false;
            }
            string english = command?.EnglishName ?? (undo ? "Undo" : "Redo");
            Report.Raise(BeginCommand, null, new CommandEventArgs(english, Result.Success), "Command.BeginCommand");
            Result result = Result.Failure;
            running++;
            try
            {
                if (command == null) result = doc != null && doc.Undo(!undo) ? Result.Success : Result.Nothing;
                else
                {
                    uint record = doc?.BeginUndoRecord(english) ?? 0;
                    // Every command runs with RunMode.Interactive here, unlike Rhino, which passes
                    // Scripted when a command is run from a script or with a leading hyphen.
                    Report.Run(english + " command", () => result = command.RunCommand(doc, RunMode.Interactive));
                    if (record != 0) doc.EndUndoRecord(record);
                }
            }
            finally { running--; }
            Report.Raise(EndCommand, null, new CommandEventArgs(english, result), "Command.EndCommand");
            return result == Result.Success || result == Result.Nothing;
        }
    }
}
