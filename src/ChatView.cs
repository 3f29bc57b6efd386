/*
 * Shows an assistant chat panel that mirrors a chat session and forwards the user's actions to it.
 * A 0.1 second UI timer calls Tick, which polls the session and calls Refresh whenever something
 * changed, the assistant is busy, or the transcript object was replaced. Refresh copies session
 * and Agent state into the controls with the syncing flag raised, so the selection handlers ignore
 * its own changes. It then fills the drop-downs and appends or updates transcript rows keyed by
 * entry id. Every label made by Wrap is tracked so that Fit can resize it to the panel width, and
 * every button or menu action ends in a Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoSketchingTool
{
    // The user facing assistant panel. Its state lives on the session; a timer polls the session and
    // the list below grows, with a spinner while the assistant is working.
    internal sealed class ChatView : Panel
    {
        /// <summary>
        /// Fit subtracts Gutter twice plus ScrollBar from the panel width. Indent is the left
        /// padding that offsets user bubbles.
        /// </summary>
        const int Gutter = 4;
        const int ScrollBar = 22;
        const int Indent = 24;

        static readonly Color Muted = Color.FromArgb(135, 141, 153);
        static readonly Color Danger = Color.FromArgb(229, 72, 77);
        /// <summary>
        /// A grey at 22% opacity, used behind both user bubbles and approval cards.
        /// </summary>
        static readonly Color Bubble = new Color(0.5f, 0.5f, 0.5f, 0.22f);

        /// <summary>
        /// Key and label pairs used when the session reports no models and the provider is not
        /// codex. The "default" key is stored as an empty Agent.Model.
        /// </summary>
        static readonly string[][] FallbackModels = {
            new[] { "default", "Default (recommended)" }, new[] { "opus", "Opus" }, new[] { "sonnet", "Sonnet" }, new[] { "haiku", "Haiku" }
        };

        readonly Label status = new Label { VerticalAlignment = VerticalAlignment.Center, Wrap = WrapMode.None, ToolTip = "Claude Code" };
        readonly Button newChat;
        readonly Button more;
        /// <summary>
        /// Holds the transcript rows in order. While the assistant works, the activity label is
        /// kept as the last item.
        /// </summary>
        readonly StackLayout list = new StackLayout { Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Padding(0, 4) };
        readonly Scrollable scroll;
        readonly Label activity = new Label { TextColor = Muted };
        readonly DropDown models;
        readonly DropDown effort;
        readonly TextArea input = new TextArea { Wrap = true, AcceptsReturn = true, AcceptsTab = false, Height = 62, ToolTip = "Return sends. Shift + Return starts a new line." };
        readonly Button send;
        readonly DropDown providers;
        readonly Button attach;
        readonly Button attachments;
        readonly Label mcpMessage = new Label { Wrap = WrapMode.Word };
        readonly Button mcpInstall;
        readonly Button mcpRetry;
        readonly StackLayout mcpNotice;
        /// <summary>
        /// At ten ticks a second, the spinner dots step every three ticks.
        /// </summary>
        readonly UITimer timer = new UITimer { Interval = 0.1 };
        /// <summary>
        /// Maps a transcript entry Id to its row, so each entry is built once and then updated in
        /// place. Clear empties it together with the list.
        /// </summary>
        readonly Dictionary<int, Row> rows = new Dictionary<int, Row>();
        /// <summary>
        /// Every label created by Wrap, whose Tag holds the width Fit subtracts for it.
        /// </summary>
        readonly List<Label> wrapped = new List<Label>();

        /// <summary>
        /// The transcript instance last rendered. A different reference means the whole list is
        /// rebuilt.
        /// </summary>
        Transcript listed;
        /// <summary>
        /// Key of the welcome content now shown, or null when transcript rows are shown. It
        /// prevents rebuilding an unchanged welcome on every tick.
        /// </summary>
        string emptyShown;
        /// <summary>
        /// True while Refresh runs, so drop-down change events raised by its own selections do not
        /// act.
        /// </summary>
        bool syncing;
        /// <summary>
        /// Makes Tick call Agent.Open only once.
        /// </summary>
        bool warmed;
        int tick;

        /// <summary>
        /// One rendered entry. Shown is the Signature last applied, and Update rewrites the control
        /// from a newer version of the entry.
        /// </summary>
        sealed class Row
        {
            public Control Control;
            public string Shown;
            public Action<ChatEntry> Update;
        }

        /// <summary>
        /// Read through Agent on each access, so every use sees whatever session Agent currently
        /// holds.
        /// </summary>
        IChatSession session { get { return Agent.Session; } }

        public ChatView()
        {
            newChat = new Button { Text = "New", ToolTip = "Start a new chat", MinimumSize = new Size(44, 0) };
            more = new Button { Text = "⋯", ToolTip = "Account, permission mode and settings", MinimumSize = new Size(30, 0) };
            models = new DropDown { ToolTip = "Which model answers" };
            effort = new DropDown { ToolTip = "Reasoning effort for the next prompt" };
            send = new Button { Text = "Send", MinimumSize = new Size(56, 0) };
            providers = new DropDown { ToolTip = "Choose your assistant" };
            attach = new Button { Text = "+", ToolTip = "Add files", MinimumSize = new Size(30, 0) };
            attachments = new Button { Text = "No files", ToolTip = "Remove an attached file" };
            mcpInstall = new Button { Text = "Open Package Manager" };
            mcpRetry = new Button { Text = "Retry RhinoMCP" };
            mcpNotice = new StackLayout { Spacing = 4 };

            // Runs before the notice is first filled, so the first Tick can read
            // RhinoMcpConnection.Message and Missing.
            RhinoMcpConnection.CheckInstalled();
            mcpNotice.Items.Add(mcpMessage);
            mcpNotice.Items.Add(mcpInstall);
            mcpNotice.Items.Add(mcpRetry);
            mcpInstall.Click += (s, e) => RhinoMcpConnection.OpenPackageManager();
            mcpRetry.Click += (s, e) => { Agent.RetryConnection(); Refresh(); };

            providers.Items.Add("Choose your assistant", "");
            providers.Items.Add("Claude Code", "claude");
            providers.Items.Add("Codex", "codex");
            // The empty key selects the placeholder item when no provider has been chosen yet.
            providers.SelectedKey = Agent.ProviderChosen ? Agent.Provider : "";
            providers.SelectedIndexChanged += (s, e) =>
            {
                // Picking the placeholder does nothing, so a chosen provider can't be unset from
                // here.
                if (syncing || string.IsNullOrEmpty(providers.SelectedKey)) return;
                Agent.Choose(providers.SelectedKey);
                Refresh();
            };

            // Content height is not stretched, so the list grows with its rows and scrolls inside
            // the table row that has ScaleHeight.
            scroll = new Scrollable { Border = BorderType.None, ExpandContentWidth = true, ExpandContentHeight = false, Content = list };

            var header = new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(new TableCell(status, true), new TableCell(newChat), new TableCell(more)) }
            };
            var bar = new TableLayout
            {
                Spacing = new Size(6, 0),
                Rows = { new TableRow(new TableCell(models, true), new TableCell(effort), new TableCell(send)) }
            };

            Content = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(0, 6),
                Rows =
                {
                    new TableRow(providers),
                    new TableRow(mcpNotice),
                    new TableRow(header),
                    new TableRow(scroll) { ScaleHeight = true },
                    new TableRow(new TableCell(new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows = { new TableRow(attach, new TableCell(attachments, true)) }
                    })),
                    new TableRow(input),
                    new TableRow(bar)
                }
            };

            // The order matters: the session is reset and attachments dropped before Warm, and
            // Refresh then sees the new transcript reference and rebuilds the list.
            newChat.Click += (s, e) => { session.Reset(); Agent.Attachments.Clear(); session.Warm(); Refresh(); };
            attach.Click += (s, e) => { Agent.Attach(this); Refresh(); };
            attachments.Click += (s, e) => {
                var menu = new ContextMenu();
                // Iterates over a copy of the attachments, and each menu item captures its own
                // file. The menu only appears when at least one file is attached.
                foreach (var file in Agent.Attachments.ToArray()) menu.Items.Add(Item("Remove " + file.Name, () => Agent.Attachments.Remove(file)));
                if (menu.Items.Count > 0) menu.Show(attachments);
            };
            more.Click += (s, e) => ShowMenu();
            send.Click += (s, e) => SendOrStop();
            input.KeyDown += (s, e) =>
            {
                // Enter without Shift is always swallowed, so it never inserts a newline. It only
                // sends when idle, so Enter can't stop a running turn the way the Stop button can.
                if (e.Key != Keys.Enter || e.Shift) return;
                e.Handled = true;
                if (session.Status == "idle") SendOrStop();
            };
            models.SelectedIndexChanged += (s, e) =>
            {
                // Model changes are ignored while a turn runs. Agent.Model stores "default" as an
                // empty string, while SetModel receives the raw key.
                if (syncing || models.SelectedKey == null || session.Status != "idle") return;
                Agent.Model = models.SelectedKey == "default" ? "" : models.SelectedKey;
                session.SetModel(models.SelectedKey);
                Agent.ValidateEffort();
                Refresh();
            };
            effort.SelectedIndexChanged += (s, e) => { if (!syncing && effort.SelectedKey != null) Agent.SetEffort(effort.SelectedKey); };
            // Registers a check that reports whether the input box has focus.
            KeyHook.TextEntry.Add(() => input.HasFocus);
            // Resizing the panel re-wraps every tracked label to the new width.
            SizeChanged += (s, e) => Fit();
            timer.Elapsed += (s, e) => Tick();
            timer.Start();
            Refresh();
        }

        // ------------------------------------------------------------------ the live transcript

        void Tick()
        {
            // Any exception from polling or rendering lands in the catch below.
            try
            {
                Agent.CheckDocument();
                mcpMessage.Text = RhinoMcpConnection.Message;
                // The notice row is hidden whenever the connection message is empty.
                mcpNotice.Visible = mcpMessage.Text.Length > 0;
                mcpInstall.Visible = RhinoMcpConnection.Missing;
                mcpRetry.Enabled = session.Status == "idle";
                // Open the assistant once the panel is loaded and shown.
                if (Agent.ProviderChosen && !warmed && Loaded && Visible && Width > 0)
                {
                    // Set before Open, so a throwing Open is not retried. The catch stops the
                    // timer in that case anyway.
                    warmed = true;
                    Agent.Open();
                }
                // The result says whether the session changed, which feeds the refresh decision
                // below.
                bool changed = session.Poll(400);
                // While busy, Refresh runs on every tick even without changes, which keeps the
                // spinner dots moving.
                bool busy = session.Status != "idle" || session.SigningIn;
                tick++;
                if (changed || busy || !ReferenceEquals(listed, session.Transcript)) Refresh();
            }
            catch (Exception failure)
            {
                // Report the error once and stop the timer, rather than repeating it on every tick.
                timer.Stop();
                Rhino.RhinoApp.WriteLine("Crayon agent: " + failure.Message);
            }
        }

        /// <summary>
        /// With a turn running, this interrupts it. When idle, it sends the typed text, and text
        /// may be blank as long as files are attached.
        /// </summary>
        void SendOrStop()
        {
            if (session.Status != "idle") { session.Interrupt(); }
            else
            {
                var text = input.Text ?? "";
                if (text.Trim().Length == 0 && Agent.Attachments.Count == 0) return;
                // The input is cleared only when Send reports success, so a refused prompt stays
                // editable.
                if (Agent.Send(text)) input.Text = "";
            }
            // Both branches refresh and then queue a scroll to the newest row.
            Refresh();
            ScrollToEnd();
        }

        // Account, permission mode and settings.
        void ShowMenu()
        {
            // A non-empty email counts as signed in for this menu, and only then are account
            // details and Sign out offered.
            var menu = new ContextMenu();
            var account = session.Account;
            if (account.Email.Length > 0)
            {
                menu.Items.Add(new ButtonMenuItem { Text = account.Email, Enabled = false });
                if (account.Plan.Length > 0) menu.Items.Add(new ButtonMenuItem { Text = account.Plan, Enabled = false });
                menu.Items.Add(Item("Sign out", () => session.SignOut()));
            }
            else
            {
                // While a sign-in is running, the item reads "Signing in…" but still calls SignIn
                // when clicked.
                menu.Items.Add(Item(session.SigningIn ? "Signing in…" : "Sign in to " + (Agent.Provider == "codex" ? "ChatGPT" : "Claude") + "...", () => session.SignIn()));
            }
            menu.Items.Add(new SeparatorMenuItem());
            var currentMode = CurrentMode();
            foreach (var mode in Agent.Modes)
            {
                var value = mode[0];
                // The mode is written to both Agent and the session. The check mark follows
                // CurrentMode, which prefers the session's value.
                menu.Items.Add(Item((value == currentMode ? "✓ " : "    ") + mode[1], () => { Agent.Mode = value; session.SetMode(value); }));
            }
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(Item("Locate " + Agent.Label + "...", Locate));
            menu.Show(more);
        }

        /// <summary>
        /// Every menu action is followed by a Refresh, so the panel reflects the action's effect at
        /// once.
        /// </summary>
        ButtonMenuItem Item(string text, Action action)
        {
            var item = new ButtonMenuItem { Text = text };
            item.Click += (s, e) => { action(); Refresh(); };
            return item;
        }

        void Locate() { Agent.Locate(this); }

        // ------------------------------------------------------------------ rendering

        // Redraw the controls from the session. The list is rebuilt only when it has to be, which is when the
        // transcript object itself is replaced.
        void Refresh()
        {
            // Runs before syncing is raised, ahead of reading Agent.Effort for the effort
            // drop-down.
            Agent.ValidateEffort();
            syncing = true;
            try
            {
                var state = session.Status;
                providers.SelectedKey = Agent.ProviderChosen ? Agent.Provider : "";
                status.ToolTip = Agent.Label;
                attach.Enabled = Agent.ProviderChosen && state == "idle";
                attachments.Text = Agent.Attachments.Count == 0 ? "No files" : string.Join(", ", Agent.Attachments.Select(file => file.Name).ToArray());
                attachments.Enabled = Agent.Attachments.Count > 0;
                // Everything depends on a provider being chosen. models.Enabled is reassigned on
                // the next line with the idle condition added.
                input.Enabled = newChat.Enabled = more.Enabled = models.Enabled = Agent.ProviderChosen;
                models.Enabled = Agent.ProviderChosen && state == "idle";
                // Offer effort only when there is a real choice to make.
                effort.Enabled = models.Enabled && Agent.Efforts.Length > 1;

                // Busy states take precedence, then a missing CLI, then sign-in. Only an explicit
                // SignedIn of false shows "Signed out"; otherwise the status is "Ready".
                status.Text = state == "starting" ? "Starting…"
                    : state == "working" ? "Working…"
                    : state == "waiting" ? "Needs approval"
                    : state == "stopping" ? "Stopping…"
                    : session.MissingCli ? "Not found"
                    : session.Account.SignedIn == false ? "Signed out" : "Ready";
                // The same button sends when idle and stops otherwise. It is disabled while a stop
                // is in progress.
                send.Text = state == "idle" ? "Send" : "Stop";
                send.Enabled = Agent.ProviderChosen && state != "stopping";

                ShowChoices();
                ShowList(state);
            }
            finally { syncing = false; }
        }

        /// <summary>
        /// Rebuilds the effort and model drop-downs only when their key sequences differ from the
        /// current items, so unchanged lists keep their items and selection on each tick.
        /// </summary>
        void ShowChoices()
        {
            var levels = Agent.Efforts;
            if (!levels.Select(level => level[0]).SequenceEqual(effort.Items.Select(item => item.Key)))
            {
                effort.Items.Clear();
                foreach (var level in levels) effort.Items.Add("Effort: " + level[1], level[0]);
            }
            // An empty Agent.Effort selects the "default" key.
            effort.SelectedKey = Agent.Effort.Length > 0 ? Agent.Effort : "default";

            // Uses the session's models when it reports any. Otherwise codex gets a single Default
            // entry and other providers get FallbackModels.
            var choices = session.Models.Count > 0 ? session.Models.Select(model => new[] { model.Value, model.Label }).ToList()
                : (Agent.Provider == "codex" ? new List<string[]> { new[] { "default", "Default" } } : FallbackModels.ToList());
            if (models.Items.Count != choices.Count || !choices.Select(model => model[0]).SequenceEqual(models.Items.Select(item => item.Key)))
            {
                models.Items.Clear();
                foreach (var model in choices) models.Items.Add(model[1], model[0]);
            }
            var chosen = Agent.Model.Length > 0 ? Agent.Model : "default";
            // Example: with Agent.Model "opus" but only codex's single "default" choice, the
            // drop-down falls back to "default".
            if (models.SelectedKey != chosen) models.SelectedKey = choices.Any(model => model[0] == chosen) ? chosen : "default";
        }

        string CurrentMode()
        {
            // Session mode first, then the mode stored on Agent, then "default".
            return session.Mode.Length > 0 ? session.Mode : (Agent.Mode.Length > 0 ? Agent.Mode : "default");
        }

        /// <summary>
        /// Brings the list in line with the session transcript. A new transcript object starts from
        /// an empty list, an empty transcript shows the welcome, and otherwise rows are added or
        /// updated before the spinner is placed last.
        /// </summary>
        void ShowList(string state)
        {
            var transcript = session.Transcript;
            var changed = false;

            if (!ReferenceEquals(transcript, listed))
            {
                listed = transcript;
                // The welcome goes with the list, so an empty new transcript shows it again.
                emptyShown = null;
                Clear();
            }

            if (transcript.Entries.Count == 0)
            {
                ShowWelcome();
                return;
            }
            // The first entry arriving replaces the welcome with transcript rows.
            if (emptyShown != null) { emptyShown = null; Clear(); }

            // Take the spinner out first so new rows land above it, where it naturally sits at the foot.
            if (activity.Parent != null) list.Items.RemoveAt(list.Items.Count - 1);

            foreach (var entry in transcript.Entries)
            {
                // Comparing signatures lets unchanged entries skip Update. For example, a tool
                // call moving from "running" to "done" changes its signature and redraws only that
                // row.
                var shown = Signature(entry);
                if (!rows.TryGetValue(entry.Id, out var row))
                {
                    // Update runs at once on a new row, so an approval already answered appears
                    // with its answer.
                    rows[entry.Id] = row = Make(entry);
                    // An approval answered before the list was rebuilt shows its answer, not its buttons.
                    row.Update(entry);
                    list.Items.Add(new StackLayoutItem(row.Control, HorizontalAlignment.Stretch));
                    row.Shown = shown;
                    changed = true;
                }
                else if (row.Shown != shown)
                {
                    row.Update(entry);
                    row.Shown = shown;
                    changed = true;
                }
            }
            // Only a streaming assistant text as the final entry suppresses the spinner.
            var latest = transcript.Entries.LastOrDefault() as AssistantText;
            bool streaming = latest != null && latest.Streaming;

            if (state == "starting" || state == "working")
            {
                // A spinner under words that are already typing would be noise.
                if (!streaming)
                {
                    var doing = state == "starting" ? "Starting " + Agent.Label
                        : transcript.Thinking ? "Thinking" : "Working";
                    // Dots cycle through one, two and three. Ticks 0–2 give one dot, 3–5 give two,
                    // 6–8 give three, and tick 9 gives one again.
                    activity.Text = doing + new string('.', 1 + (tick / 3 % 3));
                    list.Items.Add(new StackLayoutItem(activity, HorizontalAlignment.Stretch));
                }
            }

            // Fitting and scrolling happen only when rows were added or changed. Spinner-only
            // refreshes leave the user's scroll position alone.
            if (changed) { Fit(); ScrollToEnd(); }
        }

        void Clear()
        {
            // Rows and tracked labels are dropped with the list, so stale Row objects can never
            // update detached controls.
            list.Items.Clear();
            rows.Clear();
            wrapped.Clear();
        }

        /// <summary>
        /// Shows the empty-transcript content: a prompt to choose a provider, a locate button, a
        /// sign-in button, or a greeting. Each is keyed so it is rebuilt only when its key changes.
        /// </summary>
        void ShowWelcome()
        {
            if (!Agent.ProviderChosen)
            {
                if (emptyShown == "choose") return;
                emptyShown = "choose";
                Clear();
                list.Items.Add(Wrapped("Choose Claude Code or Codex to start a conversation alongside your sketches.", null));
                return;
            }
            var account = session.Account;
            // The ready key includes email and plan, so a change of account redraws the greeting.
            var key = session.MissingCli ? "missing"
                : account.SignedIn == false ? (session.SigningIn ? "signing" : "signedout")
                : "ready:" + account.Email + account.Plan;
            if (emptyShown == key) return;
            emptyShown = key;
            Clear();

            if (session.MissingCli)
            {
                list.Items.Add(Wrapped(Agent.Label + " was not found on this computer.", Muted));
                list.Items.Add(new StackLayoutItem(ActionButton("Locate " + Agent.Label + "...", Locate), HorizontalAlignment.Left));
            }
            else if (account.SignedIn == false)
            {
                list.Items.Add(Wrapped("Sign in to " + (Agent.Provider == "codex" ? "ChatGPT" : "Claude") + "...", Muted));
                // The button is disabled while signing in, and its click also triggers a Refresh
                // through ActionButton.
                var signIn = ActionButton(session.SigningIn ? "Signing in…" : "Sign in to " + (Agent.Provider == "codex" ? "ChatGPT" : "Claude") + "...", () => session.SignIn());
                signIn.Enabled = !session.SigningIn;
                list.Items.Add(new StackLayoutItem(signIn, HorizontalAlignment.Left));
            }
            else
            {
                list.Items.Add(Wrapped("What are we working on?", null));
                if (account.Email.Length > 0) list.Items.Add(Wrapped("Signed in as " + account.Email + (account.Plan.Length > 0 ? " · " + account.Plan : ""), Muted));
            }
            Fit();
        }

        Button ActionButton(string text, Action action)
        {
            var button = new Button { Text = text };
            button.Click += (s, e) => { action(); Refresh(); };
            return button;
        }

        /// <summary>
        /// Builds the text whose change means a row must be redrawn. Approvals change only by
        /// status, tool calls by name, status and summary, and unknown entry types always yield an
        /// empty string.
        /// </summary>
        static string Signature(ChatEntry entry)
        {
            switch (entry)
            {
                case UserMessage u: return u.Text;
                case AssistantText a: return a.Text;
                case ToolCall t: return t.Name + "\n" + t.Status + "\n" + Transcript.ToolSummary(t.Input, 90);
                case Approval p: return p.Status;
                case Notice n: return n.Text;
                default: return "";
            }
        }

        /// <summary>
        /// Builds the control for an entry and an Update that casts later versions back to the same
        /// type. Any entry that is not one of the first four types is treated as a Notice.
        /// </summary>
        Row Make(ChatEntry entry)
        {
            switch (entry)
            {
                case UserMessage user:
                    {
                        // Forty is the Indent of 24 plus the bubble's 8 pixels of padding on each
                        // side.
                        var label = Wrap(user.Text, null, 40);
                        var bubble = new Panel { BackgroundColor = Bubble, Padding = new Padding(8, 5), Content = label };
                        return new Row { Control = new Panel { Padding = new Padding(Indent, 0, 0, 0), Content = bubble }, Update = e => label.Text = ((UserMessage)e).Text };
                    }
                case AssistantText text:
                    {
                        var label = Wrap(text.Text, null);
                        return new Row { Control = label, Update = e => label.Text = ((AssistantText)e).Text };
                    }
                case ToolCall call:
                    {
                        var label = Wrap(ToolLine(call), Muted);
                        return new Row { Control = label, Update = e => label.Text = ToolLine((ToolCall)e) };
                    }
                case Approval approval:
                    return MakeApproval(approval);
                default:
                    var notice = (Notice)entry;
                    {
                        var label = Wrap(notice.Text, notice.Error ? Danger : Muted);
                        return new Row { Control = label, Update = e => label.Text = ((Notice)e).Text };
                    }
            }
        }

        static string ToolLine(ToolCall call)
        {
            // Running, done and error get their own marks, and any other status gets a dash.
            var mark = call.Status == "running" ? "…" : call.Status == "done" ? "✓" : call.Status == "error" ? "✕" : "–";
            var detail = Transcript.ToolSummary(call.Input, 90);
            return mark + " " + Transcript.ToolLabel(call.Name) + (detail.Length > 0 ? "  " + detail : "");
        }

        Row MakeApproval(Approval approval)
        {
            var tool = Transcript.ToolLabel(approval.ToolName);
            // Sixteen matches the card's 8 pixels of horizontal padding on each side.
            var heading = Wrap("Allow " + tool + "?", null, 16);
            heading.Font = Eto.Drawing.SystemFonts.Bold();
            // An empty description falls back to a summary of the tool input at 400, a larger
            // limit than the 90 used in tool lines.
            var detail = Wrap(approval.Description.Length > 0 ? approval.Description : Transcript.ToolSummary(approval.Input, 400), Muted, 16);

            var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
            var answered = new Label { TextColor = Muted, Visible = false };
            var choices = new[] {
                new[] { "Allow", "allow", "Allow this once" },
                new[] { "For chat", "always", "Allow " + tool + " for the rest of this chat" },
                new[] { "Deny", "deny", "Do not allow it" }
            };
            foreach (var choice in choices)
            {
                // Each button captures its own decision. Answering triggers a Refresh, and the row
                // then swaps its buttons for the answer once the entry's status changes.
                var decision = choice[1];
                var button = new Button { Text = choice[0], ToolTip = choice[2] };
                button.Click += (s, e) => { session.Answer(approval.RequestId, decision); Refresh(); };
                buttons.Items.Add(button);
            }

            var card = new Panel { BackgroundColor = Bubble, Padding = new Padding(8, 6), Content = new StackLayout { Spacing = 5, HorizontalContentAlignment = HorizontalAlignment.Stretch, Items = { heading, detail, buttons, answered } } };
            return new Row
            {
                Control = card,
                Update = e =>
                {
                    var state = ((Approval)e).Status;
                    buttons.Visible = state == "pending";
                    answered.Visible = state != "pending";
                    // Any answered status other than allowed or denied reads "No longer needed".
                    answered.Text = state == "allowed" ? "Allowed" : state == "denied" ? "Denied" : "No longer needed";
                }
            };
        }

        StackLayoutItem Wrapped(string text, Color? colour)
        {
            return new StackLayoutItem(Wrap(text, colour), HorizontalAlignment.Stretch);
        }

        Label Wrap(string text, Color? colour, int beside = 0)
        {
            // Tag records how much narrower than the list width Fit should make this label.
            var label = new Label { Text = text, Wrap = WrapMode.Word, Tag = beside };
            if (colour != null) label.TextColor = colour.Value;
            wrapped.Add(label);
            return label;
        }

        void Fit()
        {
            // Example: a panel 400 wide gives 400 − 8 − 22 = 370. A user label then gets 330 and
            // an approval label 354, though never less than 60.
            var width = Math.Max(120, Width - Gutter * 2 - ScrollBar);
            foreach (var label in wrapped) label.Width = Math.Max(60, width - (int)label.Tag);
            activity.Width = width;
        }

        void ScrollToEnd()
        {
            // The scroll position is only honoured once the layout pass that grew the list has run,
            // so the scroll is queued behind that pass.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // A y far beyond any expected list height targets the bottom of the list.
                scroll.ScrollPosition = new Point(0, 1000000);
            });
        }
    }
}
