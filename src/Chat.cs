#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoSketchingTool
{
  internal sealed class UserMessage : ChatEntry
  {
    public string Text;
    public UserMessage() { }
  }

  internal sealed class AssistantText : ChatEntry
  {
    public string Text;
    public bool Streaming;
    public AssistantText() { }
  }

  internal sealed class ToolCall : ChatEntry
  {
    public string ToolId;
    public string Name;
    public Dictionary<string, object> Input = new Dictionary<string, object>();

    /// <summary>running, done, error or stopped.</summary>
    public string Status = "running";

    public string Result = "";
    public ToolCall() { }
  }

  internal sealed class Approval : ChatEntry
  {
    public string RequestId;
    public string ToolName;
    public Dictionary<string, object> Input;
    public string Description;

    /// <summary>pending, allowed, edited, denied or cancelled.</summary>
    public string Status = "pending";
    public Approval() { }
  }

  internal sealed class Notice : ChatEntry
  {
    public string Text;
    public bool Error;
    public Notice() { }
  }

  /// <summary>
  /// The conversation, reduced from the CLI's event stream.
  ///
  /// <para>A turn arrives as stream_event lines followed by the same blocks
  /// repeated whole as one assistant line. The two describe identical blocks
  /// and must never both be drawn, so the whole half overwrites the streamed
  /// half of the same message, block for block.</para>
  /// </summary>
  internal sealed class Transcript
  {
    public readonly List<ChatEntry> Entries = new List<ChatEntry>();

    /// <summary>The model is thinking rather than writing visible content.</summary>
    public bool Thinking;

    /// <summary>A call to the MCP server failed for want of a connection.</summary>
    internal bool McpConnectionFailed;

    private int nextId = 1;

    // The id of the message being streamed.
    private string streamingId = "";
    // "<message>|<index>" -> the block being drawn.
    private readonly Dictionary<string, AssistantText> blocks = new Dictionary<string, AssistantText>();
    // Streamed text in start order, one list per message, so the whole
    // a message repeats lands in the same spot.
    private readonly Dictionary<string, List<AssistantText>> streams = new Dictionary<string, List<AssistantText>>();
    // How many times the whole has arrived for a message.
    private readonly Dictionary<string, int> finals = new Dictionary<string, int>();
    private readonly Dictionary<string, ToolCall> tools = new Dictionary<string, ToolCall>();

    /// <summary>
    /// Ids start at 1 and rise in the order entries are added.
    /// </summary>
    internal T Add<T>(T entry) where T : ChatEntry
    {
      entry.Id = nextId++;
      Entries.Add(entry);
      return entry;
    }

    public void AddUser(string text) => Add(new UserMessage { Text = text });

    public void AddNotice(string text, bool error = false)
      => Add(new Notice { Text = text, Error = error });

    public void AddApproval(
      string requestId, string toolName, Dictionary<string, object> input, string description)
      => Add(new Approval
      {
        RequestId = requestId,
        ToolName = toolName,
        Input = input,
        Description = description,
      });

    /// <summary>
    /// The latest approval with this request id, or null when there is none.
    /// </summary>
    public Approval Approval(string requestId)
      => Entries.OfType<Approval>().LastOrDefault(entry => entry.RequestId == requestId);

    /// <summary>True while the user still has to answer something.</summary>
    public bool Pending => Entries.OfType<Approval>().Any(entry => entry.Status == "pending");

    public void Apply(Dictionary<string, object> e)
    {
      // Events that name a parent tool use are dropped, so only top-level turns reach the
      // transcript.
      if (Json.At(e, "parent_tool_use_id") != null) return;

      switch (Json.Text(Json.At(e, "type")))
      {
        case "stream_event":
          Stream(Json.Map(Json.At(e, "event")), Json.Text(Json.At(e, "api_message_id")));
          break;
        case "assistant":
          Assistant(Json.Map(Json.At(e, "message")));
          break;
        case "user":
          Results(Json.Map(Json.At(e, "message")));
          break;
      }
    }

    private void Stream(Dictionary<string, object> e, string messageId)
    {
      var type = Json.Text(Json.At(e, "type"));
      if (type == "message_start")
      {
        // This id stands in for any later event that lacks api_message_id.
        streamingId = Json.Text(Json.At(Json.Map(Json.At(e, "message")), "id"));
        return;
      }

      // The key pairs a message with a block index. A missing index becomes -1, so block 2 of
      // message "m" is "m|2".
      var key = (messageId.Length > 0 ? messageId : streamingId)
        + "|" + (Json.At(e, "index") is double n ? (int)n : -1);

      switch (type)
      {
        case "content_block_start":
        {
          var block = Json.Map(Json.At(e, "content_block"));
          switch (Json.Text(Json.At(block, "type")))
          {
            case "text":
            {
              var entry = Add(new AssistantText { Text = Json.Text(Json.At(block, "text")), Streaming = true });
              blocks[key] = entry;
              // The list is filed under the same id the key uses, so Assistant finds it by the
              // whole message's id.
              if (!streams.TryGetValue(messageId.Length > 0 ? messageId : streamingId,
                out var list)) streams[messageId.Length > 0 ? messageId : streamingId]
                  = list = new List<AssistantText>();
              list.Add(entry);
              Thinking = false;
              break;
            }
            case "thinking": Thinking = true; break;
            case "tool_use":
              Tool(Json.Text(Json.At(block, "id")), Json.Text(Json.At(block, "name")));
              Thinking = false;
              break;
          }
          break;
        }
        case "content_block_delta":
        {
          var delta = Json.Map(Json.At(e, "delta"));
          switch (Json.Text(Json.At(delta, "type")))
          {
            // A delta for a block that never started, or has already stopped, is dropped.
            case "text_delta" when blocks.TryGetValue(key, out var target):
              target.Text += Json.Text(Json.At(delta, "text"));
              break;
            case "thinking_delta": Thinking = true; break;
          }
          break;
        }
        case "content_block_stop":
          if (blocks.TryGetValue(key, out var closing))
          {
            closing.Streaming = false;
            blocks.Remove(key);
          }
          break;
        case "message_stop":
          Thinking = false;
          break;
      }
    }

    private ToolCall Tool(string toolId, string name)
    {
      // An empty tool id is never shared, so each such call gets its own entry.
      if (toolId.Length > 0 && tools.TryGetValue(toolId, out var existing)) return existing;
      var entry = Add(new ToolCall { ToolId = toolId, Name = name });
      if (toolId.Length > 0) tools[toolId] = entry;
      return entry;
    }

    private void Assistant(Dictionary<string, object> whole)
    {
      var messageId = Json.Text(Json.At(whole, "id"));
      foreach (var raw in Json.List(Json.At(whole, "content")))
      {
        var block = Json.Map(raw);
        switch (Json.Text(Json.At(block, "type")))
        {
          case "text":
          {
            var text = Json.Text(Json.At(block, "text"));
            if (!streams.TryGetValue(messageId, out var list)) streams[messageId] = list = new List<AssistantText>();
            // A message is usually several blocks. Pairing by order lines the
            // streamed half up block for block, which keeps the gaps between
            // them exactly where they were — guessing "the last one still
            // streaming" instead draws the whole message on top of itself.
            finals.TryGetValue(messageId, out var seen);
            // The count is per text block, not per line. If two blocks were streamed and the whole
            // brings three, the first two overwrite list[0] and list[1] and the third is appended.
            finals[messageId] = seen + 1;
            if (seen < list.Count) { list[seen].Text = text; list[seen].Streaming = false; break; }
            // A blank block with no streamed partner is still counted but never drawn.
            if (text.Trim().Length > 0) list.Add(Add(new AssistantText { Text = text }));
            break;
          }
          case "tool_use":
          {
            var entry = Tool(Json.Text(Json.At(block, "id")), Json.Text(Json.At(block, "name")));
            var name = Json.Text(Json.At(block, "name"));
            // The streamed name is kept when the whole carries none.
            if (name.Length > 0) entry.Name = name;
            // The whole's input replaces the entry's input outright.
            entry.Input = Json.Map(Json.At(block, "input"));
            break;
          }
        }
      }
      Thinking = false;
    }

    private void Results(Dictionary<string, object> message)
    {
      foreach (var raw in Json.List(Json.At(message, "content")))
      {
        var block = Json.Map(raw);
        if (Json.Text(Json.At(block, "type")) != "tool_result") continue;
        // A result whose tool id was never seen is ignored.
        if (!tools.TryGetValue(Json.Text(Json.At(block, "tool_use_id")), out var call)) continue;

        // Only a real boolean true marks an error. A missing or non-bool is_error counts as done.
        call.Status = Json.At(block, "is_error") is bool failed && failed ? "error" : "done";
        call.Result = ResultText(Json.At(block, "content"));
        // Only failed calls to this server's tools set the flag, and nothing in this class clears
        // it.
        if (call.Status == "error"
          && call.Name.StartsWith("mcp__crayon_rhino__", StringComparison.Ordinal)
          && McpConfiguration.IsConnectionFailure(call.Result)) McpConnectionFailed = true;
      }
    }

    /// <summary>
    /// A string is returned as is. A list yields its text blocks one per line and "[image]" for
    /// each image, and other block types are dropped.
    /// </summary>
    internal static string ResultText(object content)
    {
      if (content is string text) return text;
      var parts = new List<string>();
      foreach (var raw in Json.List(content))
      {
        var block = Json.Map(raw);
        switch (Json.Text(Json.At(block, "type")))
        {
          case "text": parts.Add(Json.Text(Json.At(block, "text"))); break;
          case "image": parts.Add("[image]"); break;
        }
      }
      return string.Join("\n", parts);
    }

    /// <summary>The turn is over: settle everything it left mid flight.</summary>
    public void FinishTurn()
    {
      Thinking = false;
      foreach (var entry in Entries)
      {
        switch (entry)
        {
          case AssistantText text: text.Streaming = false; break;
          case ToolCall call when call.Status == "running": call.Status = "stopped"; break;
          case Approval approval when approval.Status == "pending": approval.Status = "cancelled"; break;
        }
      }
      blocks.Clear();
    }

    // ---------------------------------------------------------------------
    // Presentation helpers — pure functions.
    // ---------------------------------------------------------------------

    /// <summary>A tool name with the wrapper and the server stripped off.</summary>
    public static string ToolLabel(string name)
    {
      // "mcp__server__tool" becomes "tool". With at most three parts, "mcp__s__a__b" becomes
      // "a__b", and "mcp__x" is returned unchanged.
      if (!name.StartsWith("mcp__", StringComparison.Ordinal)) return name;
      var parts = name.Split(new[] { "__" }, 3, StringSplitOptions.None);
      return parts.Length == 3 ? parts[2] : name;
    }

    /// <summary>The one field worth showing next to the tool's name.</summary>
    public static string ToolSummary(Dictionary<string, object> input, int limit = 90)
    {
      // The order sets priority. The first field holding a string wins, and non-string values are
      // skipped.
      var fields = new[] { "command", "file_path", "path", "pattern", "url", "query", "description", "name", "prompt" };
      string text = "";
      foreach (var field in fields)
        if (Json.At(input, field) is string value) { text = value; break; }
      // With no such field, the whole input is written as JSON. An empty input gives an empty
      // summary.
      if (text.Length == 0 && input.Count > 0) text = Json.Write(input);
      // Every run of whitespace, newlines included, becomes one space.
      text = string.Join(" ", text.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
      // The cut keeps the result at exactly limit characters: with 90, that is 89 characters plus
      // the ellipsis.
      return text.Length > limit ? text.Substring(0, limit - 1) + "…" : text;
    }
  }
}
