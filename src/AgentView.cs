using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Eto.Drawing;
using Eto.Forms;
using RhinoSketchingTool.UI;

namespace RhinoSketchingTool
{
  // Hosts the agent in the web view. The HTML asks by polling crayon.take(), which hands
  // back and clears everything the user did since the last call, and we push the state
  // back when something changes. Rendering and layout live in the page.
  internal sealed class AgentView : Panel
  {
    private readonly WebView web;
    private readonly UITimer timer = new UITimer { Interval = 0.1 };
    private IChatSession session => Agent.Session;
    private bool ready;
    private bool dirty = true;
    private bool? lastDark;
    private int contextTick;
    private int[] contextCounts = new int[2];
    private string lastMcpMessage;
    private Transcript told;

    public AgentView()
    {
      // Escape hatch for a missing or broken connection. Pass through Install, whose failure
      // states are the truth; the button is only a convenience.
      RhinoMcpConnection.CheckInstalled();
      try
      {
        web = new WebView { BrowserContextMenuEnabled = false };
        // A reloaded page has lost its state: told = null makes the next Tell send everything with
        // a reset.
        web.DocumentLoaded += (s, e) => { ready = true; told = null; dirty = true; };
        // Buttons are for actions, not navigation: a clicked link must open the browser
        // instead of replacing the agent with the web page - and looking like a new window.
        web.DocumentLoading += (s, e) =>
        {
          // Anything that is not http or https, including the LoadHtml content itself, is left to
          // load in place.
          if (e.Uri == null || (e.Uri.Scheme != "http" && e.Uri.Scheme != "https")) return;
          e.Cancel = true;
          OpenLink(e.Uri.ToString());
        };
        web.OpenNewWindow += (s, e) =>
        {
          e.Cancel = true;
          if (e.Uri != null) OpenLink(e.Uri.ToString());
        };
        Content = web;
        web.LoadHtml(Page(), null);
        // Keys typed into the prompt go into the page, not into Rhino's viewports.
        KeyHook.TextEntry.Add(() => this.Loaded && this.Visible && web.HasFocus);
        WatchPaste();
      }
      catch (Exception ex)
      {
        // No web view on this machine (it needs WebView2 on Windows). The plain chat still
        // talks to the agent, so the tab works without it.
        Rhino.RhinoApp.WriteLine("Crayon agent: no web view (" + ex.Message + "), showing the plain chat.");
        web = null;
        Content = new ChatView();
        // This return skips starting the timer, so Tick never runs with a null web.
        return;
      }
      timer.Elapsed += (s, e) => Tick();
      timer.Start();
    }

    private static string Page()
    {
      // A missing resource gives a null stream and StreamReader throws. The constructor's catch
      // then shows the plain chat instead.
      using (var stream = typeof(AgentView).Assembly.GetManifestResourceStream("RhinoSketchingTool.agent.html"))
      using (var reader = new StreamReader(stream))
        return reader.ReadToEnd();
    }

    // ctrl+V arrives as a key event the page never sees. Wry (macOS) drops paste outright
    // and WebView2 renders base64 file data as inert text, so the view owns the clipboard:
    // the key is swallowed while the agent's text box is focused and the pasteboard read
    // natively. Everywhere else the page's own paste path is left alone.
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    private void WatchPaste()
    {
      // WebView2 has already delivered ctrl+V to the page by the time its key event
      // reaches us, and inserts whatever its own Clipboard.readText produces there.
      // Cancelling the event does not keep it: on a clipboard holding both files and
      // text that inserted the file's text, drained of a file in C# first. The page
      // swallows its own paste while the pin is sending, which also covers a paste that
      // was already in flight when the key fired.
      try
      {
        var element = web.ControlObject as UIElement;
        if (element == null) return;
        KeyEventHandler keys = OnWebKey;
        // The third argument asks for the handler even when the page already marked the event
        // handled; without it a ctrl+V the page consumed would never reach OnWebKey.
        element.AddHandler(UIElement.KeyDownEvent, keys, true);
        element.AddHandler(UIElement.PreviewKeyDownEvent, keys, true);
      }
      catch (Exception)
      {
      }
    }

