// Stand-in for the Codex CLI's `codex app-server`: its JSON-RPC over stdio, one message a line,
// as CodexSession speaks it. No model runs: each reply is worked out from what it was sent (the
// prompt's words, the counts in its crayon_drawing_context, its attachments, the thread, the
// model and effort). A backticked command or "run" asks to run a command, and "write notes.txt"
// a file change; each waits for the client's approval and then really runs or writes; "objects"
// calls RhinoMCP's list_objects on the server it was given. Sign-in
// finishes at once, as if the browser step were done. Threads and sign-in are kept in
// CODEX_HOME (else ~/.codex) under stand-in names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Main reads one request per line, answers it through Handle, and only then runs the action Handle
/// left in later, so notifications such as thread/started, account/updated or a turn's start follow
/// their response. turn/start refuses a new turn while one is active and runs it on a background
/// thread, which streams item and turn notifications through Write, whose lock keeps each line
/// whole. When the turn needs approval, Decide writes a numbered request and waits on gate until
/// the main loop files the client's reply in answers under that id, or until turn/interrupt sets
/// Stopped and pulses gate. Finish clears the active turn and sends turn/completed.
/// </summary>
static class Program
{
    sealed class Conversation
    {
        public string Id, Cwd, Model, Effort = "";
        public Dictionary<string, object> Sandbox;
        public readonly HashSet<string> Granted = new HashSet<string>();
    }

    sealed class Turn
    {
        public string Id;
        public Conversation Conversation;
        public volatile bool Stopped;
    }

    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    static readonly object gate = new object();
    static readonly Dictionary<string, object> answers = new Dictionary<string, object>();
    static readonly Dictionary<string, Conversation> loaded = new Dictionary<string, Conversation>();
    static readonly string home = Environment.GetEnvironmentVariable("CODEX_HOME") is string set && set.Length > 0 ? set : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
    static readonly bool windows = Path.DirectorySeparatorChar == '\\';
    static string mcp = "", server = "";
    static bool initialized;
    static int nextRequest;
    static Turn active;
    static Action later;

    static readonly Dictionary<string, object>[] models =
    {
        Model("stand-in-codex", "Stand-in Codex", "The stand-in's larger model", true, "medium", "low", "medium", "high", "xhigh"),
        Model("stand-in-codex-mini", "Stand-in Codex Mini", "The stand-in's quicker model", false, "medium", "low", "medium"),
    };

    static int Main(string[] args)
    {
        if (!args.Contains("app-server")) { Console.Error.WriteLine("This Codex stand-in serves only `codex app-server`."); return 2; }
        // -c mcp_servers.crayon_rhino={url="…",…} names the RhinoMCP endpoint.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-c" && Regex.Match(args[i + 1], "^mcp_servers\\.([^=]+)=.*url=\"([^\"]*)\"") is var named && named.Success)
            {
                server = named.Groups[1].Value;
                mcp = named.Groups[2].Value;
            }
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string line;
        while ((line = input.ReadLine()) != null)
        {
            Dictionary<string, object> message;
            try { message = Map(json.DeserializeObject(line)); } catch (ArgumentException) { continue; }
            var method = Text(At(message, "method"));
            var id = At(message, "id");
            // A message without a method answers one of our requests; one without an id is a
            // notification (initialized), which needs nothing.
            if (method.Length == 0) { lock (gate) { answers[Key(id)] = message; Monitor.PulseAll(gate); } continue; }
            if (id == null) continue;
            later = null;
            try { Write(new Dictionary<string, object> { { "id", id }, { "result", Handle(method, Map(At(message, "params"))) } }); }
            catch (Exception exception) { Write(new Dictionary<string, object> { { "id", id }, { "error", new Dictionary<string, object> { { "code", exception is NotSupportedException ? -32601 : -32600 }, { "message", exception.Message } } } }); continue; }
            later?.Invoke();
        }
        return 0;
    }

