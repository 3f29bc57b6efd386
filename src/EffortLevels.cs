using System.Collections.Generic;
using System.Linq;

namespace RhinoSketchingTool
{
    // The model/effort rules the chat forms use.
    internal static class EffortLevels
    {
        // The menu's current model: the chosen value (or the model it resolves to),
        // else the Default entry when it has levels, else the server's current model,
        // else the server's preferred model.
        internal static ModelChoice Model(List<ModelChoice> models, string chosen, string current)
        {
            // An explicit choice that matches no model returns null, with no fallback to the
            // default.
            if (!string.IsNullOrEmpty(chosen) && chosen != "default")
                return models.FirstOrDefault(m => m.Value == chosen || m.Resolved == chosen);
            // The Default entry wins only when it lists effort levels.
            return models.FirstOrDefault(m => m.Value == "default" && m.Efforts.Count > 0)
                ?? models.FirstOrDefault(m => m.Value != "default" && (m.Value == current || m.Resolved == current))
                ?? models.FirstOrDefault(m => m.IsDefault);
        }

        // "xhigh" reads as one word, as in "Extra high".
        internal static string Label(string value)
        {
            // Null, empty or "default" all read "Default".
            if (string.IsNullOrEmpty(value) || value == "default") return "Default";
            if (value == "xhigh") return "Extra high";
            // The first letter is capitalised: "high" becomes "High". The empty case is already
            // handled above.
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        // The effort a turn asks for: the chosen level when the model offers it, else
        // the model's own default. "" means the back-end's own default.
        internal static string ForTurn(List<ModelChoice> models, string chosen, string current, string effort)
        {
            ModelChoice model = Model(models, chosen, current);
            // With no model found, the effort passes through unchecked. An effort the model lacks
            // falls back to the model's DefaultEffort, then to "".
            return !string.IsNullOrEmpty(effort) && (model == null || model.Efforts.Contains(effort))
                ? effort : (model != null ? model.DefaultEffort : null) ?? "";
        }
    }
}
