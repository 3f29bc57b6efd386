using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RhinoSketchingTool
{
    // The command line of one Claude Code install: the program to start and any
    // arguments that must come first (a node-based install takes the script it runs).
    internal static class ClaudeCli
    {
        public const string InstallHint =
            "Claude Code was not found. Install it from https://claude.com/claude-code (the Claude desktop app and the Claude Code extension for VS Code also include it), then try again, or choose claude.exe with Locate Claude Code.";

        // Whatever this might run, best first: the path the user chose (else the one
        // CRAYON_CLAUDE_PATH names), then an install on PATH, the usual install
        // folders, then the desktop app's and editor extensions' copies, newest first.
        public static string[] Find(string chosen)
        {
            // The environment variable is read only when no path was chosen; "" counts as unset.
            if (string.IsNullOrEmpty(chosen)) chosen = Environment.GetEnvironmentVariable("CRAYON_CLAUDE_PATH");
            string[] command = string.IsNullOrEmpty(chosen) ? null : Command(chosen);
            // A chosen path that cannot run falls through to the search instead of failing.
            if (command != null) return command;
            foreach (string candidate in Candidates())
            {
                command = Command(candidate);
                if (command != null) return command;
            }
            return null;
        }

        // The command line running the executable at a path, or null when nothing
        // there can run Claude Code: a claude.exe, or an npm install's claude.cmd
        // or claude.bat shim. Another CLI's shim (claude false) runs only its own target.
        public static string[] Command(string path, bool claude = true)
        {
            // Any failure here, such as invalid path characters, means "cannot run": the result is
            // null and nothing is thrown.
            try
            {
                if (!File.Exists(path)) return null;
                string extension = Path.GetExtension(path).ToLowerInvariant();
                // Any other extension returns null.
                if (extension == ".exe") return new[] { path };
                if (extension == ".cmd" || extension == ".bat") return FromNpmShim(path, claude);
            }
            catch (Exception) { }
            return null;
        }

        // A Windows npm install: the program the shim names, else (for Claude Code
        // only) the package's claude.exe, else its cli.js run by node.exe.
        private static string[] FromNpmShim(string shim, bool claude)
        {
            // The root of a drive gives a null directory; "" keeps Path.Combine from throwing.
            string folder = Path.GetDirectoryName(shim) ?? "";
            string bundled = Path.Combine(folder, "node_modules", "@anthropic-ai", "claude-code");
            // Fallbacks in priority order: bin\claude.exe, claude.exe, then cli.js, which needs
            // node.
            var candidates = claude ? new List<string> { Path.Combine(bundled, "bin", "claude.exe"), Path.Combine(bundled, "claude.exe"), Path.Combine(bundled, "cli.js") } : new List<string>();
            string node = Path.Combine(folder, "node.exe");

            try
            {
                // The last quoted, %~dp0-prefixed path other than node.exe is the
                // program the shim runs.
                var named = Regex.Matches(File.ReadAllText(shim), "\"%~?dp0%?\\\\([^\"]+)\"");
                for (int i = named.Count - 1; i >= 0; i--)
                {
                    string path = named[i].Groups[1].Value;
                    // node.exe is only the host of the script.
                    if (Path.GetFileName(path).Equals("node.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // The shim's own target goes ahead of the fallbacks. It is only checked for
                    // existence below, so a stale target falls back to them.
                    candidates.Insert(0, Path.Combine(folder, path));
                    break;
                }
            }
            catch (IOException) { }

            // node may stay null, and then every script candidate is skipped.
            if (!File.Exists(node)) node = OnPath("node.exe", Environment.GetEnvironmentVariable("PATH"));
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;
                string extension = Path.GetExtension(candidate).ToLowerInvariant();
                if (extension == ".exe") return new[] { candidate };
                // A script needs an interpreter: node.exe beside the shim, else one on PATH.
                if (node != null && (extension == ".js" || extension == ".mjs" || extension == ".cjs"))
                    return new[] { node, candidate };
            }
            return null;
        }

        // Likely install places: PATH (this process's and the one saved in the
        // registry), the usual install folders, then the desktop app's and editor
        // extensions' copies.
        private static IEnumerable<string> Candidates()
        {
            foreach (string search in new[] { Environment.GetEnvironmentVariable("PATH"), SavedPath() })
            {
                // Within one PATH, claude.exe is preferred over claude.cmd. Both PATHs may yield
                // the same file, which is harmless because Find stops at the first that runs.
                string found = OnPath("claude.exe", search) ?? OnPath("claude.cmd", search);
                if (found != null) yield return found;
            }

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // These fixed paths are yielded even when absent; Command rejects missing files.
            yield return Path.Combine(home, ".local", "bin", "claude.exe");
            yield return Path.Combine(roaming, "npm", "claude.cmd");
            yield return Path.Combine(local, "Microsoft", "WinGet", "Links", "claude.exe");

            // Newest version first.
            var copies = new List<KeyValuePair<Version, string>>();
            copies.AddRange(DesktopCopies(local, roaming));
            copies.AddRange(EditorCopies(home));
            // Names that are no version get 0.0 and go last. The sort is stable, so ties keep
            // desktop copies before editor copies.
            foreach (var item in copies.OrderByDescending(item => item.Key))
                yield return item.Value;
        }

        private static string OnPath(string name, string search)
        {
            if (string.IsNullOrEmpty(search)) return null;
            foreach (string segment in search.Split(Path.PathSeparator))
            {
                try
                {
                    // PATH entries may be quoted or padded; empty entries are skipped.
                    string folder = segment.Trim().Trim('"');
                    if (folder.Length == 0) continue;
                    string candidate = Path.Combine(folder, name);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        // The PATH the registry now holds, for a process that started before an
        // installer changed it: the user's PATH first, the machine's after.
        private static string SavedPath()
        {
            var saved = new List<string>();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment"))
                {
                    string path = key?.GetValue("Path") as string;
                    if (path != null) saved.Add(path);
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                {
                    string path = key?.GetValue("Path") as string;
                    if (path != null) saved.Add(path);
                }
            }
            catch (Exception) { }
            // Joined with ';' so OnPath sees a single list. No values gives "", for which OnPath
            // returns null.
            return string.Join(Path.PathSeparator.ToString(), saved);
        }

        // The copies the Claude desktop app keeps in its data folders, one versioned
        // folder each, with claude.exe in it or one level below.
        private static IEnumerable<KeyValuePair<Version, string>> DesktopCopies(string local, string roaming)
        {
            var homes = new List<string>();
            try
            {
                string root = Path.Combine(local, "Claude-Data");
                if (Directory.Exists(root))
                    foreach (string folder in Directory.GetDirectories(root))
                        homes.Add(Path.Combine(folder, "claude-code"));
            }
            catch (Exception) { }
            homes.Add(Path.Combine(roaming, "Claude", "claude-code"));

            var found = new List<KeyValuePair<Version, string>>();
            foreach (string home in homes)
            {
                try
                {
                    if (!Directory.Exists(home)) continue;
                    foreach (string folder in Directory.GetDirectories(home))
                    {
                        var places = new List<string> { folder };
                        // A copy may sit in the versioned folder itself or one level below it.
                        places.AddRange(Directory.GetDirectories(folder));
                        foreach (string place in places)
                        {
                            string candidate = Path.Combine(place, "claude.exe");
                            if (File.Exists(candidate))
                                found.Add(new KeyValuePair<Version, string>(VersionIn(Path.GetFileName(folder)), candidate));
                        }
                    }
                }
                catch (Exception) { }
            }
            return found;
        }

        // The native build inside the Claude Code extension of VS Code, its Insiders
        // and the editors built on it, each in their own dot-folder.
        private static IEnumerable<KeyValuePair<Version, string>> EditorCopies(string home)
        {
            var found = new List<KeyValuePair<Version, string>>();
            foreach (string folder in new[] { ".vscode", ".vscode-insiders", ".cursor", ".windsurf" })
            {
                try
                {
                    string root = Path.Combine(home, folder, "extensions");
                    if (!Directory.Exists(root)) continue;
                    foreach (string extension in Directory.GetDirectories(root, "anthropic.claude-code-*"))
                    {
                        string candidate = Path.Combine(extension, "resources", "native-binary", "claude.exe");
                        if (File.Exists(candidate))
                            found.Add(new KeyValuePair<Version, string>(VersionIn(Path.GetFileName(extension)), candidate));
                    }
                }
                catch (Exception) { }
            }
            return found;
        }

        // TryParse, not Version(string): a name that is no version ranks last instead of throwing.
        internal static Version VersionIn(string name)
        {
            // 2–4 numeric parts, as Version requires, either at the start or after "claude-code-"
            // or Codex's "chatgpt-". Example: "anthropic.claude-code-2.1.3-win32-x64" gives 2.1.3.
            Match match = Regex.Match(name, @"(?:^|claude-code-|chatgpt-)(\d+(?:\.\d+){1,3})");
            return match.Success && Version.TryParse(match.Groups[1].Value, out Version version)
                ? version : new Version(0, 0);
        }

        // One command-line argument, quoted by the C runtime's own rule when it has to be,
        // since ProcessStartInfo.Arguments takes the string as a Win32 command line verbatim.
        public static string Quote(string argument)
        {
            // A non-empty argument with no whitespace or quote goes through as is. "" becomes
            // "\"\"".
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '\v', '"' }) < 0)
                return argument;

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                // Backslashes are held back until the next character shows how they must be
                // written.
                if (c == '\\') { backslashes++; continue; }
                // Before a quote, each backslash is doubled and one more escapes the quote: a\"b
                // becomes "a\\\"b".
                if (c == '"') quoted.Append('\\', backslashes * 2 + 1);
                else quoted.Append('\\', backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote stays a quote: C:\my dir\
            // becomes "C:\my dir\\".
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }
    }

    /// <summary>
    /// Candidates go into one flat list, and ClaudeCli.Command decides what runs, so only .exe,
    /// .cmd and .bat files qualify, and a shim runs only its own target.
    /// </summary>
    internal static class CodexCli
    {
        public const string InstallHint =
            "Codex was not found. Install Codex CLI or the Codex extension for VS Code, then use Locate Codex in the chat settings.";

        public static string[] Find(string chosen)
        {
            if (string.IsNullOrEmpty(chosen))
                chosen = Environment.GetEnvironmentVariable("CRAYON_CODEX_PATH");

            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(chosen))
                candidates.Add(chosen);

            // An unset PATH becomes "" so the split below still works.
            var searches = new List<string>
            {
                Environment.GetEnvironmentVariable("PATH") ?? "",
            };
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment"))
                    searches.Add(key?.GetValue("Path") as string ?? "");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                    searches.Add(key?.GetValue("Path") as string ?? "");
            }
            catch (Exception) { }

            foreach (string search in searches)
            {
                foreach (string folder in search.Split(Path.PathSeparator).Where(part => !string.IsNullOrWhiteSpace(part)))
                {
                    try
                    {
                        // Expands %VAR% entries. Invalid characters throw ArgumentException and
                        // skip only that entry.
                        string cleaned = Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"'));
                        candidates.Add(Path.Combine(cleaned, "codex.exe"));
                        candidates.Add(Path.Combine(cleaned, "codex.cmd"));
                    }
                    catch (ArgumentException) { }
                }
            }

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "codex.cmd"));
            candidates.Add(Path.Combine(home, ".local", "bin", "codex.exe"));
            foreach (string editor in new[] { ".vscode", ".vscode-insiders", ".cursor", ".windsurf" })
            {
                try
                {
                    string extensions = Path.Combine(home, editor, "extensions");
                    if (!Directory.Exists(extensions)) continue;
                    // Newest version first: "…-0.10" goes before "…-0.9".
                    foreach (string extension in Directory.GetDirectories(extensions, "openai.chatgpt-*")
                        .OrderByDescending(path => ClaudeCli.VersionIn(Path.GetFileName(path))))
                    {
                        // For each extension, the x86_64 build is tried before the aarch64 build.
                        candidates.Add(Path.Combine(extension, "bin", "windows-x86_64", "codex.exe"));
                        candidates.Add(Path.Combine(extension, "bin", "windows-aarch64", "codex.exe"));
                    }
                }
                catch (Exception) { }
            }

            // List order is the priority; the first candidate that runs wins, and duplicates are
            // harmless.
            foreach (string candidate in candidates)
            {
                string[] command = ClaudeCli.Command(candidate, false);
                if (command != null) return command;
            }
            return null;
        }
    }
}