    // Both phases can run: when the page consumes ctrl+V its own keydown.stop cancels
    // the event before it reaches us, so the preview phase is the one that sees it -
    // and in the plain chat, whose text box handles its own paste, it is never handled.
    // Handled stands either way; the timestamp lets only one of them paste.
    private int pastedAt;

    private void OnWebKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key != Key.V) return;
      // The high bit of GetAsyncKeyState means the key is down right now. Any extra alt or shift
      // leaves the key to the page, so only a bare ctrl+V is taken over.
      bool ctrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
      bool alt = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
      bool shift = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
      if (!ctrl || alt || shift) return;
      // Handled is set before the duplicate check, so both the preview and the bubbling phase mark
      // the key as handled even when only one of them pastes.
      e.Handled = true;
      int now = Environment.TickCount;
      // TickCount is a signed millisecond counter that wraps, and is negative for half of each
      // wrap. Unchecked subtraction read as unsigned still gives the true elapsed time across the
      // wrap, so a 150 ms window never blocks a paste for long, nor a first paste while negative.
      if ((uint)(now - pastedAt) < 150) return; // both phases saw the key - paste once
      pastedAt = now;
      Eto.Forms.Application.Instance.AsyncInvoke(Paste);
    }

    // The native paste would put the clipboard's files in the transcript through the prompt
    // box. Whatever the clipboard holds - files, an image, text - lands as pins, and text al-
    // ways lands as text in the box: the web view's own paste is suppressed while a pin is
    // being sent, so enter or the send button delivers the composed message. Typing stays
    // native throughout; only paste owns this path.
    private void Paste()
    {
      if (!ready || !Agent.ProviderChosen) return;
      string text = Agent.PasteClipboard();
      if (!string.IsNullOrEmpty(text)) web.ExecuteScriptAsync("crayon.paste(" + Json.Write(text) + ");");
      dirty = true;
    }

    private void Tick()
    {
      // The active document can change without anything our state machine notices (switched by
      // title outside a turn). The tab follows it, and the agent is told rather than keeping a
      // window into a drawing that is no longer open.
      Agent.CheckDocument();
      // The conversation behind the current provider, adopting a running turn always.
      // This first: Status is now the bound conversation's, so every view below works off
      // the same answer as the poll.
      Conv();
      // A turn ending is when the conversation has something worth keeping.
      string current = session.Status;
      // lastStatus starts as "idle", so opening the panel does not save. Only a change from busy
      // to idle does.
      if (current == "idle" && lastStatus != "idle") Save(Conv(), Agent.Provider);
      lastStatus = current;
      if (!ReferenceEquals(told, session.Transcript) || epoch != toldEpoch ||
          lastMcpMessage != RhinoMcpConnection.Message)
      {
        lastMcpMessage = RhinoMcpConnection.Message;
        dirty = true;
      }

      bool dark = Theme.Dark;
      if (lastDark != dark) { lastDark = dark; dirty = true; }

      // The drawing's groups for the context strip. Counting walks the document, so it
      // is refreshed every second rather than every tick; groups change while the user
      // draws and this strip exists to show it.
      if (Loaded && Visible && ++contextTick >= 10)
      {
        contextTick = 0;
        try
        {
          int[] counts = DrawingContext.GroupCounts(Rhino.RhinoDoc.ActiveDoc);
          // Slot 0 is sent as the sketch group count and slot 1 as the comment group count. A
          // failing count leaves the last values shown.
          if (counts[0] != contextCounts[0] || counts[1] != contextCounts[1]) { contextCounts = counts; dirty = true; }
        }
        catch { }
      }

      try
      {
        // Agent.Open runs once, and only after the panel is visible and laid out with a width.
        if (Agent.ProviderChosen && !warmed && Loaded && Visible && Width > 0)
        {
          warmed = true;
          Agent.Open();
        }
        // The session is polled even before the page has loaded, so its state keeps moving while
        // the page is not ready.
        if (session.Poll(400)) dirty = true;
        if (!ready || !Loaded) return;
        // Always ask, even when nothing changed: a paste that came back empty has to be
        // released, and nothing else would ring the bell. "idle" is all the page waits
        // while it polls, so this is one cheap call a tenth of a second.
        Take();
        if (dirty) Tell();
      }
      catch (Exception ex)
      {
        // Any failure here stops the timer for good. The panel stops updating until it is created
        // again.
        timer.Stop();
        Rhino.RhinoApp.WriteLine("Crayon agent: " + ex.Message);
      }
    }

    private void Tell()
    {
      Agent.ValidateEffort();
      dirty = false;
      Conversation conv = Conv();
      Transcript transcript = session.Transcript;
      var state = new Dictionary<string, object>();
      // A bumped epoch forces a full resend even when the transcript object is the same one, as
      // after resuming onto the same session.
      if (!ReferenceEquals(transcript, told) || epoch != toldEpoch)
      {
        told = transcript;
        toldEpoch = epoch;
        // The cache is cleared with the reset, so every entry counts as changed and is sent again.
        toldEntries.Clear();
        toldRest = null;
        state["reset"] = true;
      }

      // Each entry again only if it changed. Re-sending everything on every keystroke-sized
      // event rebuilt the page's innerHTML and reset its scroll with it.
      var entries = new List<object>();
      var ids = new List<object>();
      foreach (var shown in ShownEntries(conv))
      {
        int id = Convert.ToInt32(shown["id"]);
        ids.Add(id);
        string json = Json.Write(shown);
        if (!toldEntries.TryGetValue(id, out string was) || was != json)
        {
          toldEntries[id] = json;
          entries.Add(shown);
        }
      }
      Account account = session.Account;
      string folder = Agent.Folder();
      var rest = new Dictionary<string, object>
      {
        ["provider"] = Agent.Provider,
        ["mcpMessage"] = RhinoMcpConnection.Message,
        ["mcpMissing"] = RhinoMcpConnection.Missing,
        ["dark"] = Theme.Dark,
        ["contextSketchGroups"] = contextCounts[0],
        ["contextCommentGroups"] = contextCounts[1],
        ["providerChosen"] = Agent.ProviderChosen,
        ["providerLabel"] = Agent.Label,
        ["attachments"] = Agent.Attachments.Select(file => (object)new Dictionary<string, object>
        {
          ["id"] = file.Id,
          ["name"] = file.Name,
          ["size"] = file.Size,
          ["image"] = file.IsImage,
          ["thumb"] = ChatImages.Thumb(file) ?? ""
        }).ToList(),
        ["status"] = session.Status,
        ["thinking"] = transcript.Thinking,
        ["missing"] = session.MissingCli,
        ["signedIn"] = account.SignedIn,
        ["signingIn"] = session.SigningIn,
        ["email"] = account.Email,
        ["plan"] = account.Plan,
        ["version"] = session.Version,
        ["model"] = session.Model,
        ["chosen"] = Agent.Model.Length > 0 ? Agent.Model : "default",
        ["effort"] = Agent.Effort.Length > 0 ? Agent.Effort : "default",
        ["efforts"] = Agent.Efforts,
        ["models"] = session.Models.Select(m => (object)new Dictionary<string, object>
        {
          ["value"] = m.Value,
          ["label"] = m.Label,
          ["description"] = m.Description,
          ["resolved"] = m.Resolved
        }).ToList(),
        ["mode"] = session.Mode.Length > 0 ? session.Mode : (Agent.Mode.Length > 0 ? Agent.Mode : "default"),
        ["modes"] = Agent.Modes.Select(mode => (object)new List<object> { mode[0], mode[1] }).ToList(),
        ["folder"] = Path.GetFileName(folder.TrimEnd('\\', '/')),
        ["folderPath"] = folder,
        ["ids"] = ids,
        ["history"] = ChatHistory.List(),
        ["current"] = conv.Id,
        ["historyOpen"] = AgentView.HistoryOpen
      };
      string restJson = Json.Write(rest);
      // Nothing new to send means no script call. A reset always goes through, even with no
      // entries, so the page still clears what it showed.
      if (entries.Count == 0 && restJson == toldRest && !state.ContainsKey("reset")) return;
      toldRest = restJson;
      foreach (var pair in rest) state[pair.Key] = pair.Value;
      state["entries"] = entries;
      web.ExecuteScriptAsync("crayon.state(" + Json.Write(state) + ");");
    }

    private static Dictionary<string, object> AsShown(ChatEntry entry)
    {
      var shown = new Dictionary<string, object> { ["id"] = entry.Id };
      switch (entry)
      {
        case UserMessage u:
          shown["kind"] = "user";
          shown["text"] = u.Text;
          break;
        case AssistantText a:
          shown["kind"] = "text";
          shown["text"] = a.Text;
          shown["streaming"] = a.Streaming;
          break;
        case ToolCall t:
          // A tool's result renders only on failure: its chatter is not the
          // user's business, but a command that did not work is worth seeing.
          shown["kind"] = "tool";
          shown["name"] = Transcript.ToolLabel(t.Name);
          shown["summary"] = Transcript.ToolSummary(t.Input, 200);
          shown["status"] = t.Status;
          // Only a failed tool sends its result. Others send an empty string.
          shown["result"] = t.Status == "error" ? t.Result : "";
          break;
        case Approval p:
          shown["kind"] = "ask";
          shown["name"] = Transcript.ToolLabel(p.ToolName);
          // An approval with no description shows the input summary, up to 1200 characters rather
          // than the 200 used for tool rows.
          shown["text"] = p.Description.Length > 0 ? p.Description : Transcript.ToolSummary(p.Input, 1200);
          shown["status"] = p.Status;
          shown["request"] = p.RequestId;
          break;
        case Notice n:
          shown["kind"] = "notice";
          shown["text"] = n.Text;
          shown["error"] = n.Error;
          break;
      }
      return shown;
    }

    private string lastStatus = "idle";

    // One transcript per provider: the sessions underneath are independent. The poll
    // drives the live one; the others keep counting while you are not looking.
    private Conversation Conv()
    {
      string provider = Agent.Provider;
      if (!conversations.TryGetValue(provider, out Conversation conv))
        conversations[provider] = conv = new Conversation { Transcript = session.Transcript };
      else if (!ReferenceEquals(conv.Transcript, session.Transcript))
      {
        // Same place, second arrival: the session under it was replaced (resume, reset),
        // which only happens under the chat that was open, so the saved one still wins.
        Save(conv, provider);
        conversations[provider] = conv = new Conversation { Transcript = session.Transcript };
        epoch++;
        dirty = true;
      }
      string sessionId = session.ConversationId ?? "";
      // An empty id never overwrites a known one, so a resumed chat keeps its stored session id
      // until the session reports its own.
      if (sessionId.Length > 0) conv.SessionId = sessionId;
      return conv;
    }

    // The same mapping the page has always been sent, but per entry so it can be cached.
    // Replayed ones go first: resuming puts them where their conversation was.
    private List<Dictionary<string, object>> ShownEntries(Conversation conv)
    {
      // This is a copy, so the entries added below never grow conv.Replayed.
      var entries = new List<Dictionary<string, object>>(conv.Replayed);
      foreach (var entry in conv.Transcript.Entries) entries.Add(AsShown(entry, conv));
      return entries;
    }

    // A saved chat needs the times themselves, kept the first time they are sent: a chat
    // that vanished when the window was shut is not what saving is for.
    private static Dictionary<string, object> AsShown(ChatEntry entry, Conversation conv)
    {
      Dictionary<string, object> shown = AsShown(entry);
      if (entry is UserMessage || entry is AssistantText)
      {
        // The first time an entry is shown fixes its time. Later calls return the same value, so
        // resending does not move it.
        if (!conv.Times.TryGetValue(entry.Id, out long time)) conv.Times[entry.Id] = time = ChatHistory.Now;
        shown["time"] = time;
      }
      if (entry is UserMessage message)
      {
        var chips = conv.Chips.TryGetValue(entry.Id, out var recorded)
          ? recorded : new List<object>();
        shown["chips"] = chips;

        // Without a file chip the attachment note stays in the message: it is all the user
        // wrote, and a conversation whose turns are silently different from what was said
        // of them is worse than one with a long line in it.
        int note = message.Text.IndexOf("\n\nAttached: ", StringComparison.Ordinal);
        // "fix this\n\nAttached: a.png" shows as "fix this", but only when a file chip is there to
        // stand for what was cut.
        if (note >= 0 && chips.Any(chip => Json.Text(Json.At(Json.Map(chip), "kind")) == "file"))
          shown["text"] = message.Text.Substring(0, note);
      }
      return shown;
    }

    // The chips the user would have seen above the prompt they are about to send: the
    // drawing's groups and the documents attached. Captured so the conversation remembers
    // what produced each message, which is what the drawing was on the day it was sent.
    private static List<object> SendChips()
    {
      var chips = new List<object>();
      try
      {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc != null)
        {
          var ctx = DrawingContext.Capture(doc);
          var groups = AnnotationGroups.Read(doc);
          foreach (int id in ctx.SketchGroups)
            chips.Add(new Dictionary<string, object> { ["kind"] = "sketch", ["label"] = groups.Sketches.FirstOrDefault(g => g.Id == id)?.Name ?? "Group " + id });
          foreach (int id in ctx.CommentGroups)
            chips.Add(new Dictionary<string, object> { ["kind"] = "comment", ["label"] = groups.Comments.FirstOrDefault(g => g.Id == id)?.Name ?? "Group " + id });
          foreach (var image in ctx.Images)
            chips.Add(new Dictionary<string, object> { ["kind"] = "file", ["label"] = image.Label });
        }
      }
      catch (Exception) { }
      // Attachments are outside the try, so a failure reading the drawing still records the
      // attached files.
      foreach (var file in Agent.Attachments)
      {
        var chip = new Dictionary<string, object> { ["kind"] = "file", ["label"] = file.Name };
        string thumb = ChatImages.Thumb(file);
        if (thumb != null) chip["thumb"] = thumb;
        chips.Add(chip);
      }
      return chips;
    }

    /// <summary>New conversation. Sessions are scoped to the working directory, which never
    /// changes, so a resume id would reconnect to this same conversation.</summary>
    public void NewChat()
    {
      if (session.Status != "idle") return;
      // The save has to happen before Reset replaces the transcript it reads from.
      Save(Conv(), Agent.Provider);
      session.Reset();
      Agent.Attachments.Clear();
      session.Warm();
      // Putting the new conversation in place directly means Conv does not see the fresh
      // transcript as a replacement on the next tick and save again.
      conversations[Agent.Provider] = new Conversation { Transcript = session.Transcript };
      HistoryOpen = false;
      epoch++;
      dirty = true;
    }

    // The conversations from before this one, and the pane that shows them.
    public static bool HistoryOpen { get; private set; }
    public void SetHistory(string value)
    {
      // "open" gives true and "close" gives false. Any other value toggles.
      HistoryOpen = value == "open" || (value != "close" && !HistoryOpen);
      dirty = true;
    }

    /// <summary>Resume a saved conversation: switch to its provider, pick the session up
    /// under it and draw what was said.</summary>
    public void OpenChat(string id)
    {
      if (session.Status != "idle") return;
      SavedChat chat = ChatHistory.Load(id);
      if (chat == null) return;
      Save(Conv(), Agent.Provider);
      if (chat.Provider != Agent.Provider)
      {
        Agent.Choose(chat.Provider);
        Save(Conv(), Agent.Provider);
        // A busy session under the other provider ends the call here, with the provider already
        // switched and its conversation saved.
        if (session.Status != "idle") return;
      }
      session.Resume(chat.SessionId);
      Agent.Attachments.Clear();
      var conv = new Conversation { Id = chat.Id, SessionId = chat.SessionId, Transcript = session.Transcript };
      for (int i = 0; i < chat.Entries.Count; i++)
      {
        // Far below the session's own ids, so replayed turns sort where they belong.
        var entry = new Dictionary<string, object>(chat.Entries[i]);
        // Entry 0 gets id -1 and entry 2 gets -3. Negative ids also keep replayed entries apart
        // from live ones in toldEntries and Times.
        entry["id"] = -(i + 1);
        conv.Replayed.Add(entry);
      }
      // Counting the replayed entries as already saved means a resumed chat is not rewritten until
      // a new entry arrives.
      conv.SavedCount = conv.Replayed.Count;
      conversations[Agent.Provider] = conv;
      HistoryOpen = false;
      epoch++;
      dirty = true;
      // No turn follows, so the session has to be confirmed now; its result adopts the
      // stored session if it is still there and starts fresh if it is not.
      Agent.Open();
    }

    // Keep a conversation worth keeping; anything with no request in it yet is not kept at all.
    private void Save(Conversation conv, string provider)
    {
      if (conv?.Transcript == null) return;
      // Everything is kept the way it was shown, so reopening draws what the user saw. Running
      // tools and open questions are what an interruption left behind, not what the user meant
      // to keep - and resuming leaves the session to say what actually happened.
      var entries = ShownEntries(conv).Select(Settled).ToList();
      // A conversation made only of notices or replayed assistant text has no "user" entry, so no
      // file is made for it.
      if (!entries.Any(entry => Json.Text(Json.At(entry, "kind")) == "user")) return;
      // Nothing new since the last save: the terminating "idle" at the end of every turn
      // arrives after all of that turn's own entries, so this is what keeps a conversation
      // from being rewritten - the file and the history menu's refresh - after each turn.
      if (conv.Id.Length > 0 && entries.Count == conv.SavedCount) return;
      if (conv.Id.Length == 0) conv.Id = ChatHistory.NewId();
      ChatHistory.Save(new SavedChat
      {
        Id = conv.Id,
        Provider = provider,
        SessionId = conv.SessionId,
        Title = ChatHistory.Title(entries),
        Updated = ChatHistory.Now,
        Entries = entries
      });
      conv.SavedCount = entries.Count;
      dirty = true;
    }

    // What an entry reads like from the other side of the session: finished. A running
    // tool's "running" and an open question's "pending" describe the turn that was just
    // cut off, so they are recorded as what an interruption leaves - stopped, cancelled -
    // and a resumed conversation judges them by what the session then does.
    private static Dictionary<string, object> Settled(Dictionary<string, object> shown)
    {
      // The entry is copied so the cached shown entry is not changed. The id is dropped because a
      // resume gives new negative ids.
      var entry = new Dictionary<string, object>(shown);
      entry.Remove("id");
      if (entry.ContainsKey("streaming")) entry["streaming"] = false;
      string kind = Json.Text(Json.At(entry, "kind"));
      string status = Json.Text(Json.At(entry, "status"));
      if (kind == "tool" && status == "running") entry["status"] = "stopped";
      if (kind == "ask" && status == "pending") entry["status"] = "cancelled";
      return entry;
    }

    private sealed class Conversation
    {
      public Transcript Transcript;
      public string Id = "";
      public string SessionId = "";
      public readonly List<Dictionary<string, object>> Replayed = new List<Dictionary<string, object>>();
      public readonly Dictionary<int, List<object>> Chips = new Dictionary<int, List<object>>();
      public readonly Dictionary<int, long> Times = new Dictionary<int, long>();
      /// <summary>
      /// -1 never matches a real count, but the skip above also needs an id, so the first save
      /// always goes through.
      /// </summary>
      public int SavedCount = -1;
    }
    private readonly Dictionary<string, Conversation> conversations = new Dictionary<string, Conversation>();

    private readonly Dictionary<int, string> toldEntries = new Dictionary<int, string>();
    private string toldRest;
    private int toldEpoch;
    private int epoch;
    private bool taking, warmed;
    private int takingSince;

    private async void Take()
    {
      int now = Environment.TickCount;
      // A call still in flight blocks the next one for at most 3 s. After that a new call goes out
      // anyway, so a script that never returns cannot stop the page from being read.
      if (taking && now - takingSince < 3000) return;
      taking = true;
      takingSince = now;
      try
      {
        string json = await web.ExecuteScriptAsync("return crayon.take();");
        taking = false;
        // The result comes back as a quoted string. Trim('"') drops every leading and trailing
        // quote, and the rest is percent-decoded before it is parsed.
        json = (json ?? "").Trim().Trim('"');
        if (json.Length == 0 || json == "null") return;
        foreach (var raw in Json.List(Json.Parse(Uri.UnescapeDataString(json))))
          Act(Json.Map(raw));
        dirty = true;
      }
      catch (Exception) { taking = false; }
    }

    private void Act(Dictionary<string, object> action)
    {
      string value = Json.Text(Json.At(action, "value"));
      switch (Json.Text(Json.At(action, "type")))
      {
        case "send":
          // Chips are read before Send, so they show the state at the moment of sending.
          var chips = SendChips();
          bool sent = Agent.Send(Json.Text(Json.At(action, "text")));
          if (sent)
          {
            var message = session.Transcript.Entries.OfType<UserMessage>().LastOrDefault();
            // The newest user message is taken to be the one just sent, and its chips are keyed by
            // its id.
            if (message != null) Conv().Chips[message.Id] = chips;
          }
          // The page hears back on every send, failed or not.
          web.ExecuteScriptAsync("crayon.sent(" + (sent ? "true" : "false") + ");");
          break;
        case "provider":
          Agent.Choose(value);
          // Switching providers forces a full resend under the new provider's conversation.
          told = null;
          break;
        case "attach":
          Agent.Attach(this);
          break;
        case "mcpInstall":
          RhinoMcpConnection.OpenPackageManager();
          break;
        case "mcpRetry":
          Agent.RetryConnection();
          break;
        case "removeAttachment":
          Agent.Attachments.RemoveAll(file => file.Id == value);
          break;
        case "pasteImage":
          Agent.AttachImageData(Json.Text(Json.At(action, "data")));
          break;
        case "stop":
          session.Interrupt();
          break;
        case "new":
          NewChat();
          break;
        case "history":
          SetHistory(value);
          break;
        case "open":
          OpenChat(value);
          break;
        case "signin":
          session.SignIn();
          break;
        case "signout":
          session.SignOut();
          break;
        case "locate":
          Agent.Locate(this);
          break;
        case "model":
          // A model change during a turn is ignored.
          if (session.Status != "idle") break;
          // "default" is stored as empty. Tell turns empty back into "default".
          Agent.Model = value == "default" ? "" : value;
          session.SetModel(value);
          Agent.ValidateEffort();
          break;
        case "effort":
          Agent.SetEffort(value);
          break;
        case "mode":
          Agent.Mode = value;
          session.SetMode(value);
          break;
        case "answer":
          session.Answer(Json.Text(Json.At(action, "request")), Json.Text(Json.At(action, "decision")));
          break;
        case "link":
          OpenLink(Json.Text(Json.At(action, "url")));
          break;
      }
    }

    // Links open in the user's real browser. Only web addresses count: this is for text
    // the agent writes, and an address that opens something other than a page must never
    // run from it.
    private static void OpenLink(string url)
    {
      if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;
      if (uri.Scheme != "http" && uri.Scheme != "https") return;
      try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
      catch (Exception) { }
    }
  }
}
