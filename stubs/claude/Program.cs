// Stand-in for Claude Code's command line program (claude.exe), which cannot be had here.
// It speaks the same stream-json protocol over stdio: control requests (initialize, interrupt,
// set_model, set_permission_mode, apply_flag_settings), user messages answered with the init
// line, a streamed reply and the whole message, a Write tool asked for through can_use_tool,
// a RhinoMCP tool call when the prompt asks about objects, and the result line; "auth login" and "auth logout" keep the account in CLAUDE_CONFIG_DIR.
// No model runs: every reply is computed from the prompt it was sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Program
{
    const string Version = "0.1.0-stand-in";
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    static readonly Dictionary<string, Dictionary<string, object>> answers = new Dictionary<string, Dictionary<string, object>>();
    static readonly HashSet<string> allowed = new HashSet<string>();
    static string session = Guid.NewGuid().ToString(), model = "default", mode = "default", effort = "";
    static Dictionary<string, object> servers = new Dictionary<string, object>();
    static volatile bool interrupted, ended;
    static int next, asks;

    static readonly object[] catalog = {
        Map("value", "default", "resolvedModel", "stand-in-sonnet", "displayName", "Default (recommended)", "description", "The stand-in's sonnet", "supportsEffort", true, "supportedEffortLevels", new[] { "low", "medium", "high" }),
        Map("value", "opus", "resolvedModel", "stand-in-opus", "displayName", "Opus", "description", "The stand-in's larger model", "supportsEffort", true, "supportedEffortLevels", new[] { "low", "medium", "high", "max" }),
        Map("value", "haiku", "resolvedModel", "stand-in-haiku", "displayName", "Haiku", "description", "The stand-in's fast model", "supportsEffort", false),
    };

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "auth") return Auth(args[1]);
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--model": model = value; break;
                case "--permission-mode": mode = value; break;
                case "--effort": effort = value; break;
                // Only inline JSON is read, where Claude Code also accepts the paths of config
                // files.
                case "--mcp-config": servers = Sub(json.DeserializeObject(value), "mcpServers"); break;
                // Only the --resume=id form is read, and it only reuses the session id: no earlier
                // turns are loaded, where Claude Code continues the saved conversation.
                default: if (args[i].StartsWith("--resume=")) session = args[i].Substring(9); break;
            }
        }
        // Turns run one at a time on their own thread, so interrupts and answers are read meanwhile.
        var turns = new BlockingCollection<Dictionary<string, object>>();
        var worker = new Thread(() => { foreach (var message in turns.GetConsumingEnumerable()) Turn(message); });
        worker.Start();
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string line;
        while ((line = input.ReadLine()) != null)
        {
            if (!(json.DeserializeObject(line) is Dictionary<string, object> message)) continue;
            switch (Text(message, "type"))
            {
                case "user": turns.Add(message); break;
                case "control_request": Control(Text(message, "request_id"), Sub(message, "request")); break;
                case "control_response":
                    var response = Sub(message, "response");
                    lock (answers) { answers[Text(response, "request_id")] = response; Monitor.PulseAll(answers); }
                    break;
            }
        }
        lock (answers) { ended = true; Monitor.PulseAll(answers); }
        turns.CompleteAdding();
        worker.Join();
        return 0;
    }

    static void Control(string id, Dictionary<string, object> request)
    {
        object response = Map();
        switch (Text(request, "subtype"))
        {
            // The answer carries no commands, the fixed three-model catalog and the account file's
            // contents, where Claude Code lists its slash commands.
            case "initialize": response = Map("commands", new object[0], "models", catalog, "account", Account(), "output_style", "default"); break;
            case "interrupt": lock (answers) { interrupted = true; Monitor.PulseAll(answers); } break;
            case "set_model": model = Text(request, "model") is var m && m.Length > 0 ? m : "default"; break;
            case "set_permission_mode": mode = Text(request, "mode"); break;
            case "apply_flag_settings": effort = Text(Sub(request, "settings"), "effortLevel"); break;
            default:
                Emit(Map("type", "control_response", "response", Map("subtype", "error", "request_id", id, "error", "Unsupported control request subtype: " + Text(request, "subtype"))));
                return;
        }
        Emit(Map("type", "control_response", "response", Map("subtype", "success", "request_id", id, "response", response)));
    }

    static void Turn(Dictionary<string, object> message)
    {
        interrupted = false;
        var content = Sub(message, "message")["content"];
        var blocks = content as object[] ?? new object[] { Map("type", "text", "text", content as string ?? "") };
        string prompt = string.Join("\n", blocks.Select(block => Text(block, "type") == "text" ? Text(block, "text") : ""));
        int pictures = blocks.Count(block => Text(block, "type") == "image");
        var account = Account();
        // The init line offers only the Write tool, and every MCP server stays pending, where
        // Claude Code lists its full tool set and each server's connection state.
        Emit(Map("type", "system", "subtype", "init", "cwd", Environment.CurrentDirectory, "session_id", session, "model", Resolved(), "permissionMode", mode,
            "claude_code_version", Version, "apiKeySource", "none", "tools", new[] { "Write" }, "mcp_servers", servers.Keys.Select(name => Map("name", name, "status", "pending")).ToArray()));
        if (!account.ContainsKey("email")) { Result(false, "Not logged in · Please run /login"); return; }

        // The user's own words come before the drawing context and the list of attached files.
        string own = Regex.Split(prompt, @"\n\n(?:<crayon_drawing_context>|Files attached by the user)")[0];
        // A tool is used only when the user's own words say write and a file name, so "write
        // notes.txt" writes those words plus a newline to notes.txt in the working directory.
        var file = Regex.Match(own, @"\bwrite\s+([\w.-]+\w)", RegexOptions.IgnoreCase);
        var tool = file.Success ? Map("type", "tool_use", "id", "toolu_" + Id(), "name", "Write",
            "input", Map("file_path", Path.Combine(Environment.CurrentDirectory, file.Groups[1].Value), "content", own + "\n")) : null;
        // Asked about the model's objects, it lists them through the first RhinoMCP server it was given.
        string rhino = "";
        if (servers.Count > 0 && Regex.IsMatch(own, @"\bobjects\b", RegexOptions.IgnoreCase))
        {
            var call = Map("type", "tool_use", "id", "toolu_" + Id(), "name", "mcp__" + servers.Keys.First() + "__list_objects", "input", Map());
            if (!Say("Let me list the model's objects.", call)) return;
            string listed = ListObjects(Text(servers.Values.First(), "url"), out bool failed);
            Emit(Map("type", "user", "parent_tool_use_id", null, "session_id", session, "message", Map("role", "user", "content", new object[] {
                Map("type", "tool_result", "tool_use_id", call["id"], "is_error", failed, "content", listed) })));
            rhino = failed ? " RhinoMCP failed: " + listed : " RhinoMCP lists " + Count(listed == "no objects" ? 0 : listed.Split('\n').Length, "object") + ".";
        }
        if (!Say(Reply(own, prompt, pictures) + rhino + (file.Success ? " I will write " + file.Groups[1].Value + "." : ""), tool)) return;
        if (tool != null)
        {
            var input = Sub(tool, "input");
            string refusal = mode == "plan" ? "Plan mode does not write files." : null;
            // Every mode but plan, acceptEdits and bypassPermissions asks, and an allow rule is
            // remembered only by tool name, for this process alone.
            if (refusal == null && mode != "acceptEdits" && mode != "bypassPermissions" && !allowed.Contains("Write"))
            {
                // Asks (numbered in order, so a host can answer by id), then waits for the answer; an
                // interrupt or the end of input stops waiting.
                string ask = "ask_" + ++asks;
                Emit(Map("type", "control_request", "request_id", ask, "request", Map("subtype", "can_use_tool", "tool_name", "Write", "input", input, "tool_use_id", tool["id"])));
                Dictionary<string, object> answer;
                lock (answers) { while (!answers.TryGetValue(ask, out answer) && !interrupted && !ended) Monitor.Wait(answers); answers.Remove(ask); }
                if (answer == null) { Emit(Map("type", "control_cancel_request", "request_id", ask)); Result(false, "Interrupted"); return; }
                var decision = Sub(answer, "response");
                if (Text(decision, "behavior") != "allow") refusal = Text(decision, "message");
                else
                {
                    input = Sub(decision, "updatedInput");
                    foreach (var rule in (decision.TryGetValue("updatedPermissions", out var rules) ? rules as object[] : null) ?? new object[0])
                        foreach (var named in AsMap(rule).TryGetValue("rules", out var list) ? (object[])list : new object[0]) allowed.Add(Text(named, "toolName"));
                }
            }
            string path = Text(input, "file_path"), written = Text(input, "content");
            if (refusal == null) File.WriteAllText(path, written);
            Emit(Map("type", "user", "parent_tool_use_id", null, "session_id", session, "message", Map("role", "user", "content", new object[] {
                Map("type", "tool_result", "tool_use_id", tool["id"], "is_error", refusal != null, "content", refusal ?? "File created successfully at: " + path) })));
            if (!Say(refusal == null ? "Wrote " + written.Length + " characters to " + Path.GetFileName(path) + "." : "I did not write " + Path.GetFileName(path) + ": " + refusal, null)) return;
        }
        Result(true, "");
    }

    // What the reply says: the prompt's words, the counts in its drawing context and its attachments,
    // and the model and effort answering.
    static string Reply(string own, string prompt, int pictures)
    {
        var words = own.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var parts = new List<string> { "You wrote " + Count(words.Length, "word") + ": \"" + string.Join(" ", words) + "\"." };
        var context = Regex.Match(prompt, "<crayon_drawing_context>\n(.*)\n</crayon_drawing_context>", RegexOptions.Singleline);
        if (context.Success && json.DeserializeObject(context.Groups[1].Value) is Dictionary<string, object> snapshot)
            parts.Add("The drawing context holds " + Count(Items(snapshot, "sketches"), "sketch") + " in " + Count(Items(snapshot, "sketchGroups"), "group")
                + " and " + Count(Items(snapshot, "comments"), "comment") + " in " + Count(Items(snapshot, "commentGroups"), "group") + ".");
        int files = Regex.Matches(Regex.Match(prompt, @"Files attached by the user.*\n((?:- .*\n?)+)").Groups[1].Value, "^- ", RegexOptions.Multiline).Count;
        if (files + pictures > 0) parts.Add(Count(files, "file") + " attached, " + Count(pictures, "picture") + " sent with the message.");
        return string.Join(" ", parts) + " (" + Resolved() + (effort.Length > 0 ? ", effort " + effort : "") + ")";
    }

    // Calls RhinoMCP's list_objects over MCP's JSON-RPC on HTTP: the text it answers, or why it failed.
    static string ListObjects(string url, out bool failed)
    {
        failed = true;
        try
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadString(url, json.Serialize(Map("jsonrpc", "2.0", "id", 1, "method", "initialize", "params", Map("protocolVersion", "2025-03-26", "capabilities", Map(), "clientInfo", Map("name", "claude", "version", Version)))));
                var reply = AsMap(json.DeserializeObject(web.UploadString(url, json.Serialize(Map("jsonrpc", "2.0", "id", 2, "method", "tools/call", "params", Map("name", "list_objects", "arguments", Map()))))));
                if (reply.ContainsKey("error")) return Text(reply["error"], "message");
                failed = false;
                return string.Join("\n", ((Sub(reply, "result").TryGetValue("content", out var content) ? content as object[] : null) ?? new object[0]).Select(block => Text(block, "text")));
            }
        }
        catch (Exception e) { return e.Message; }
    }

    // Streams one assistant message, text word by word and then the tool use, and repeats it
    // whole. False when an interrupt ended the turn instead.
    static bool Say(string text, Dictionary<string, object> tool)
    {
        string id = "msg_" + Id();
        Stream(Map("type", "message_start", "message", Map("id", id, "type", "message", "role", "assistant", "model", Resolved(), "content", new object[0])));
        Stream(Map("type", "content_block_start", "index", 0, "content_block", Map("type", "text", "text", "")));
        foreach (Match word in Regex.Matches(text, @"\S+\s*"))
        {
            if (interrupted) { Result(false, "Interrupted"); return false; }
            Stream(Map("type", "content_block_delta", "index", 0, "delta", Map("type", "text_delta", "text", word.Value)));
            Thread.Sleep(10);
        }
        Stream(Map("type", "content_block_stop", "index", 0));
        var whole = new List<object> { Map("type", "text", "text", text) };
        if (tool != null)
        {
            Stream(Map("type", "content_block_start", "index", 1, "content_block", Map("type", "tool_use", "id", tool["id"], "name", tool["name"], "input", Map())));
            Stream(Map("type", "content_block_delta", "index", 1, "delta", Map("type", "input_json_delta", "partial_json", json.Serialize(tool["input"]))));
            Stream(Map("type", "content_block_stop", "index", 1));
            whole.Add(tool);
        }
        Stream(Map("type", "message_stop"));
        Emit(Map("type", "assistant", "parent_tool_use_id", null, "session_id", session, "message", Map("id", id, "type", "message", "role", "assistant", "model", Resolved(), "content", whole)));
        return true;
    }

    static void Stream(Dictionary<string, object> e) => Emit(Map("type", "stream_event", "event", e, "parent_tool_use_id", null, "session_id", session, "uuid", Guid.NewGuid().ToString()));

    /// <summary>
    /// The result line carries no cost, usage or duration, which Claude Code's result line reports;
    /// num_turns grows by one with each result the process emits.
    /// </summary>
    static void Result(bool success, string error) => Emit(Map("type", "result", "subtype", success ? "success" : "error_during_execution", "is_error", !success,
        "result", error, "errors", success ? new string[0] : new[] { error }, "session_id", session, "num_turns", ++next));

    // The account lives in CLAUDE_CONFIG_DIR (else ~/.claude), as Claude Code keeps its own.
    static string Credentials => Path.Combine(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"), ".credentials.json");

    static Dictionary<string, object> Account() => File.Exists(Credentials)
        ? AsMap(json.DeserializeObject(File.ReadAllText(Credentials))) : Map("tokenSource", "none", "apiKeySource", "none");

    static int Auth(string action)
    {
        if (action == "logout") { File.Delete(Credentials); Console.WriteLine("Successfully logged out."); return 0; }
        if (action != "login") { Console.Error.WriteLine("Unknown auth command: " + action); return 1; }
        Directory.CreateDirectory(Path.GetDirectoryName(Credentials));
        // No sign-in happens: the account is the lower-cased user name at the machine name, where
        // Claude Code signs in through the browser.
        string email = Environment.UserName.ToLowerInvariant() + "@" + Environment.MachineName.ToLowerInvariant();
        File.WriteAllText(Credentials, json.Serialize(Map("email", email, "subscriptionType", "pro", "tokenSource", "claude.ai", "apiKeySource", "none")));
        Console.WriteLine("Login successful for " + email + ".");
        return 0;
    }

    static string Resolved() => catalog.Select(AsMap).Where(m => Text(m, "value") == model).Select(m => Text(m, "resolvedModel")).FirstOrDefault() ?? model;
    static string Id() => Guid.NewGuid().ToString("N").Substring(0, 12);
    static string Count(int n, string word) => n + " " + word + (n == 1 ? "" : word.EndsWith("h") ? "es" : "s");
    static int Items(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var list) && list is object[] items ? items.Length : 0;
    static void Emit(object message) { lock (output) output.WriteLine(json.Serialize(message)); }
    static string Text(object map, string key) => AsMap(map).TryGetValue(key, out var value) ? value as string ?? "" : "";
    static Dictionary<string, object> Sub(object map, string key) => AsMap(AsMap(map).TryGetValue(key, out var value) ? value : null);
    static Dictionary<string, object> AsMap(object value) => value as Dictionary<string, object> ?? new Dictionary<string, object>();

    static Dictionary<string, object> Map(params object[] pairs)
    {
        var map = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
        return map;
    }
}
