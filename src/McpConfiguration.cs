/*
 * Builds the command-line arguments that point the Claude Code or Codex back-end at a single HTTP
 * MCP server named crayon_rhino, and recognises error text meaning that connection dropped. Both
 * builders yield nothing for a null or empty URL.
 */
using System.Collections.Generic;

namespace RhinoSketchingTool
{
    // One definition of the MCP configuration the back-ends' own clients receive.
    internal static class McpConfiguration
    {
        internal const string ServerName = "crayon_rhino";

        // Messages meaning the back-end lost its MCP connection.
        internal static bool IsConnectionFailure(string message)
        {
            // Null becomes "", which matches nothing and gives false; lowercasing makes the match
            // case-blind.
            string m = (message ?? "").ToLowerInvariant();
            return m.Contains("transport send error") || m.Contains("connection refused")
                || m.Contains("error sending request for url") || m.Contains("not connected")
                || m.Contains("fetch failed") || m.Contains("connection closed");
        }

        internal static IEnumerable<string> ClaudeArguments(string url)
        {
            if (string.IsNullOrEmpty(url)) yield break;
            yield return "--mcp-config";
            // The whole config is one argument:
            // {"mcpServers":{"crayon_rhino":{"type":"http","url":…}}}.
            yield return Json.Write(new Dictionary<string, object>
            {
                ["mcpServers"] = new Dictionary<string, object> { [ServerName] = new Dictionary<string, object>
                {
                    ["type"] = "http", ["url"] = url
                }}
            });
        }

        internal static IEnumerable<string> CodexArguments(string url)
        {
            if (string.IsNullOrEmpty(url)) yield break;
            yield return "-c";
            // One -c override, e.g.
            // mcp_servers.crayon_rhino={url="…",enabled=true,startup_timeout_sec=30}, with
            // Json.Write supplying the quoted URL.
            yield return "mcp_servers." + ServerName + "={url=" + Json.Write(url) +
                ",enabled=true,startup_timeout_sec=30}";
        }
    }
}
