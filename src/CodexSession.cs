/*
 * Runs a Codex CLI child process as a JSON-RPC peer over newline-delimited JSON on its standard
 * input and output, and turns its messages into Transcript entries. Start launches the process and
 * two background reader threads that fill a queue; Poll drains that queue on the caller's thread
 * and sends each message to Handle, which tells responses, server requests and notifications
 * apart. A message is sent in stages through pendingInput: initialize, then thread/start or
 * thread/resume, then turn/start, with each response handler calling ContinueSend to take the next
 * step. Close drops the process and swaps the queue, so messages from an old process are no longer
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RhinoSketchingTool
{
    // Talks to Codex over its app-server JSON-RPC protocol.
    internal sealed class CodexSession : IChatSession
    {
        /// <summary>
        /// Called on each Start to get the command, folder, model, mode and prompts for a new
        /// process.
        /// </summary>
        readonly Func<Launch> prepare;
        /// <summary>
        /// Null whenever no process is running; Write, Start and Close all check or clear it.
        /// </summary>
        Process process;
        Launch launch;
        /// <summary>
        /// Replaced by Start and by Close. Poll reads only while its captured reference is still
        /// current, so leftover items from a closed process are dropped.
        /// </summary>
        ConcurrentQueue<object> queue = new ConcurrentQueue<object>();
        /// <summary>
        /// Maps each outgoing request id to its method name, so Handle knows how to read the
        /// matching response.
        /// </summary>
        readonly Dictionary<string, string> requests = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the JSON text of the server's request id; the value is the raw id, which Answer
        /// echoes back unchanged.
        /// </summary>
        readonly Dictionary<string, object> approvals = new Dictionary<string, object>();
        /// <summary>
        /// Holds only the approvals that came from an MCP elicitation, which need an action/content
        /// reply instead of a decision.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> mcpApprovals = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Maps item ids to transcript entries. Close keeps these; only Reset clears them.
        /// </summary>
        readonly Dictionary<string, AssistantText> texts = new Dictionary<string, AssistantText>();
        readonly Dictionary<string, ToolCall> calls = new Dictionary<string, ToolCall>();
        /// <summary>
        /// The last standard-error lines. ReadErrors writes them on its own thread, so every access
        /// takes a lock on this queue.
        /// </summary>
        readonly Queue<string> errors = new Queue<string>();
        /// <summary>
        /// An empty string means no conversation yet, so ContinueSend starts a new thread instead
        /// of resuming one.
        /// </summary>
        string thread = "";
        /// <summary>
        /// Id of the running turn, or empty. Interrupt needs it to send turn/interrupt.
        /// </summary>
        string turn = "";
        /// <summary>
        /// Input waiting for the process to initialize or for the thread to be ready. While it is
        /// set, Status reports "starting".
        /// </summary>
        List<object> pendingInput;
        bool initialized, threadReady, threadStarting, stopping, loginPending;
        int nextRequest;
        /// <summary>
        /// Set by Interrupt. Poll closes the process once more than 6 seconds pass without a
        /// turn/completed.
        /// </summary>
        DateTime? stopTime;
        /// <summary>
        /// Makes sure the model fallback notice is shown at most once per session object.
        /// </summary>
        bool toldFallback;

        public CodexSession(Func<Launch> prepare)
        {
            this.prepare = prepare;
        }

        /// <summary>
        /// Starts the process without posting a failure notice, so an early launch can fail
        /// silently.
        /// </summary>
        public void Warm() { Start(true); }

        public Transcript Transcript { get; private set; } = new Transcript();
        public string ConversationId { get { return thread; } }
        public string Model { get; private set; } = "";
        public string Version { get; private set; } = "";
        public bool MissingCli { get; set; }
        public Account Account { get; private set; } = new Account();
        public List<ModelChoice> Models { get; private set; } = new List<ModelChoice>();
        public string Mode { get; private set; } = "default";
        public bool SigningIn { get; private set; }
        public string Status
        {
            get
            {
                // The checks are ordered. For example, a stopping session with a turn id still
                // reads "stopping", and a pending transcript wins over pending input. Send accepts
                // input only when the result is "idle".
                return stopping ? "stopping" : Transcript.Pending ? "waiting" : pendingInput != null ? "starting" : turn.Length > 0 ? "working" : "idle";
            }
        }
        public event Action<bool> TurnCompleted;

        public bool Send(string text, IReadOnlyList<ChatAttachment> attachments = null, string context = null)
        {
            // A blank message with no attachments is rejected. Input is also refused unless the
            // session is idle.
            text = (text ?? "").Trim();
            if (Status != "idle" || (text.Length == 0 && (attachments == null || attachments.Count == 0))) return false;
            var input = new List<object>();
            try
            {
                // Each attachment is validated first; any exception cancels the whole send. Only
                // image attachments become localImage input items here.
                if (attachments != null) foreach (var attachment in attachments) { attachment.Validate(); if (attachment.IsImage) input.Add(new Dictionary<string, object> { { "type", "localImage" }, { "path", attachment.Path } }); }
            }
            catch (Exception exception) { Transcript.AddNotice("Could not attach file: " + exception.Message, true); return false; }
            // The text item goes to index 0 so it comes before the images. The context string is
            // appended after the attachment-aware prompt.
            input.Insert(0, new Dictionary<string, object> { { "type", "text" }, { "text", ChatAttachment.Prompt(text, attachments) + context }, { "text_elements", new List<object>() } });
            // The user message is added to the transcript only after the process has started.
            if (!Start(false)) return false;
            Transcript.AddUser(ChatAttachment.Display(text, attachments));
            pendingInput = input;
            // Goes only as far as the current state allows; later responses call ContinueSend
            // again.
            ContinueSend();
            return true;
        }

        /// <summary>
        /// Returns true at once if a process already exists. A new process gets a fresh queue and a
        /// cleared error buffer before its reader threads start, so they never write into an older
        /// queue.
        /// </summary>
        bool Start(bool quiet)
        {
            if (process != null) return true;
            try {
                // Any exception from prepare, the folder or Process.Start is caught below.
                // MissingCli is set only when it is a LaunchException.
                launch = prepare();
                Mode = string.IsNullOrEmpty(launch.Mode) ? "default" : launch.Mode;
                MissingCli = false;
                Directory.CreateDirectory(launch.Folder);
                // Any arguments after the executable come first, then the app-server stdio flags,
                // then the MCP arguments built from the launch URL.
                var arguments = launch.Command.Skip(1).Concat(new[] { "app-server", "--listen", "stdio://" }).Concat(McpConfiguration.CodexArguments(launch.McpUrl));
                var info = new ProcessStartInfo(launch.Command[0], string.Join(" ", arguments.Select(ClaudeCli.Quote))) {
                    WorkingDirectory = launch.Folder, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                // Each reader thread captures this process and this queue, not the fields, so a
                // later restart cannot mix their output.
                var started = process = Process.Start(info);
                var target = queue = new ConcurrentQueue<object>();
                lock (errors) { errors.Clear(); }
                new Thread(() => Read(started, target)) { IsBackground = true, Name = "crayon-codex" }.Start();
                new Thread(() => ReadErrors(started, errors)) { IsBackground = true, Name = "crayon-codex-errors" }.Start();
                // Sends the first request. Its response, handled in Handle, marks the session
                // initialized and goes on with any pending send or sign-in.
                Request("initialize", new Dictionary<string, object> {
                    { "clientInfo", new Dictionary<string, object> { { "name", "crayon_rhino" }, { "title", "Crayon for Rhino" }, { "version", typeof(CodexSession).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion } } },
                    { "capabilities", new Dictionary<string, object> { { "experimentalApi", false }, { "requestAttestation", false } } } });
                // A failed write has closed the session already.
                return process != null;
            }
            catch (Exception exception) { MissingCli = exception is LaunchException; if (!quiet) Transcript.AddNotice("Codex could not start: " + exception.Message, true); Close(); return false; }
        }

        void ContinueSend()
        {
            // Does nothing until initialize has succeeded, and does not send a second thread
            // request while one is in flight.
            if (!initialized || pendingInput == null || threadStarting) return;
            if (!threadReady)
            {
                threadStarting = true;
                // Mode "acceptEdits" selects a writable workspace sandbox; every other mode gets
                // read-only.
                var parameters = new Dictionary<string, object> { { "cwd", launch.Folder }, { "approvalPolicy", "on-request" }, { "sandbox", Mode == "acceptEdits" ? "workspace-write" : "read-only" }, { "developerInstructions", launch.SystemPrompt } };
                if (launch.Model.Length > 0) parameters["model"] = launch.Model;
                // A known thread id, from Resume or from an earlier thread, makes this a resume
                // rather than a new thread.
                if (thread.Length > 0) parameters["threadId"] = thread;
                Request(thread.Length > 0 ? "thread/resume" : "thread/start", parameters);
                return;
            }
            // The turn repeats the sandbox choice as a full policy object, with writes limited to
            // the launch folder and network access off.
            var turnParameters = new Dictionary<string, object> { { "threadId", thread }, { "input", pendingInput }, { "approvalPolicy", "on-request" },
                { "sandboxPolicy", Mode == "acceptEdits" ? new Dictionary<string, object> { { "type", "workspaceWrite" }, { "writableRoots", new List<object> { launch.Folder } }, { "networkAccess", false }, { "excludeTmpdirEnvVar", false }, { "excludeSlashTmp", false } } : new Dictionary<string, object> { { "type", "readOnly" }, { "networkAccess", false } } } };
            // Empty means no model is sent, so the server uses its own setting.
            var model = ChosenModel();
            if (model.Length > 0) turnParameters["model"] = model;
            // The effort is worked out from the model list, the chosen model, the thread's model
            // and the launch effort. Empty means none is sent.
            var effort = EffortLevels.ForTurn(Models, model, Model, launch.Effort);
            if (effort.Length > 0) turnParameters["effort"] = effort;
            Request("turn/start", turnParameters);
        }

        // What to ask Codex for now.
        string ChosenModel()
        {
            // An explicit launch model always wins. Otherwise, if Model is "x" and the usable list
            // is [a (default), b], "x" isn't allowed, so "a" is returned and stored in Model. If
            // Model were "b", the result would be "" and the server would keep "b".
            if (launch.Model.Length > 0) return launch.Model;
            var usable = Models.Where(m => m.Value != "default").ToList();
            // With no model list yet, or no thread model, nothing can be checked, so no override
            // is sent.
            if (usable.Count == 0 || Model.Length == 0 || usable.Any(m => m.Value == Model)) return "";
            var fallback = usable.FirstOrDefault(m => m.IsDefault) ?? usable[0];
            if (!toldFallback)
            {
                toldFallback = true;
                Transcript.AddNotice("Your Codex settings ask for " + Model + ", which this account can't use, so " + fallback.Label + " answers instead. Pick a model from the menu to change it.", false);
            }
            Model = fallback.Value;
            return fallback.Value;
        }

        public void Interrupt()
        {
            // With no turn id yet, there is nothing to interrupt on the server, so the whole
            // process is closed instead.
            if (Status == "idle" || stopping) return;
            if (turn.Length == 0) { Close(); Transcript.AddNotice("Stopped.", false); return; }
            // stopping stays set until turn/completed or the 6-second timeout in Poll.
            stopping = true;
            stopTime = DateTime.UtcNow;
            Request("turn/interrupt", new Dictionary<string, object> { { "threadId", thread }, { "turnId", turn } });
        }

        /// <summary>
        /// "default" is stored as empty, so ChosenModel falls back to the thread's model. These
        /// setters do nothing to launch before the first Start.
        /// </summary>
        public void SetModel(string value) { if (launch != null) launch.Model = value == "default" ? "" : value; }
        public void SetMode(string value) { Mode = value; if (launch != null) launch.Mode = value; }
        /// <summary>
        /// Effort can be changed only between turns.
        /// </summary>
        public void SetEffort(string value) { if (Status == "idle" && launch != null) launch.Effort = value == "default" ? "" : value; }

        public void Answer(string requestId, string decision)
        {
            // Answers only an approval that the transcript still shows as pending and that has a
            // stored server id, so repeated clicks send nothing.
            var approval = Transcript.Approval(requestId);
            if (approval == null || approval.Status != "pending" || !approvals.TryGetValue(requestId, out var id)) return;
            Dictionary<string, object> result;
            // Removing the MCP entry both tests whether this was an elicitation and clears it.
            // "always" asks the server to keep the approval for the session.
            if (mcpApprovals.Remove(requestId))
            {
                result = new Dictionary<string, object> { { "action", decision == "deny" ? "decline" : "accept" }, { "content", null } };
                if (decision == "always") result["_meta"] = new Dictionary<string, object> { { "persist", "session" } };
            }
            else result = new Dictionary<string, object> { { "decision", decision == "deny" ? "decline" : decision == "always" ? "acceptForSession" : "accept" } };
            Write(new Dictionary<string, object> { { "id", id }, { "result", result } });
            approval.Status = decision == "deny" ? "denied" : "allowed";
            approvals.Remove(requestId);
        }

        /// <summary>
        /// Also clears thread and Model, so the next send starts a fresh conversation and model
        /// choice.
        /// </summary>
        public void Reset() { Close(); Transcript = new Transcript(); thread = ""; Model = ""; texts.Clear(); calls.Clear(); }
        /// <summary>
        /// Reset clears thread, so the id is set afterwards. The next ContinueSend then sends
        /// thread/resume.
        /// </summary>
        public void Resume(string id) { Reset(); thread = id ?? ""; }

        public void Close()
        {
            var old = process;
            // Nulled first so that any Write during shutdown does nothing.
            process = null;
            initialized = threadReady = threadStarting = stopping = loginPending = SigningIn = false;
            pendingInput = null;
            turn = "";
            stopTime = null;
            // Outstanding requests and approvals are forgotten; responses from the old process
            // can't arrive, because the queue is swapped.
            requests.Clear(); approvals.Clear(); mcpApprovals.Clear(); queue = new ConcurrentQueue<object>();
            Transcript.FinishTurn();
            ChildProcess.Stop(old);
        }

        public void SignIn()
        {
            // If the process is not initialized yet, loginPending makes the initialize response
            // start the login.
            if (SigningIn || !Start(false)) return;
            SigningIn = loginPending = true;
            if (initialized) BeginLogin();
        }

        void BeginLogin()
        {
            loginPending = false;
            Request("account/login/start", new Dictionary<string, object> { { "type", "chatgpt" } });
        }

        public void SignOut()
        {
            // Sign-out is refused until initialize succeeds and while any turn is starting,
            // running or waiting.
            if (!initialized) { Transcript.AddNotice("Wait for Codex to connect before signing out.", false); return; }
            if (Status != "idle") { Transcript.AddNotice("Stop the current reply before signing out.", false); return; }
            Request("account/logout", new Dictionary<string, object>());
        }

        string Request(string method, Dictionary<string, object> parameters)
        {
            // Ids run crayon_1, crayon_2, and so on. nextRequest is never reset, so ids stay
            // unique across restarts.
            var id = "crayon_" + (++nextRequest);
            requests[id] = method;
            Write(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } });
            return id;
        }

        void Write(Dictionary<string, object> message)
        {
            // Each message is one JSON line written as UTF-8 bytes and flushed at once. Any
            // failure closes the session, which is why callers check process afterwards.
            try { if (process == null) return; var bytes = Encoding.UTF8.GetBytes(Json.Write(message) + "\n"); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.BaseStream.Flush(); }
            catch (Exception exception) { Transcript.AddNotice("Codex stopped responding: " + exception.Message, true); Close(); }
        }

        internal static void Read(Process source, ConcurrentQueue<object> target)
        {
            try
            {
                string line;
                // Lines that don't parse to a JSON object are skipped. At end of output the exit
                // code is queued, and Poll treats it as the end of the process.
                while ((line = source.StandardOutput.ReadLine()) != null)
                    if (Json.Parse(line) is Dictionary<string, object> message) target.Enqueue(message);
                source.WaitForExit();
                target.Enqueue(source.ExitCode);
            }
            catch (Exception) { target.Enqueue(-1); }
        }

        /// <summary>Keeps the last 12 lines of the CLI's standard error. Static, as Read is.</summary>
        internal static void ReadErrors(Process source, Queue<string> errors)
        {
            // Any read failure just ends this thread; the exit is reported through the output
            // reader.
            try
            {
                string line;
                while ((line = source.StandardError.ReadLine()) != null)
                    lock (errors) { errors.Enqueue(line); while (errors.Count > 12) errors.Dequeue(); }
            }
            catch (Exception) { }
        }

        public bool Poll(int budget = 400)
        {
            bool changed = false;
            var current = queue;
            // Handles at most budget items per call. It stops early if a handler replaced the
            // queue by calling Close or Start.
            for (int i = 0; i < budget && ReferenceEquals(current, queue) && current.TryDequeue(out var item); i++)
            {
                changed = true;
                if (item is Dictionary<string, object> message) Handle(message);
                else
                {
                    string detail;
                    // Only the last 4 buffered error lines go into the exit notice.
                    lock (errors) detail = string.Join("\n", errors.Skip(Math.Max(0, errors.Count - 4)));
                    Close(); Transcript.AddNotice("Codex exited (code " + item + ")." + (detail.Length > 0 ? "\n" + detail : ""), true);
                }
            }
            // A fallback for a turn/interrupt that never completes. Once 6 seconds have passed,
            // the process is closed.
            if (stopTime != null && (DateTime.UtcNow - stopTime.Value).TotalSeconds > 6) { Close(); Transcript.AddNotice("Stopped.", false); changed = true; }
            return changed;
        }

        void Handle(Dictionary<string, object> message)
        {
            // A method name marks a message from the server; with an id it expects a reply.
            // Without a method it is a response to one of the requests.
            var method = Json.Text(Json.At(message, "method"));
            if (method.Length > 0) { var data = Json.Map(Json.At(message, "params")); if (message.ContainsKey("id")) ServerRequest(Json.At(message, "id"), method, data); else Notification(method, data); return; }
            var id = Json.Text(Json.At(message, "id"));
            // Responses to unknown ids, including ones from before a Close, are ignored.
            if (!requests.TryGetValue(id, out method)) return;
            requests.Remove(id);
            // A failed initialize closes the process. A failed thread or turn request drops the
            // pending input and turn, so Status goes back to "idle".
            if (Json.At(message, "error") is Dictionary<string, object> failure) { Transcript.AddNotice("Codex: " + Json.Text(Json.At(failure, "message")), true); if (method == "initialize") { Close(); return; } if (method == "account/login/start") SigningIn = false; if (method == "turn/start" || method.StartsWith("thread/")) { pendingInput = null; turn = ""; threadStarting = false; } return; }
            var result = Json.Map(Json.At(message, "result"));
            switch (method)
            {
                case "initialize":
                    initialized = true;
                    Version = Json.Text(Json.At(result, "userAgent"));
                    // The initialized notification has no id, so it gets no response. Account and
                    // model requests then go out before any waiting login or send continues.
                    Write(new Dictionary<string, object> { { "method", "initialized" }, { "params", new Dictionary<string, object>() } });
                    Request("account/read", new Dictionary<string, object> { { "refreshToken", false } });
                    Request("model/list", new Dictionary<string, object>());
                    if (loginPending) BeginLogin();
                    ContinueSend();
                    break;
                case "account/read":
                    var accountObject = Json.Map(Json.At(result, "account"));
                    // SignedIn only tells whether an account object was present. API-key accounts
                    // show "API key" instead of a plan type.
                    Account = new Account { SignedIn = Json.At(result, "account") != null, Email = Json.Text(Json.At(accountObject, "email")), Plan = Json.Text(Json.At(accountObject, "type")) == "apiKey" ? "API key" : Json.Text(Json.At(accountObject, "planType")) };
                    break;
                case "model/list":
                    // Hidden models are left out. Each model's effort list keeps distinct,
                    // non-empty values in server order.
                    Models = Json.List(Json.At(result, "data")).Select(Json.Map)
                        .Where(m => !(Json.At(m, "hidden") is true))
                        .Select(m => {
                            var choice = new ModelChoice { Value = Json.Text(Json.At(m, "model")), Label = Json.Text(Json.At(m, "displayName")), Description = Json.Text(Json.At(m, "description")), Resolved = Json.Text(Json.At(m, "model")), IsDefault = Json.At(m, "isDefault") is true, DefaultEffort = Json.Text(Json.At(m, "defaultReasoningEffort")) };
                            choice.Efforts = Json.List(Json.At(m, "supportedReasoningEfforts")).Select(Json.Map).Select(option => Json.Text(Json.At(option, "reasoningEffort"))).Where(effort => effort.Length > 0).Distinct().ToList();
                            return choice;
                        }).ToList();
                    // A synthetic "default" entry always heads the list; SetModel and ChosenModel
                    // treat its value as no explicit model.
                    Models.Insert(0, new ModelChoice { Value = "default", Label = "Default", Description = "Use your Codex settings" });
                    break;
                case "thread/start":
                case "thread/resume":
                    var threadObject = Json.Map(Json.At(result, "thread"));
                    thread = Json.Text(Json.At(threadObject, "id"));
                    Model = Json.Text(Json.At(result, "model"));
                    threadReady = thread.Length > 0;
                    threadStarting = false;
                    // With a thread id, this goes straight on to turn/start. Without one, the
                    // waiting message is dropped.
                    if (threadReady) ContinueSend(); else { pendingInput = null; Transcript.AddNotice("Codex did not return a conversation ID.", true); }
                    break;
                case "turn/start":
                    // The turn/started notification does the same work, so the order these two
                    // arrive in does not matter.
                    pendingInput = null;
                    turn = Json.Text(Json.At(Json.Map(Json.At(result, "turn")), "id"));
                    break;
                case "account/login/start":
                    var authUrl = Json.Text(Json.At(result, "authUrl"));
                    // The URL is opened only when it is absolute http or https; any other value
                    // produces no notice at all.
                    if (Uri.TryCreate(authUrl, UriKind.Absolute, out var loginUri) && (loginUri.Scheme == "https" || loginUri.Scheme == "http"))
                    {
                        try { Process.Start(new ProcessStartInfo(loginUri.AbsoluteUri) { UseShellExecute = true }); }
                        catch (Exception) { Transcript.AddNotice("Open this link to sign in: " + loginUri.AbsoluteUri, false); }
                        Transcript.AddNotice("Finish signing in to ChatGPT in your browser. This chat updates when you are done.", false);
                    }
                    break;
                case "account/logout":
                    Account = new Account { SignedIn = false };
                    // The conversation is forgotten, so the next send starts a new thread under
                    // the new account.
                    threadReady = false;
                    thread = "";
                    Transcript.AddNotice("Signed out of Codex.", false);
                    break;
            }
        }

        void ServerRequest(object id, string method, Dictionary<string, object> data)
        {
            // Only MCP elicitations tagged as tool-call approvals reach the user. Other
            // elicitations fall through and are declined below.
            if (method == "mcpServer/elicitation/request")
            {
                var meta = Json.Map(Json.At(data, "_meta"));
                if (Json.Text(Json.At(meta, "codex_approval_kind")) == "mcp_tool_call")
                {
                    var key = Json.Write(id);
                    approvals[key] = id; mcpApprovals[key] = data;
                    var name = Json.Text(Json.At(meta, "tool_name"));
                    // The label falls back from tool_name to tool_title and then to "Rhino tool".
                    if (name.Length == 0) name = Json.Text(Json.At(meta, "tool_title"));
                    var input = Json.Map(Json.At(meta, "tool_params"));
                    Transcript.AddApproval(key, name.Length > 0 ? name : "Rhino tool", input, Json.Text(Json.At(data, "message")) + "\n" + Transcript.ToolSummary(input, 4000));
                    return;
                }
            }
            if (method == "item/commandExecution/requestApproval" || method == "item/fileChange/requestApproval")
            {
                // Stored without an mcpApprovals entry, so Answer replies with a decision field.
                var key = Json.Write(id);
                approvals[key] = id;
                Transcript.AddApproval(key, method.Contains("commandExecution") ? "Run command" : "Edit files", data, Json.Text(Json.At(data, "reason")) + "\n" + Json.Text(Json.At(data, "command")));
                return;
            }
            // Every other request is answered at once: empty answers, a decline, no extra
            // permissions for the turn, or the JSON-RPC method-not-found code. The user is then
            // told about it.
            if (method == "item/tool/requestUserInput")
                Write(new Dictionary<string, object> { { "id", id }, { "result", new Dictionary<string, object> { { "answers", new Dictionary<string, object>() } } } });
            else if (method == "mcpServer/elicitation/request")
                Write(new Dictionary<string, object> { { "id", id }, { "result", new Dictionary<string, object> { { "action", "decline" }, { "content", null } } } });
            else if (method == "item/permissions/requestApproval")
                Write(new Dictionary<string, object> { { "id", id }, { "result", new Dictionary<string, object> { { "permissions", new Dictionary<string, object>() }, { "scope", "turn" } } } });
            else
                Write(new Dictionary<string, object> { { "id", id }, { "error", new Dictionary<string, object> { { "code", -32601 }, { "message", "This request is not supported by Crayon. Ask the user in chat instead." } } } });
            Transcript.AddNotice("Codex requested an interaction that is not available in this panel. Ask it to continue in chat.", false);
        }

        void Notification(string method, Dictionary<string, object> data)
        {
            var owner = Json.Text(Json.At(data, "threadId"));
            // Notifications that name another thread are dropped. Ones with no thread id, or
            // arriving before a thread exists, are handled.
            if (owner.Length > 0 && thread.Length > 0 && owner != thread) return;
            switch (method)
            {
                case "account/login/completed":
                    SigningIn = false;
                    // A failure notice appears only when success is explicitly false. Account and
                    // models are reloaded either way.
                    if (Json.At(data, "success") is bool succeeded && !succeeded) Transcript.AddNotice("Sign-in did not finish: " + Json.Text(Json.At(data, "error")), true);
                    Request("account/read", new Dictionary<string, object> { { "refreshToken", false } });
                    Request("model/list", new Dictionary<string, object>());
                    break;
                case "account/updated":
                    Request("account/read", new Dictionary<string, object> { { "refreshToken", false } });
                    break;
                case "turn/started":
                    pendingInput = null;
                    turn = Json.Text(Json.At(Json.Map(Json.At(data, "turn")), "id"));
                    break;
                case "turn/completed":
                    var finished = Json.Map(Json.At(data, "turn"));
                    var outcome = Json.Text(Json.At(finished, "status"));
                    if (outcome == "failed") Transcript.AddNotice("Codex: " + Json.Text(Json.At(Json.Map(Json.At(finished, "error")), "message")), true);
                    else if (outcome == "interrupted") Transcript.AddNotice("Stopped.", false);
                    // Clears all turn state, including the stop timer, and drops approvals the
                    // finished turn can no longer use. Listeners get true only when the status is
                    // "completed".
                    pendingInput = null;
                    turn = "";
                    stopping = false;
                    stopTime = null;
                    Transcript.FinishTurn();
                    approvals.Clear();
                    mcpApprovals.Clear();
                    TurnCompleted?.Invoke(outcome == "completed");
                    break;
                case "item/agentMessage/delta":
                    // The first delta for an item creates its streaming entry. Later deltas append
                    // to it.
                    Text(Json.Text(Json.At(data, "itemId"))).Text += Json.Text(Json.At(data, "delta"));
                    break;
                case "item/started":
                case "item/completed":
                    Item(Json.Map(Json.At(data, "item")), method == "item/completed");
                    break;
                case "error":
                    Transcript.AddNotice("Codex: " + Json.Text(Json.At(Json.Map(Json.At(data, "error")), "message")), true);
                    break;
            }
        }

        AssistantText Text(string id)
        {
            // Entries are created on first sight of an item id and reused afterwards. Any
            // assistant text turns the thinking indicator off.
            if (!texts.TryGetValue(id, out var entry)) texts[id] = entry = Transcript.Add(new AssistantText { Text = "", Streaming = true });
            Transcript.Thinking = false;
            return entry;
        }

        void Item(Dictionary<string, object> item, bool completed)
        {
            var type = Json.Text(Json.At(item, "type"));
            var id = Json.Text(Json.At(item, "id"));
            if (type == "agentMessage" || type == "plan")
            {
                // Started and completed items carry the full text, which replaces anything built
                // from deltas.
                var text = Text(id);
                text.Text = Json.Text(Json.At(item, "text"));
                text.Streaming = !completed;
                return;
            }
            if (type == "reasoning") { Transcript.Thinking = !completed; return; }
            if (type == "userMessage" || type == "hookPrompt") return;
            // Anything else is shown as a tool call keyed by item id. Commands, file changes and
            // MCP calls get readable names; other types show their type string.
            if (!calls.TryGetValue(id, out var call)) calls[id] = call = Transcript.Add(new ToolCall { ToolId = id, Name = type == "commandExecution" ? "Run command" : type == "fileChange" ? "Edit files" : type == "mcpToolCall" ? Json.Text(Json.At(item, "tool")) : type });
            var command = Json.Text(Json.At(item, "command"));
            // The input shown prefers a command string, then an arguments object, then the
            // serialized changes.
            if (command.Length > 0) call.Input = new Dictionary<string, object> { { "command", command } };
            else if (Json.At(item, "arguments") is Dictionary<string, object> input) call.Input = input;
            else if (Json.At(item, "changes") != null) call.Input = new Dictionary<string, object> { { "description", Json.Write(Json.At(item, "changes")) } };
            var status = Json.Text(Json.At(item, "status"));
            // failed or declined always shows as an error; otherwise completion decides between
            // done and running.
            call.Status = status == "failed" || status == "declined" ? "error" : completed ? "done" : "running";
            call.Result = Json.Text(Json.At(item, "aggregatedOutput"));
            if (type == "mcpToolCall")
            {
                var result = Json.Map(Json.At(item, "result"));
                var failure = Json.Text(Json.At(Json.Map(Json.At(item, "error")), "message"));
                // MCP calls report the error message if there is one, otherwise their result
                // content; either one can mark the call as an error.
                call.Result = failure.Length > 0 ? failure : Transcript.ResultText(Json.At(result, "content"));
                if (failure.Length > 0 || Json.At(result, "isError") is true) call.Status = "error";
                // A connection failure from the crayon_rhino server sets a transcript flag instead
                // of a separate notice.
                if (call.Status == "error" && Json.Text(Json.At(item, "server")) == "crayon_rhino" && McpConfiguration.IsConnectionFailure(call.Result))
                    Transcript.McpConnectionFailed = true;
            }
        }
    }
}
