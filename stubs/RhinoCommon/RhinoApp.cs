// Stand-in for Rhino's application object (RhinoApp), its units, RhinoMath's unset index and the plug-ins' persistent settings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        public const int UnsetIntIndex = -2147483647;
    }

    public static class RhinoApp
    {
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        internal static Thread UiThread;
        static readonly IntPtr mainWindow = new IntPtr(0x10000);

        /// <summary>Raised once each time the host's loop runs out of input (Host.Idle).</summary>
        public static event EventHandler Idle;

        /// <summary>The command line's history is stdout here.</summary>
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            Console.Out.Flush();
        }

        public static IntPtr MainWindowHandle() => mainWindow;

        public static void SetFocusToMainWindow() { }

        /// <summary>Runs the script's commands one after another, as if typed; false when one is unknown or fails.</summary>
        public static bool RunScript(string script, bool echo)
        {
            foreach (string word in (script ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (echo) WriteLine("Command: " + word);
                if (!Commands.Command.Run(word.TrimStart('_', '-', '!'))) return false;
            }
            return true;
        }

        /// <summary>On the UI thread the call runs at once; from any other it waits for the next idle pass.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (Thread.CurrentThread == UiThread) method.DynamicInvoke(args);
            else posted.Enqueue(() => method.DynamicInvoke(args));
        }

        internal static void RunPosted()
        {
            while (posted.TryDequeue(out Action call)) Report.Run("RhinoApp.InvokeOnUiThread", call);
        }

        internal static void RaiseIdle() => Report.Raise(Idle, null, EventArgs.Empty, "RhinoApp.Idle");
    }

    /// <summary>Calls into plug-in code the way Rhino does: an exception is written to the command line and goes no further.</summary>
    internal static class Report
    {
        internal static void Run(string where, Action call)
        {
            try { call(); }
            catch (Exception e)
            {
                if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                RhinoApp.WriteLine("Exception in " + where + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void Raise<T>(EventHandler<T> handler, object sender, T args, string where)
        {
            if (handler == null) return;
            foreach (EventHandler<T> one in handler.GetInvocationList()) Run(where, () => one(sender, args));
        }

        internal static void Raise(EventHandler handler, object sender, EventArgs args, string where)
        {
            if (handler == null) return;
            foreach (EventHandler one in handler.GetInvocationList()) Run(where, () => one(sender, args));
        }
    }

    /// <summary>A plug-in's settings: typed values kept as text, written to a file of their own between runs.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly string file;

        internal PersistentSettings(string file)
        {
            this.file = file;
            if (file == null || !File.Exists(file)) return;
            foreach (XElement entry in XDocument.Load(file).Root.Elements("entry"))
                values[(string)entry.Attribute("key")] = entry.Value;
        }

        internal void Save()
        {
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new XDocument(new XElement("settings", values.OrderBy(v => v.Key, StringComparer.Ordinal)
                .Select(v => new XElement("entry", new XAttribute("key", v.Key), v.Value)))).Save(file);
        }

        string Get(string key) => values.TryGetValue(key, out string value) ? value : null;

        public bool GetBool(string key, bool defaultValue) => bool.TryParse(Get(key), out bool value) ? value : defaultValue;
        public int GetInteger(string key, int defaultValue) => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        public double GetDouble(string key, double defaultValue) => double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : defaultValue;
        public string GetString(string key, string defaultValue) => Get(key) ?? defaultValue;

        public void SetBool(string key, bool value) => values[key] = value.ToString();
        public void SetInteger(string key, int value) => values[key] = value.ToString(CultureInfo.InvariantCulture);
        public void SetDouble(string key, double value) => values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public void SetString(string key, string value) => values[key] = value ?? "";
    }
}