    static object Handle(string method, Dictionary<string, object> data)
    {
        if (method == "initialize")
        {
            if (initialized) throw new InvalidOperationException("Already initialized");
            initialized = true;
            var client = Map(At(data, "clientInfo"));
            return new Dictionary<string, object> { { "userAgent", Text(At(client, "name")) + "/" + typeof(Program).Assembly.GetName().Version + " (codex stand-in; " + Environment.OSVersion + ") " + Text(At(client, "version")) } };
        }
        if (!initialized) throw new InvalidOperationException("Not initialized");
        switch (method)
        {
            case "account/read":
                return new Dictionary<string, object> { { "account", Account() }, { "requiresOpenaiAuth", true } };
            case "model/list":
                return new Dictionary<string, object> { { "data", models }, { "nextCursor", null } };
            case "account/login/start":
                if (Text(At(data, "type")) != "chatgpt") throw new InvalidOperationException("The stand-in signs in with ChatGPT only, not " + Text(At(data, "type")));
                var login = Guid.NewGuid().ToString();
                later = () =>
                {
                    Directory.CreateDirectory(home);
                    File.WriteAllText(AuthFile, json.Serialize(new Dictionary<string, object> { { "type", "chatgpt" }, { "email", Environment.UserName + "@localhost" }, { "planType", "plus" } }));
                    Notify("account/login/completed", new Dictionary<string, object> { { "loginId", login }, { "success", true }, { "error", null } });
                    Notify("account/updated", new Dictionary<string, object> { { "authMode", "chatgpt" } });
                };
                return new Dictionary<string, object> { { "type", "chatgpt" }, { "loginId", login }, { "authUrl", "http://localhost/auth/callback?state=" + login } };
            case "account/logout":
                if (File.Exists(AuthFile)) File.Delete(AuthFile);
                later = () => Notify("account/updated", new Dictionary<string, object> { { "authMode", null } });
                return new Dictionary<string, object>();
            case "thread/start":
            case "thread/resume":
                Conversation conversation;
                if (method == "thread/start") conversation = new Conversation { Id = "thr_" + Guid.NewGuid().ToString("N").Substring(0, 12) };
                else if (!File.Exists(ThreadFile(Text(At(data, "threadId"))))) throw new InvalidOperationException("no rollout found for thread id " + Text(At(data, "threadId")));
                else if (!loaded.TryGetValue(Text(At(data, "threadId")), out conversation)) conversation = new Conversation { Id = Text(At(data, "threadId")) };
                conversation.Cwd = Text(At(data, "cwd")).Length > 0 ? Text(At(data, "cwd")) : Environment.CurrentDirectory;
                conversation.Model = Text(At(data, "model")).Length > 0 ? Text(At(data, "model")) : conversation.Model ?? Text(At(models[0], "model"));
                conversation.Sandbox = Text(At(data, "sandbox")) == "workspace-write" ? new Dictionary<string, object> { { "type", "workspaceWrite" }, { "writableRoots", new[] { conversation.Cwd } } } : new Dictionary<string, object> { { "type", "readOnly" } };
                Directory.CreateDirectory(Path.GetDirectoryName(ThreadFile(conversation.Id)));
                File.AppendAllText(ThreadFile(conversation.Id), "");
                loaded[conversation.Id] = conversation;
                var thread = new Dictionary<string, object> { { "id", conversation.Id }, { "preview", File.ReadLines(ThreadFile(conversation.Id)).FirstOrDefault() ?? "" }, { "cwd", conversation.Cwd }, { "createdAt", new DateTimeOffset(File.GetCreationTimeUtc(ThreadFile(conversation.Id))).ToUnixTimeSeconds() } };
                if (method == "thread/start") later = () => Notify("thread/started", new Dictionary<string, object> { { "thread", thread } });
                return new Dictionary<string, object> { { "thread", thread }, { "model", conversation.Model }, { "cwd", conversation.Cwd }, { "sandbox", conversation.Sandbox }, { "reasoningEffort", conversation.Effort.Length > 0 ? conversation.Effort : null } };
            case "turn/start":
                if (!loaded.TryGetValue(Text(At(data, "threadId")), out var owner)) throw new InvalidOperationException("thread not found: " + Text(At(data, "threadId")));
                lock (gate) if (active != null) throw new InvalidOperationException("A turn is already running in " + active.Conversation.Id);
                // The overrides stay the thread's defaults for later turns.
                if (Text(At(data, "model")).Length > 0) owner.Model = Text(At(data, "model"));
                if (Text(At(data, "effort")).Length > 0) owner.Effort = Text(At(data, "effort"));
                if (At(data, "sandboxPolicy") is Dictionary<string, object> policy) owner.Sandbox = policy;
                var turn = active = new Turn { Id = "turn_" + Guid.NewGuid().ToString("N").Substring(0, 8), Conversation = owner };
                var items = List(At(data, "input")).Select(Map).ToList();
                later = () => new Thread(() => { try { Run(turn, items); } catch (Exception exception) { Finish(turn, "failed", exception.Message); } }) { IsBackground = true }.Start();
                return new Dictionary<string, object> { { "turn", TurnObject(turn, "inProgress", null) } };
            case "turn/interrupt":
                lock (gate)
                {
                    if (active == null || active.Id != Text(At(data, "turnId"))) throw new InvalidOperationException("No running turn " + Text(At(data, "turnId")));
                    active.Stopped = true;
                    Monitor.PulseAll(gate);
                }
                return new Dictionary<string, object>();
        }
        throw new NotSupportedException("Method not found: " + method);
    }

