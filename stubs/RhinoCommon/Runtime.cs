// Stand-in for Rhino's runtime services (Rhino.Runtime) and application settings (Rhino.ApplicationSettings), and the namespaces the plug-in only names.
using System;
using System.Collections.Generic;

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        static readonly Dictionary<string, EventHandler<NamedParametersEventArgs>> callbacks = new Dictionary<string, EventHandler<NamedParametersEventArgs>>();

        /// <summary>This Rhino runs under Mono on Linux.</summary>
        public static bool RunningOnWindows => false;

        public static void RegisterNamedCallback(string name, EventHandler<NamedParametersEventArgs> callback) => callbacks[name] = callback;

        /// <summary>Runs the callback registered under the name; false when there is none.</summary>
        public static bool ExecuteNamedCallback(string name, NamedParametersEventArgs args)
        {
            if (!callbacks.TryGetValue(name, out var callback)) return false;
            callback(null, args);
            return true;
        }
    }

    public class NamedParametersEventArgs : EventArgs, IDisposable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Set(string name, bool value) => values[name] = value;
        public void Set(string name, uint value) => values[name] = value;

        public bool TryGetBool(string name, out bool value)
        {
            bool found = values.TryGetValue(name, out object held) && held is bool;
            value = found && (bool)held;
            return found;
        }

        public void Dispose() => values.Clear();
    }
}

namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        /// <summary>Auto CPlane: the construction plane follows the face under the cursor. Off, as Rhino ships.</summary>
        public static bool AutoAlignCPlane { get; set; }
    }
}

// The plug-in names the next three namespaces in using directives and takes nothing from them; each holds one of Rhino's types from it.
namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 9, Object = 12 }
}

namespace Rhino.Input.Custom
{
    public class GetPoint { }
}

namespace Rhino.FileIO
{
    public class File3dm { }
}
