using System;
using System.Diagnostics;
using System.IO;

namespace Crayon.Tests
{
    // Runs the start (start/Program.cs) on typed lines, as a user would, with its own settings and
    // home folders and the stand-in CLIs, and gives back what it printed.
    internal static class Start
    {
        /// <summary>With then, each printed line is read before the input ends, as a user reads on:
        /// the first line it answers (not null) gives the rest of the input. Each of environment is
        /// NAME=VALUE, set after the rest.</summary>
        internal static string Run(string input, string options = "", Func<string, string> then = null, params string[] environment)
        {
            string folder = Path.Combine(Path.GetTempPath(), "crayon-start-" + Guid.NewGuid().ToString("N"));
            string here = AppDomain.CurrentDomain.BaseDirectory;
            var info = new ProcessStartInfo("mono", "start.exe --settings \"" + Path.Combine(folder, "rhino") + "\" " + options)
            {
                WorkingDirectory = here,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
            info.EnvironmentVariables["CRAYON_CLAUDE_PATH"] = Path.Combine(here, "claude.exe");
            info.EnvironmentVariables["CRAYON_CODEX_PATH"] = Path.Combine(here, "codex.exe");
            info.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = Path.Combine(folder, "claude");
            info.EnvironmentVariables["CODEX_HOME"] = Path.Combine(folder, "codex");
            foreach (string pair in environment) info.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1).Replace("{folder}", folder);
            try
            {
                using (var start = Process.Start(info))
                {
                    var error = start.StandardError.ReadToEndAsync();
                    start.StandardInput.Write(input.Replace("{folder}", folder));
                    string output = "";
                    for (string line; then != null && (line = start.StandardOutput.ReadLine()) != null; output += line + "\n")
                        if (then(line) is string rest) { start.StandardInput.Write(rest.Replace("{folder}", folder)); then = null; }
                    start.StandardInput.Close();
                    output += start.StandardOutput.ReadToEnd();
                    if (!start.WaitForExit(120000)) start.Kill();
                    return output + error.Result;
                }
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