    // One turn, on its own thread so the main loop can still take answers and interrupts.
    static void Run(Turn turn, List<Dictionary<string, object>> input)
    {
        var conversation = turn.Conversation;
        var prompt = string.Join("\n", input.Where(item => Text(At(item, "type")) == "text").Select(item => Text(At(item, "text"))));
        var pictures = input.Where(item => Text(At(item, "type")) == "localImage").Select(item => Path.GetFileName(Text(At(item, "path")))).ToList();
        // The prompt is the user's words, then the attached files' list, then the drawing context.
        var tag = prompt.IndexOf("<crayon_drawing_context>");
        var context = tag < 0 ? null : Map(json.DeserializeObject(prompt.Substring(tag).Split('\n')[1]));
        var words = (tag < 0 ? prompt : prompt.Substring(0, tag)).Trim();
        var list = words.IndexOf("\n\nFiles attached by the user");
        var files = list < 0 ? new List<string>() : Regex.Matches(words.Substring(list), @"^- (.+)$", RegexOptions.Multiline).Cast<Match>().Select(m => Path.GetFileName(m.Groups[1].Value.Trim())).ToList();
        if (list >= 0) words = words.Substring(0, list).Trim();
        Notify("turn/started", new Dictionary<string, object> { { "threadId", conversation.Id }, { "turn", TurnObject(turn, "inProgress", null) } });
        if (Account() == null) { Finish(turn, "failed", "You are not signed in. Sign in with ChatGPT to use Codex."); return; }
        File.AppendAllText(ThreadFile(conversation.Id), Regex.Replace(words, @"\s+", " ") + "\n");
        var number = File.ReadLines(ThreadFile(conversation.Id)).Count();
        var reasoning = Item("reasoning", new Dictionary<string, object> { { "summary", new object[0] }, { "content", new object[0] } });
        Notify("item/started", Event(turn, reasoning));
        Thread.Sleep(50);
        Notify("item/completed", Event(turn, reasoning));

        var notes = new List<string>();
        // Asked about the model's objects, it lists them through RhinoMCP when it has the server.
        if (mcp.Length > 0 && Regex.IsMatch(words, @"\bobjects\b", RegexOptions.IgnoreCase)) notes.Add(ListObjects(turn));
        var command = Regex.Match(words, "`([^`]+)`");
        if (command.Success || Regex.IsMatch(words, @"\b(run|command)\b", RegexOptions.IgnoreCase)) notes.Add(RunCommand(turn, command.Success ? command.Groups[1].Value : windows ? "dir" : "ls"));
        var change = Regex.Match(words, @"\b(write|create|edit|save|update)\b.*?([\w-]+\.[A-Za-z0-9]{1,8})\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (change.Success && !turn.Stopped) notes.Add(ChangeFile(turn, change.Groups[2].Value, words + "\n" + Drawing(context) + "\n"));

        if (turn.Stopped) { Finish(turn, "interrupted", null); return; }
        var effort = conversation.Effort.Length > 0 ? conversation.Effort : Text(At(models.FirstOrDefault(m => Text(At(m, "model")) == conversation.Model), "defaultReasoningEffort"));
        var reply = "You asked: “" + (words.Length > 0 ? words : "(no words)") + "”. " + Drawing(context) + ". "
            + (files.Count > 0 ? Count(files.Count, "file", "files") + " attached (" + string.Join(", ", files) + "), " + Count(pictures.Count, "picture", "pictures") + " among them. " : "")
            + string.Concat(notes.Where(note => note != null).Select(note => note + " "))
            + "Turn " + number + " of " + conversation.Id + ", answered by " + conversation.Model + " at " + (effort.Length > 0 ? effort : "default") + " effort"
            + (mcp.Length > 0 ? ", with RhinoMCP at " + mcp : ", without RhinoMCP") + ".";
        var message = Item("agentMessage", new Dictionary<string, object> { { "text", "" } });
        Notify("item/started", Event(turn, message));
        var sent = new StringBuilder();
        foreach (Match piece in Regex.Matches(reply, @"\S+\s*"))
        {
            if (turn.Stopped) break;
            sent.Append(piece.Value);
            Notify("item/agentMessage/delta", new Dictionary<string, object> { { "threadId", conversation.Id }, { "turnId", turn.Id }, { "itemId", message["id"] }, { "delta", piece.Value } });
            Thread.Sleep(10);
        }
        message["text"] = sent.ToString();
        Notify("item/completed", Event(turn, message));
        Finish(turn, turn.Stopped ? "interrupted" : "completed", null);
    }

    // Asks to run the command, then runs it in the thread's folder. Null when the turn stopped.
    static string RunCommand(Turn turn, string command)
    {
        var conversation = turn.Conversation;
        var item = Item("commandExecution", new Dictionary<string, object> { { "command", command }, { "cwd", conversation.Cwd }, { "status", "inProgress" }, { "commandActions", new object[0] }, { "aggregatedOutput", null }, { "exitCode", null } });
        Notify("item/started", Event(turn, item));
        var decision = conversation.Granted.Contains(command) ? "accept" : Decide(turn, "item/commandExecution/requestApproval", new Dictionary<string, object> { { "itemId", item["id"] }, { "reason", "The prompt asks to run this in " + conversation.Cwd + "." }, { "command", command }, { "cwd", conversation.Cwd } });
        if (decision == null) return null;
        if (decision == "acceptForSession") conversation.Granted.Add(command);
        string note;
        if (!decision.StartsWith("accept")) { item["status"] = "declined"; note = "You declined `" + command + "`, so it did not run."; }
        else
        {
            try
            {
                var info = windows ? new ProcessStartInfo("cmd.exe", "/c " + command) : new ProcessStartInfo("/bin/sh", "-c '" + command.Replace("'", "'\\''") + "'");
                info.UseShellExecute = false; info.RedirectStandardOutput = info.RedirectStandardError = true; info.WorkingDirectory = conversation.Cwd;
                using (var process = Process.Start(info))
                {
                    var printed = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    while (!process.WaitForExit(100)) if (turn.Stopped) { process.Kill(); return null; }
                    item["aggregatedOutput"] = printed.Result + errors.Result;
                    item["exitCode"] = process.ExitCode;
                }
            }
            catch (Exception exception) { item["aggregatedOutput"] = exception.Message; item["exitCode"] = -1; }
            item["status"] = (int)item["exitCode"] == 0 ? "completed" : "failed";
            var lines = ((string)item["aggregatedOutput"]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            note = "`" + command + "` " + ((int)item["exitCode"] == 0 ? "printed " + Count(lines, "line", "lines") + "." : "failed with exit code " + item["exitCode"] + ".");
        }
        Notify("item/completed", Event(turn, item));
        return note;
    }

    // Calls RhinoMCP's list_objects over MCP's JSON-RPC on HTTP, as an MCP tool call item.
    static string ListObjects(Turn turn)
    {
        var item = Item("mcpToolCall", new Dictionary<string, object> { { "server", server }, { "tool", "list_objects" }, { "arguments", new Dictionary<string, object>() }, { "status", "inProgress" }, { "result", null }, { "error", null } });
        Notify("item/started", Event(turn, item));
        string note;
        try
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadString(mcp, json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", 1 }, { "method", "initialize" }, { "params", new Dictionary<string, object> { { "protocolVersion", "2025-03-26" }, { "capabilities", new Dictionary<string, object>() }, { "clientInfo", new Dictionary<string, object> { { "name", "codex" }, { "version", "0" } } } } } }));
                var reply = Map(json.DeserializeObject(web.UploadString(mcp, json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", 2 }, { "method", "tools/call" }, { "params", new Dictionary<string, object> { { "name", "list_objects" }, { "arguments", new Dictionary<string, object>() } } } }))));
                if (At(reply, "error") != null) throw new InvalidOperationException(Text(At(Map(At(reply, "error")), "message")));
                item["result"] = At(reply, "result");
                item["status"] = "completed";
                var listed = string.Join("\n", List(At(Map(item["result"]), "content")).Select(block => Text(At(Map(block), "text"))));
                note = "RhinoMCP lists " + Count(listed == "no objects" ? 0 : listed.Split('\n').Length, "object", "objects") + ".";
            }
        }
        catch (Exception exception)
        {
            item["error"] = new Dictionary<string, object> { { "message", exception.Message } };
            item["status"] = "failed";
            note = "RhinoMCP failed: " + exception.Message;
        }
        Notify("item/completed", Event(turn, item));
        return note;
    }

    // Writes the file, asking first unless the sandbox lets the thread write there.
    static string ChangeFile(Turn turn, string name, string text)
    {
        var conversation = turn.Conversation;
        var path = Path.GetFullPath(Path.Combine(conversation.Cwd, name));
        var folder = Path.GetDirectoryName(path);
        var old = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        var diff = string.Join("\n", old.Select(l => "-" + l).Concat(text.TrimEnd('\n').Split('\n').Select(l => "+" + l)));
        var item = Item("fileChange", new Dictionary<string, object> { { "changes", new object[] { new Dictionary<string, object> { { "path", path }, { "kind", new Dictionary<string, object> { { "type", old.Length > 0 ? "update" : "add" } } }, { "diff", diff } } } }, { "status", "inProgress" } });
        Notify("item/started", Event(turn, item));
        var writable = Text(At(conversation.Sandbox, "type")) == "workspaceWrite" && List(At(conversation.Sandbox, "writableRoots")).Select(Text).Concat(new[] { conversation.Cwd })
            .Any(root => (folder + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
        var decision = writable || conversation.Granted.Contains(folder) ? "accept" : Decide(turn, "item/fileChange/requestApproval", new Dictionary<string, object> { { "itemId", item["id"] }, { "reason", "Write " + name + " in " + folder + "? The sandbox is " + Text(At(conversation.Sandbox, "type")) + "." }, { "grantRoot", null } });
        if (decision == null) return null;
        if (decision == "acceptForSession") conversation.Granted.Add(folder);
        string note;
        if (!decision.StartsWith("accept")) { item["status"] = "declined"; note = "You declined the change to " + name + ", so it was not written."; }
        else
        {
            try { File.WriteAllText(path, text); item["status"] = "completed"; note = "Wrote " + name + " (" + Count(text.TrimEnd('\n').Split('\n').Length, "line", "lines") + ")."; }
            catch (Exception exception) { item["status"] = "failed"; note = "Could not write " + name + ": " + exception.Message; }
        }
        Notify("item/completed", Event(turn, item));
        return note;
    }

    // Sends the client a request and waits for its decision; null when the turn is stopped first.
    static string Decide(Turn turn, string method, Dictionary<string, object> parameters)
    {
        parameters["threadId"] = turn.Conversation.Id;
        parameters["turnId"] = turn.Id;
        int id;
        lock (gate) id = nextRequest++;
        Write(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } });
        lock (gate)
        {
            object answer;
            while (!answers.TryGetValue(Key(id), out answer) && !turn.Stopped) Monitor.Wait(gate);
            answers.Remove(Key(id));
            return answer == null ? null : Text(At(Map(At(Map(answer), "result")), "decision"));
        }
    }

    static void Finish(Turn turn, string status, string error)
    {
        lock (gate) active = null;
        Notify("turn/completed", new Dictionary<string, object> { { "threadId", turn.Conversation.Id }, { "turn", TurnObject(turn, status, error == null ? null : new Dictionary<string, object> { { "message", error } }) } });
    }

    // "2 sketches in 1 group and 1 comment (“taller”)", from the context's lists.
    static string Drawing(Dictionary<string, object> context)
    {
        if (context == null) return "No drawing context came with it";
        var comments = List(At(context, "comments")).Select(c => "“" + Text(At(Map(c), "text")) + "”").ToList();
        return "The drawing context holds " + Count(List(At(context, "sketches")).Length, "sketch", "sketches") + " in " + Count(List(At(context, "sketchGroups")).Length, "group", "groups")
            + " and " + Count(comments.Count, "comment", "comments") + " in " + Count(List(At(context, "commentGroups")).Length, "group", "groups") + (comments.Count > 0 ? " (" + string.Join(", ", comments) + ")" : "");
    }

    static Dictionary<string, object> Account()
    {
        return File.Exists(AuthFile) ? Map(json.DeserializeObject(File.ReadAllText(AuthFile))) : null;
    }

    static string AuthFile { get { return Path.Combine(home, "stand-in-auth.json"); } }
    static string ThreadFile(string id) { return Path.Combine(home, "stand-in-threads", Regex.Replace(id, @"[^\w-]", "_") + ".txt"); }

    static Dictionary<string, object> Model(string model, string label, string description, bool isDefault, string effort, params string[] efforts)
    {
        return new Dictionary<string, object> { { "id", model }, { "model", model }, { "displayName", label }, { "description", description }, { "isDefault", isDefault }, { "hidden", false }, { "defaultReasoningEffort", effort },
            { "supportedReasoningEfforts", efforts.Select(e => (object)new Dictionary<string, object> { { "reasoningEffort", e }, { "description", e + " effort" } }).ToArray() } };
    }

    static Dictionary<string, object> Item(string type, Dictionary<string, object> fields)
    {
        fields["type"] = type;
        // Unique across processes, as a resumed thread's items are.
        fields["id"] = "item_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        return fields;
    }

    static Dictionary<string, object> Event(Turn turn, Dictionary<string, object> item)
    {
        return new Dictionary<string, object> { { "threadId", turn.Conversation.Id }, { "turnId", turn.Id }, { "item", item } };
    }

    static Dictionary<string, object> TurnObject(Turn turn, string status, object error)
    {
        return new Dictionary<string, object> { { "id", turn.Id }, { "status", status }, { "items", new object[0] }, { "error", error } };
    }

    static void Notify(string method, Dictionary<string, object> parameters)
    {
        Write(new Dictionary<string, object> { { "method", method }, { "params", parameters } });
    }

    static void Write(Dictionary<string, object> message)
    {
        lock (output) output.WriteLine(json.Serialize(message));
    }

    static string Count(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }
    static string Key(object id) { return Convert.ToString(id, CultureInfo.InvariantCulture); }
    static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    static object[] List(object value) { return value as object[] ?? new object[0]; }
    static string Text(object value) { return value as string ?? ""; }
    static object At(Dictionary<string, object> map, string key) { return map != null && map.TryGetValue(key, out var value) ? value : null; }
}
