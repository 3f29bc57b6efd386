/*
 * Finds the RhinoMCP plug-in by its id, loads it if needed, and reaches its host type by
 * reflection to get a local HTTP endpoint for the active document. PrepareEndpoint reuses the
 * document's existing port only if it accepts a TCP connection within 250 ms. Otherwise it stops
 * that server, asks for a free port, starts a new server and increments Generation. Message holds
 * the user-facing status for each outcome, and Endpoint is left empty on any failure.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace RhinoSketchingTool;

/// <summary>Uses the installed, Rhino-managed MCP plug-in directly; no external process or config file.</summary>
internal static class RhinoMcpConnection
{
    internal static readonly Guid PluginId = new("2668d7ed-f507-4a68-8295-8172147a0e39");
    internal const string InstallHint = "Install RhinoMCP from Rhino's Package Manager: search for Rhino-MCP-Platform (by McNeel), install it, then restart Rhino. Crayon will connect automatically.";
    internal static string Message { get; private set; } = "";
    /// <summary>
    /// True only when the plug-in is absent; a disabled plug-in leaves this false, but
    /// CheckInstalled still returns false.
    /// </summary>
    internal static bool Missing { get; private set; }
    /// <summary>
    /// Incremented each time PrepareEndpoint starts a new server.
    /// </summary>
    internal static int Generation { get; private set; }
    internal static string Endpoint { get; private set; } = "";

    internal static bool CheckInstalled()
    {
        Missing = !PlugIn.PlugInExists(PluginId, out _, out var disabled);
        Message = Missing ? InstallHint : disabled ? "RhinoMCP is disabled. Enable Rhino MCP Platform in Rhino Options > Plug-ins, then click Retry." : "";
        return !Missing && !disabled;
    }

    internal static string PrepareEndpoint()
    {
        // Cleared first so that every early return and every caught exception leaves it empty.
        Endpoint = "";
        try
        {
            if (!CheckInstalled()) return "";
            var active = RhinoDoc.ActiveDoc;
            if (active == null)
            {
                Message = "Open a Rhino document to connect RhinoMCP.";
                return "";
            }
            if (PlugIn.Find(PluginId) == null && !PlugIn.LoadPlugIn(PluginId, true, false)) throw new InvalidOperationException("Rhino could not load Rhino MCP Platform. Check Rhino's command history.");
            var assembly = PlugIn.Find(PluginId)?.GetType().Assembly;
            var hostType = (assembly?.GetType("Rhino.AI.RhinoAIHost") ?? assembly?.GetType("RhMcp.RhinoMcpHost")) ?? throw new InvalidOperationException("Update Rhino-MCP-Platform in Package Manager, then restart Rhino.");
            // Reflection writes out parameters back into this array, so args[1] holds the port
            // after the call.
            object[] args = [active, 0];
            var usable = (bool)Invoke(hostType, "TryGetPortFor", args)!;
            // A port that is registered but refuses connections is treated as stale, so this
            // document's server is stopped before a new one is started.
            if (usable && !Listening((int)args[1]))
            {
                Invoke(hostType, "Stop", [active]);
                usable = false;
            }
            if (!usable)
            {
                object[] next = [0];
                if (!(bool)Invoke(hostType, "TryGetNextPort", next)! || !(bool)Invoke(hostType, "Start", [active, next[0]])!) throw new InvalidOperationException("RhinoMCP could not start its local server. Click Retry to reconnect.");
                Generation++;
                // A new array is used so the stale port from the first query cannot be read if
                // this query fails.
                args = [active, 0];
                if (!(bool)Invoke(hostType, "TryGetPortFor", args)!) throw new InvalidOperationException("RhinoMCP did not return a local connection. Click Retry.");
            }
            var port = (int)args[1];
            if (port < 1 || port > 65535) throw new InvalidOperationException("RhinoMCP returned an invalid port.");
            Endpoint = "http://localhost:" + port + "/agent";
            Message = "";
        }
        catch (Exception ex) { Message = "RhinoMCP connection unavailable. " + (ex.InnerException ?? ex).Message; }
        return Endpoint;
    }

    static object? Invoke(Type host, string method, object?[] args) => (host.GetMethod(method, BindingFlags.Public | BindingFlags.Static) ?? throw new InvalidOperationException("Update Rhino-MCP-Platform in Package Manager, then restart Rhino.")).Invoke(null, args);
    static bool Listening(int port)
    {
        if (port is < 1 or > 65535) return false;
        // Wait returns false on timeout, and a refused connection surfaces as an exception, so
        // both cases yield false.
        try { using var client = new System.Net.Sockets.TcpClient(); return client.ConnectAsync("127.0.0.1", port).Wait(250) && client.Connected; }
        catch (Exception) { return false; }
    }

    internal static void OnStartup(object? sender, EventArgs e)
    {
        // Detaches itself from Idle so the check runs only once per subscription.
        RhinoApp.Idle -= OnStartup;
        if (!CheckInstalled()) RhinoApp.WriteLine("Crayon: " + Message);
    }

    internal static void OpenPackageManager() => RhinoApp.RunScript("_PackageManager", false);
}
