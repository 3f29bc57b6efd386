// Stand-in for Rhino's plug-in loading (Rhino.PlugIns): plug-ins installed, loaded, and their settings kept in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();
        /// <summary>Plug-ins Rhino knows of without loading them, and whether each is enabled.</summary>
        internal static readonly Dictionary<Guid, (Assembly Assembly, bool Enabled)> Installed = new Dictionary<Guid, (Assembly, bool)>();
        internal static string SettingsFolder;
        PersistentSettings settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public PersistentSettings Settings => settings ??= new PersistentSettings(
            SettingsFolder == null ? null : Path.Combine(SettingsFolder, Name + " (" + Id + ")", "settings.xml"));

        public void SaveSettings() => settings?.Save();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        public static PlugIn Find(Guid pluginId) => Loaded.FirstOrDefault(p => p.Id == pluginId);

        /// <summary>Whether Rhino knows the plug-in, whether it is loaded, and whether it is kept from loading (disabled).</summary>
        public static bool PlugInExists(Guid id, out bool loaded, out bool loadProtected)
        {
            loaded = Find(id) != null;
            loadProtected = !loaded && Installed.TryGetValue(id, out var known) && !known.Enabled;
            return loaded || Installed.ContainsKey(id);
        }

        /// <summary>
        /// loadQuietly is ignored in this stub, and no dialog is shown here either way.
        /// </summary>
        public static bool LoadPlugIn(Guid pluginId, bool loadQuietly, bool forceLoad)
        {
            if (Find(pluginId) != null) return true;
            if (!Installed.TryGetValue(pluginId, out var known) || !known.Enabled && !forceLoad) return false;
            return Load(known.Assembly) != null;
        }

        internal static Guid IdOf(Assembly assembly, Type type) =>
            Guid.TryParse(assembly.GetCustomAttribute<GuidAttribute>()?.Value, out Guid id) ? id : type.GUID;

        /// <summary>As Rhino loads one: the plug-in object, then its commands, then OnLoad; a refused load is written to the command line.</summary>
        internal static PlugIn Load(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            PlugIn plugin = null;
            Report.Run(type.Name + " constructor", () => plugin = (PlugIn)Activator.CreateInstance(type));
            if (plugin == null) return null;
            plugin.Id = IdOf(assembly, type);
            plugin.Name = assembly.GetName().Name;
            foreach (Type commandType in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            {
                var command = (Command)Activator.CreateInstance(commandType);
                command.PlugIn = plugin;
                Command.Registered.Add(command);
            }
            Loaded.Add(plugin);
            string error = "";
            LoadReturnCode code = LoadReturnCode.ErrorShowDialog;
            Report.Run(plugin.Name + ".OnLoad", () => code = plugin.OnLoad(ref error));
            if (code == LoadReturnCode.Success) return plugin;
            // This stub writes every refused load to the command line, ErrorNoDialog included;
            // Rhino shows the message in a dialog for ErrorShowDialog and shows nothing for
            // ErrorNoDialog.
            RhinoApp.WriteLine("Unable to load " + plugin.Name + " plug-in." + (string.IsNullOrEmpty(error) ? "" : " " + error));
            Loaded.Remove(plugin);
            Command.Registered.RemoveAll(c => c.PlugIn == plugin);
            return null;
        }

        internal void Shutdown()
        {
            Report.Run(Name + ".OnShutdown", OnShutdown);
            SaveSettings();
        }
    }
}
