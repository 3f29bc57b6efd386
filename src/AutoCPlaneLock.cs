using System;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Runtime;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Rhino's "Auto CPlane" aligns the CPlane to faces under the cursor. Crayon holds it off while
    /// Crayon has control, and owes the user the setting back as they had it; whether it is owed is
    /// kept in the plugin settings.
    ///
    /// The switch is made through the named callback Rhino runs for it, so the rest of Rhino follows
    /// the change; the setting itself is then set directly where needed and checked.
    /// </summary>
    internal static class AutoCPlaneLock
    {
        const string OwedKey = "AutoCPlaneSuspended";

        /// <summary>The named callback Rhino runs for this switch.</summary>
        const string Switch = "Rhino.AutoCPlane.EnableAutoAlignCPlane";

        /// <summary>Loaded once from the plugin settings.</summary>
        static bool? owed;
        /// <summary>
        /// Set once a switch throws and never cleared, so Sync does nothing more for the life of
        /// the process; Release does not look at it.
        /// </summary>
        static bool failed;

        static bool Owed
        {
            get
            {
                // Read once; with no plugin instance yet, false is cached, and the saved value is
                // not consulted again.
                if (!owed.HasValue)
                    owed = SketchPlugin.Instance?.Settings.GetBool(OwedKey, false) ?? false;
                return owed.Value;
            }
            set
            {
                // Unchanged values skip writing and saving the plugin settings on every Sync.
                if (owed == value) return;
                owed = value;

                // Failing to save only loses the reminder
                try { SketchPlugin.Instance.Settings.SetBool(OwedKey, value); SketchPlugin.Instance.SaveSettings(); }
                catch (Exception) { }
            }
        }

        /// <param name="crayonOn">Crayon answers this viewport's mouse.</param>
        public static void Sync(bool crayonOn)
        {
            if (failed) return;
            try
            {
                if (crayonOn)
                {
                    // Off already: there is nothing for Crayon to give back
                    if (!ModelAidSettings.AutoAlignCPlane) return;

                    // Owed is saved before switching, so if Set throws the reminder is still there
                    // for Release or a later session.
                    Owed = true;
                    Set(false);
                }
                else if (Owed)
                {
                    // Crayon is off: give the setting back
                    Set(true);
                    // Cleared only after Set(true) has returned; if it throws, Release can still
                    // give the setting back.
                    Owed = false;
                }
            }
            catch (Exception e)
            {
                failed = true;
                RhinoApp.WriteLine($"Crayon: Rhino's Auto CPlane could not be switched ({e.Message}).");
            }
        }

        /// <summary>Leave it as Crayon found it. Safe to call when it was never touched.</summary>
        public static void Release()
        {
            if (!Owed) return;
            try
            {
                // Release writes the setting directly rather than through the callback, and Owed
                // stays true if that write throws.
                if (!ModelAidSettings.AutoAlignCPlane) ModelAidSettings.AutoAlignCPlane = true;
                Owed = false;
            }
            catch (Exception) { }
        }

        static void Set(bool on)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // Through Rhino's own callback, so its UI follows the change
                using (var args = new NamedParametersEventArgs())
                {
                    args.Set("enable", on);
                    args.Set("docSerial", doc.RuntimeSerialNumber);
                    HostUtils.ExecuteNamedCallback(Switch, args);
                }
            }

            // Whatever the callback did or did not, the switch has to say what it is
            if (ModelAidSettings.AutoAlignCPlane != on) ModelAidSettings.AutoAlignCPlane = on;
            // Checked again after the direct write: a setting that refuses the value throws, and
            // Sync then stops trying.
            if (ModelAidSettings.AutoAlignCPlane != on)
                throw new InvalidOperationException("the setting did not change");
        }
    }
}
