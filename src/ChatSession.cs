using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RhinoSketchingTool
{
    // Talks to Claude Code over its stream-json protocol, with control requests for
    // permissions, interrupts and settings.
    internal sealed class ChatSession : IChatSession
    {
        /// <summary>
        /// The permission modes the user may pick, value and label. The value is passed to Claude
        /// Code as is.
        /// </summary>
        public static string[][] Modes => new[] { new[] { "default", "Ask before edits" }, new[] { "acceptEdits", "Edit files automatically" }, new[] { "plan", "Plan only" } };

        readonly Func<Launch> prepare;
        Process process, auth;
        Launch launch;
        ConcurrentQueue<object> queue = new ConcurrentQueue<object>();
        readonly Dictionary<string, string> requests = new Dictionary<string, string>();
        readonly Dictionary<string, Dictionary<string, object>> approvals = new Dictionary<string, Dictionary<string, object>>();
        readonly Queue<string> errors = new Queue<string>();
        string session = "";
        // "" when no turn runs, else "starting" until the CLI's first line for it, then "working".
        string turn = "";
        bool stopping;
        int nextRequest;
        DateTime? stopTime;

        public ChatSession(Func<Launch> prepare)
        {
            this.prepare = prepare;
        }

        /// <summary>
        /// A quiet start adds no notice on failure but still sets MissingCli.
        /// </summary>
        public void Warm() { Start(true); }

        public Transcript Transcript { get; private set; } = new Transcript();
        public string ConversationId { get { return session; } }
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
                // A turn being stopped wins over everything else, then an unanswered approval.
                return stopping ? "stopping" : Transcript.Pending ? "waiting" : turn.Length > 0 ? turn : "idle";
            }
        }
        public event Action<bool> TurnCompleted;

        public bool Send(string text, IReadOnlyList<ChatAttachment> attachments = null, string context = null)
        {
            text = (text ?? "").Trim();
            if (Status != "idle" || (text.Length == 0 && (attachments == null || attachments.Count == 0))) return false;
            var content = new List<object>();
            try
            {
                if (attachments != null) foreach (var attachment in attachments) { attachment.Validate(); if (attachment.IsImage) content.Add(attachment.ClaudeImage()); }
            }
            catch (Exception exception) { Transcript.AddNotice("Could not attach file: " + exception.Message, true); return false; }
            content.Insert(0, new Dictionary<string, object> { { "type", "text" }, { "text", ChatAttachment.Prompt(text, attachments) + context } });
            if (!Start(false)) return false;
            Transcript.AddUser(ChatAttachment.Display(text, attachments));
            // Set before writing: a failed write closes the session, which clears it again.
            turn = "starting";
            Write(new Dictionary<string, object> { { "type", "user" }, { "message", new Dictionary<string, object> { { "role", "user" }, { "content", content } } }, { "parent_tool_use_id", null }, { "session_id", session } });
            return true;
        }

        bool Start(bool quiet)
        {
            if (process != null) return true;
            try {
                launch = prepare();
                Mode = string.IsNullOrEmpty(launch.Mode) ? "default" : launch.Mode;
                MissingCli = false;
                // Print mode reads messages from stdin until it closes. Permission requests come
                // back over stdio as control requests, and partial messages stream the reply as it
                // is written.
                var arguments = new List<string> { "--print", "--output-format", "stream-json", "--input-format", "stream-json", "--verbose", "--include-partial-messages",
                    "--permission-prompt-tool", "stdio", "--permission-mode", Mode, "--append-system-prompt", launch.SystemPrompt };
                if (launch.Model.Length > 0) arguments.AddRange(new[] { "--model", launch.Model });
                if (launch.Effort.Length > 0) arguments.AddRange(new[] { "--effort", launch.Effort });
                if (launch.DisallowedTools.Count > 0) arguments.AddRange(new[] { "--disallowedTools", string.Join(",", launch.DisallowedTools) });
                // A known session, from Resume or an earlier process, is resumed rather than
                // replaced. The value is joined to the flag so it can never read as a flag itself.
                if (session.Length > 0) arguments.Add("--resume=" + session);
                var started = process = Run(arguments.Concat(McpConfiguration.ClaudeArguments(launch.McpUrl)));
                // Each process gets its own queue, and the reader thread holds on to that queue
                // only. Close swaps in a new one, so late output of a closed process is never read.
                var target = queue = new ConcurrentQueue<object>();
                lock (errors) { errors.Clear(); }
                new Thread(() => CodexSession.Read(started, target)) { IsBackground = true, Name = "crayon-claude" }.Start();
                new Thread(() => CodexSession.ReadErrors(started, errors)) { IsBackground = true, Name = "crayon-claude-errors" }.Start();
                // The reply carries the model list and the account.
                Control("initialize");
                return true;
            }
            catch (Exception exception) { MissingCli = exception is LaunchException; if (!quiet) Transcript.AddNotice("Claude Code could not start: " + exception.Message, true); Close(); return false; }
        }

        // Starts the CLI with these arguments in the launch folder, its three streams redirected.
        Process Run(IEnumerable<string> arguments)
        {
            Directory.CreateDirectory(launch.Folder);
            // Command[0] is the executable. The rest of Command goes first (a node-based install
            // takes the script it runs). .NET Framework takes a single argument string, so each
            // argument is quoted on its own.
            return Process.Start(new ProcessStartInfo(launch.Command[0], string.Join(" ", launch.Command.Skip(1).Concat(arguments).Select(ClaudeCli.Quote))) {
                WorkingDirectory = launch.Folder, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 });
        }

        public void Interrupt()
        {
            if (Status == "idle" || stopping) return;
            stopping = true;
            stopTime = DateTime.UtcNow;
            Control("interrupt");
        }

        /// <summary>
        /// "default" maps to "", meaning no override. A running process is told at once; Start
        /// replaces launch with a fresh prepare() result.
        /// </summary>
        public void SetModel(string value)
        {
            if (launch != null) launch.Model = value == "default" ? "" : value;
            if (process != null) Control("set_model", new Dictionary<string, object> { { "model", value == "default" ? null : value } });
        }

        public void SetMode(string value)
        {
            Mode = value;
            if (launch != null) launch.Mode = value;
            if (process != null) Control("set_permission_mode", new Dictionary<string, object> { { "mode", value } });
        }

        /// <summary>
        /// Effort changes are ignored while a turn is running or starting. The "default" level
        /// clears the override.
        /// </summary>
        public void SetEffort(string value)
        {
            if (Status != "idle" || launch == null) return;
            launch.Effort = value == "default" ? "" : value;
            if (process != null) Control("apply_flag_settings", new Dictionary<string, object> { { "settings", new Dictionary<string, object> { { "effortLevel", launch.Effort.Length > 0 ? launch.Effort : null } } } });
        }

        public void Answer(string requestId, string decision)
        {
            var approval = Transcript.Approval(requestId);
            // Answers to unknown approvals, approvals already answered, or approvals cleared at
            // turn end are ignored.
            if (approval == null || approval.Status != "pending" || !approvals.TryGetValue(requestId, out var request)) return;
            var result = decision == "deny"
                ? new Dictionary<string, object> { { "behavior", "deny" }, { "message", "The user declined this tool call." } }
                : new Dictionary<string, object> { { "behavior", "allow" }, { "updatedInput", Json.Map(Json.At(request, "input")) } };
            // "always" adds a rule allowing the tool for the rest of this session only.
            if (decision == "always") result["updatedPermissions"] = new List<object> { new Dictionary<string, object> { { "type", "addRules" },
                { "rules", new List<object> { new Dictionary<string, object> { { "toolName", Json.Text(Json.At(request, "tool_name")) } } } }, { "behavior", "allow" }, { "destination", "session" } } };
            Write(new Dictionary<string, object> { { "type", "control_response" }, { "response", new Dictionary<string, object> { { "subtype", "success" }, { "request_id", requestId }, { "response", result } } } });
            approval.Status = decision == "deny" ? "denied" : "allowed";
            approvals.Remove(requestId);
        }

        public void Reset() { Close(); Transcript = new Transcript(); session = ""; Model = ""; }
        /// <summary>
        /// The ID is set after Reset, so the next start resumes it.
        /// </summary>
        public void Resume(string id) { Reset(); session = id ?? ""; }

        /// <summary>
        /// Close keeps the session ID, so a later Send resumes the same conversation in a new
        /// process. A sign-in or sign-out still running is stopped too.
        /// </summary>
        public void Close()
        {
            var old = process;
            var signing = auth;
            process = auth = null;
            stopping = SigningIn = false;
            turn = "";
            stopTime = null;
            // Replies to requests made before Close find no entry in requests and are dropped.
            requests.Clear(); approvals.Clear(); queue = new ConcurrentQueue<object>();
            Transcript.FinishTurn();
            ChildProcess.Stop(old);
            ChildProcess.Stop(signing);
        }

        /// <summary>
        /// Signing in and out run the CLI's own auth commands beside the session; Poll restarts
        /// the session when they end, so the account is read again.
        /// </summary>
        public void SignIn()
        {
            if (SigningIn || auth != null) return;
            if (Status != "idle") { Transcript.AddNotice("Stop the current reply before signing in.", false); return; }
            if (Authenticate("login")) { SigningIn = true; Transcript.AddNotice("Finish signing in to Claude in your browser. This chat updates when you are done.", false); }
        }

        public void SignOut()
        {
            if (auth != null) return;
            if (Status != "idle") { Transcript.AddNotice("Stop the current reply before signing out.", false); return; }
            Authenticate("logout");
        }

        bool Authenticate(string action)
        {
            try { if (launch == null) launch = prepare(); auth = Run(new[] { "auth", action }); return true; }
            catch (Exception exception) { MissingCli = exception is LaunchException; Transcript.AddNotice("Claude Code could not start: " + exception.Message, true); return false; }
        }

        void Control(string subtype, Dictionary<string, object> request = null)
        {
            // Replies are matched by request_id; requests maps it to the subtype asked for.
            var id = "crayon_" + (++nextRequest);
            request = request ?? new Dictionary<string, object>();
            request["subtype"] = requests[id] = subtype;
            Write(new Dictionary<string, object> { { "type", "control_request" }, { "request_id", id }, { "request", request } });
        }

        void Write(Dictionary<string, object> message)
        {
            // Writes UTF-8 bytes straight to the base stream, one JSON message per line, so the
            // StandardInput writer's own encoding never applies. Any write failure closes the
            // whole session.
            try { if (process == null) return; var bytes = Encoding.UTF8.GetBytes(Json.Write(message) + "\n"); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.BaseStream.Flush(); }
            catch (Exception exception) { Transcript.AddNotice("Claude Code stopped responding: " + exception.Message, true); Close(); }
        }

        public bool Poll(int budget = 400)
        {
            bool changed = false;
            var current = queue;
            // The loop ends as soon as the queue field no longer matches the one it started on, so
            // a Handle or exit that calls Close never feeds old messages into the fresh state.
            for (int i = 0; i < budget && ReferenceEquals(current, queue) && current.TryDequeue(out var item); i++)
            {
                changed = true;
                if (item is Dictionary<string, object> message) Handle(message);
                else
                {
                    string detail;
                    lock (errors) detail = string.Join("\n", errors.Skip(Math.Max(0, errors.Count - 4)));
                    Close(); Transcript.AddNotice("Claude Code exited (code " + item + ")." + (detail.Length > 0 ? "\n" + detail : ""), true);
                }
            }
            if (auth != null && auth.HasExited)
            {
                var done = auth;
                var login = SigningIn;
                auth = null;
                SigningIn = false;
                var detail = done.StandardError.ReadToEnd().Trim();
                var failed = done.ExitCode != 0;
                done.Dispose();
                if (failed) Transcript.AddNotice((login ? "Sign-in" : "Sign-out") + " did not finish." + (detail.Length > 0 ? "\n" + detail : ""), true);
                else
                {
                    // After sign-out the old session is dropped, so the next send starts a new one.
                    if (!login) { session = ""; Transcript.AddNotice("Signed out of Claude.", false); }
                    Close();
                    Start(true);
                }
                changed = true;
            }
            // A backstop for Interrupt. If the turn has not ended 6 seconds after the interrupt
            // was sent, the process is killed.
            if (stopTime != null && (DateTime.UtcNow - stopTime.Value).TotalSeconds > 6) { Close(); Transcript.AddNotice("Stopped.", false); changed = true; }
            return changed;
        }

        void Handle(Dictionary<string, object> message)
        {
            var type = Json.Text(Json.At(message, "type"));
            switch (type)
            {
                case "control_response":
                    Reply(Json.Map(Json.At(message, "response")));
                    return;
                case "control_request":
                    Ask(Json.Text(Json.At(message, "request_id")), Json.Map(Json.At(message, "request")));
                    return;
                case "control_cancel_request":
                    // The CLI no longer waits for this answer.
                    var id = Json.Text(Json.At(message, "request_id"));
                    var approval = Transcript.Approval(id);
                    if (approval != null && approval.Status == "pending") approval.Status = "cancelled";
                    approvals.Remove(id);
                    return;
            }
            if (turn == "starting") turn = "working";
            Transcript.Apply(message);
            if (type == "system" && Json.Text(Json.At(message, "subtype")) == "init")
            {
                session = Json.Text(Json.At(message, "session_id"));
                Model = Json.Text(Json.At(message, "model"));
                Version = Json.Text(Json.At(message, "claude_code_version"));
            }
            else if (type == "result")
            {
                var succeeded = Json.Text(Json.At(message, "subtype")) == "success" && !(Json.At(message, "is_error") is true);
                var detail = Json.Text(Json.At(message, "result"));
                if (detail.Length == 0) detail = string.Join("\n", Json.List(Json.At(message, "errors")).Select(Json.Text));
                // A turn ended by Interrupt reads as stopped, whatever the CLI calls it.
                if (stopping) Transcript.AddNotice("Stopped.", false);
                else if (!succeeded) Transcript.AddNotice("Claude Code: " + (detail.Length > 0 ? detail : Json.Text(Json.At(message, "subtype"))), true);
                var stopped = stopping;
                if (Json.At(message, "session_id") is string ended && ended.Length > 0) session = ended;
                turn = "";
                stopping = false;
                stopTime = null;
                Transcript.FinishTurn();
                // Approvals still pending at turn end are forgotten, so answering them later does
                // nothing.
                approvals.Clear();
                TurnCompleted?.Invoke(succeeded && !stopped);
            }
        }

        void Reply(Dictionary<string, object> response)
        {
            var id = Json.Text(Json.At(response, "request_id"));
            if (!requests.TryGetValue(id, out var subtype)) return;
            requests.Remove(id);
            if (Json.Text(Json.At(response, "subtype")) == "error") { Transcript.AddNotice("Claude Code: " + Json.Text(Json.At(response, "error")), true); return; }
            if (subtype != "initialize") return;
            var result = Json.Map(Json.At(response, "response"));
            var account = Json.Map(Json.At(result, "account"));
            var email = Json.Text(Json.At(account, "email"));
            // An account without an email may still be signed in, with an API key or a token
            // from elsewhere; "none" names no source.
            var sources = new[] { Json.Text(Json.At(account, "tokenSource")), Json.Text(Json.At(account, "apiKeySource")) };
            Account = new Account { SignedIn = email.Length > 0 || sources.Any(source => source.Length > 0 && source != "none"), Email = email, Plan = Json.Text(Json.At(account, "subscriptionType")) };
            // Claude Code lists its own "default" entry; a model without effort support offers
            // no levels.
            Models = Json.List(Json.At(result, "models")).Select(Json.Map).Select(m => new ModelChoice {
                Value = Json.Text(Json.At(m, "value")), Label = Json.Text(Json.At(m, "displayName")), Description = Json.Text(Json.At(m, "description")),
                Resolved = Json.Text(Json.At(m, "resolvedModel")), IsDefault = Json.Text(Json.At(m, "value")) == "default",
                Efforts = Json.At(m, "supportsEffort") is false ? new List<string>() : Json.List(Json.At(m, "supportedEffortLevels")).Select(Json.Text).Where(effort => effort.Length > 0).Distinct().ToList()
            }).ToList();
        }

        void Ask(string id, Dictionary<string, object> request)
        {
            if (Json.Text(Json.At(request, "subtype")) == "can_use_tool")
            {
                approvals[id] = request;
                // No description of its own, so the views summarise the input.
                Transcript.AddApproval(id, Json.Text(Json.At(request, "tool_name")), Json.Map(Json.At(request, "input")), "");
                return;
            }
            // Hooks, SDK servers and the rest are not offered, so the CLI gets an error back.
            Write(new Dictionary<string, object> { { "type", "control_response" }, { "response", new Dictionary<string, object> { { "subtype", "error" }, { "request_id", id }, { "error", "This request is not supported by Crayon." } } } });
        }
    }
}
