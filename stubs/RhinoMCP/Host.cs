// Stand-in for the RhinoMCP plug-in (Rhino MCP Platform): the plug-in Rhino knows by its id, and the
// host type whose static members Crayon calls by reflection. Its server listens on 127.0.0.1 only and
// answers MCP's JSON-RPC over HTTP with one tool that lists the document's objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rhino;
using Rhino.PlugIns;

[assembly: Guid("2668d7ed-f507-4a68-8295-8172147a0e39")]

namespace RhMcp
{
    public class RhinoMcpPlugIn : PlugIn
    {
    }

    public static class RhinoMcpHost
    {
        static readonly Dictionary<uint, HttpListener> servers = new Dictionary<uint, HttpListener>();

        public static bool TryGetPortFor(RhinoDoc doc, out int port)
        {
            port = servers.TryGetValue(doc.RuntimeSerialNumber, out HttpListener server) ? Port(server) : 0;
            return port > 0;
        }

        public static bool TryGetNextPort(out int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return true;
        }

        public static bool Start(RhinoDoc doc, int port)
        {
            Stop(doc);
            var server = new HttpListener();
            // Both loopback names: the endpoint Crayon hands the CLIs says localhost.
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Prefixes.Add("http://localhost:" + port + "/");
            try { server.Start(); }
            catch (HttpListenerException) { return false; }
            servers[doc.RuntimeSerialNumber] = server;
            Task.Run(() => Serve(server, doc));
            return true;
        }

        public static void Stop(RhinoDoc doc)
        {
            if (!servers.TryGetValue(doc.RuntimeSerialNumber, out HttpListener server)) return;
            servers.Remove(doc.RuntimeSerialNumber);
            server.Close();
        }

        static int Port(HttpListener server) => int.Parse(server.Prefixes.First().Split(':')[2].TrimEnd('/'));

        static async Task Serve(HttpListener server, RhinoDoc doc)
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); }
                catch (Exception) { return; }
                string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                string reply = Answer(request, doc);
                context.Response.StatusCode = reply == null ? 202 : 200;
                context.Response.ContentType = "application/json";
                byte[] body = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // One JSON-RPC request in, its answer out; a notification (no id) gets none.
        static string Answer(string request, RhinoDoc doc)
        {
            string id = Regex.Match(request, "\"id\"\\s*:\\s*(\"[^\"]*\"|\\d+)").Groups[1].Value;
            string method = Regex.Match(request, "\"method\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            if (id.Length == 0) return null;
            string result;
            switch (method)
            {
                case "initialize":
                    result = "{\"protocolVersion\":\"2025-03-26\",\"capabilities\":{\"tools\":{}},\"serverInfo\":{\"name\":\"rhinomcp\",\"version\":\"1.0\"}}";
                    break;
                case "tools/list":
                    result = "{\"tools\":[{\"name\":\"list_objects\",\"description\":\"The objects of the open Rhino document.\",\"inputSchema\":{\"type\":\"object\",\"properties\":{}}}]}";
                    break;
                case "tools/call":
                    string text = string.Join("\\n", doc.Objects.Select(o => o.Id + " " + o.ObjectType));
                    result = "{\"content\":[{\"type\":\"text\",\"text\":\"" + (text.Length > 0 ? text : "no objects") + "\"}]}";
                    break;
                default:
                    return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"error\":{\"code\":-32601,\"message\":\"Unknown method " + method + "\"}}";
            }
            return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"result\":" + result + "}";
        }
    }
}
