/*
 * Tests the plug-in's pure-code rules. They cover a JSON round trip and the text it rejects, and
 * how the transcript merges streamed events with whole messages, tool results and the end of a
 * turn. They also cover chat storage under checked ids, shape snapping, the choice of effort
 * level, the MCP and CLI arguments, finding the CLI behind a shim, the drawing-context export and
 * stroke dabs. ChatHistory.Folder is static state shared by the whole process, so its test swaps
 * it for a temporary folder and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using RhinoSketchingTool;
using Xunit;

namespace Crayon.Tests
{
    // The rules the plug-in holds in pure code: JSON, the transcript, saved chats, shapes,
    // efforts, the MCP arguments, the CLI quoting and finding, the drawing context and the stamps.
    public class RulesTests
    {
        [Fact]
        public void JsonReadsWhatItWritesAndRefusesBrokenText()
        {
            // The value mixes escapes (a quote, newline, tab and backslash), a non-ASCII letter, a
            // list holding a null and an empty map, so that Write followed by Parse must keep
            // every kind of JSON value.
            var value = new Dictionary<string, object>
            {
                ["text"] = "a \"quoted\"\n\ttab \\ é",
                ["list"] = new List<object> { 1.5, true, null, "x" },
                ["empty"] = new Dictionary<string, object>(),
            };
            var back = Json.Map(Json.Parse(Json.Write(value)));
            Assert.Equal("a \"quoted\"\n\ttab \\ é", back["text"]);
            Assert.Equal(new List<object> { 1.5, true, null, "x" }, Json.List(back["list"]));
            Assert.Empty(Json.Map(back["empty"]));
            Assert.Equal("é", Json.Parse("\"\\u00e9\""));
            Assert.Null(Json.Parse("{\"a\":1} x"));
            Assert.Null(Json.Parse("[1,"));
            Assert.Null(Json.Parse("{\"a\" 1}"));
            Assert.Null(Json.Parse("\"\\u00"));
        }

        [Fact]
        public void TranscriptJoinsStreamedTextWithTheWholeMessage()
        {
            var transcript = new Transcript();
            // message_start opens message m1, block 0 starts with "Hel" and a text_delta appends
            // "lo", so there is still a single entry, reading "Hello" and marked as streaming.
            transcript.Apply(Line("{\"type\":\"stream_event\",\"event\":{\"type\":\"message_start\",\"message\":{\"id\":\"m1\"}}}"));
            transcript.Apply(Line("{\"type\":\"stream_event\",\"event\":{\"type\":\"content_block_start\",\"index\":0,\"content_block\":{\"type\":\"text\",\"text\":\"Hel\"}}}"));
            transcript.Apply(Line("{\"type\":\"stream_event\",\"event\":{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"lo\"}}}"));
            var text = Assert.IsType<AssistantText>(Assert.Single(transcript.Entries));
            Assert.Equal("Hello", text.Text);
            Assert.True(text.Streaming);
            // The whole message replaces the streamed block rather than adding a second one.
            transcript.Apply(Line("{\"type\":\"assistant\",\"message\":{\"id\":\"m1\",\"content\":[{\"type\":\"text\",\"text\":\"Hello there\"}]}}"));
            // The test keeps its reference to the streamed entry, so this check shows that the
            // whole message updates that same object in place.
            Assert.Single(transcript.Entries);
            Assert.Equal("Hello there", text.Text);
            Assert.False(text.Streaming);
            // A sub-agent's lines are not the conversation's.
            transcript.Apply(Line("{\"type\":\"assistant\",\"parent_tool_use_id\":\"t\",\"message\":{\"id\":\"m2\",\"content\":[{\"type\":\"text\",\"text\":\"inner\"}]}}"));
            Assert.Single(transcript.Entries);
        }

        [Fact]
        public void TranscriptToolResultsAndTheEndOfATurn()
        {
            var transcript = new Transcript();
            // One assistant message makes two tool calls: an MCP call, t1, and a Bash call, t2.
            transcript.Apply(Line("{\"type\":\"assistant\",\"message\":{\"id\":\"m1\",\"content\":[" +
                "{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"mcp__crayon_rhino__get_document\",\"input\":{\"path\":\"a\"}}," +
                "{\"type\":\"tool_use\",\"id\":\"t2\",\"name\":\"Bash\",\"input\":{\"command\":\"ls\"}}]}}"));
            // Only t1 gets a result, and it is flagged as an error; its content holds a text part
            // and an image part.
            transcript.Apply(Line("{\"type\":\"user\",\"message\":{\"content\":[{\"type\":\"tool_result\",\"tool_use_id\":\"t1\",\"is_error\":true," +
                "\"content\":[{\"type\":\"text\",\"text\":\"Connection refused\"},{\"type\":\"image\"}]}]}}"));
            transcript.AddApproval("r1", "Bash", new Dictionary<string, object>(), "ls");
            var calls = transcript.Entries.OfType<ToolCall>().ToList();
            Assert.Equal("error", calls[0].Status);
            // The result joins the text parts with newlines and shows each image as [image].
            Assert.Equal("Connection refused\n[image]", calls[0].Result);
            // A refused connection on the crayon_rhino MCP tool sets the connection-failure flag.
            Assert.True(transcript.McpConnectionFailed);
            // The turn is still pending while t2 has no result and approval r1 has no answer.
            Assert.True(transcript.Pending);
            // Finishing the turn marks the unanswered call as stopped and the open approval as
            // cancelled, which clears Pending.
            transcript.FinishTurn();
            Assert.Equal("stopped", calls[1].Status);
            Assert.Equal("cancelled", transcript.Approval("r1").Status);
            Assert.False(transcript.Pending);
            // The label drops the mcp__crayon_rhino__ prefix, leaving the bare tool name.
            Assert.Equal("get_document", Transcript.ToolLabel(calls[0].Name));
            // For Bash input the summary is its command.
            Assert.Equal("ls", Transcript.ToolSummary(calls[1].Input));
        }

        [Fact]
        public void ChatHistoryKeepsChatsUnderValidIdsOnly()
        {
            string folder = ChatHistory.Folder;
            // A unique temporary folder keeps the test away from real saved chats; the finally
            // block deletes it and restores the old path.
            ChatHistory.Folder = Path.Combine(Path.GetTempPath(), "crayon-history-" + Guid.NewGuid().ToString("N"));
            try
            {
                var entries = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["kind"] = "user", ["text"] = "  draw   a\nchair\n\nAttached: a.png" },
                };
                string id = ChatHistory.NewId();
                // The title collapses runs of whitespace and stops at the blank line, so "  draw
                // a\nchair\n\nAttached: a.png" becomes "draw a chair".
                ChatHistory.Save(new SavedChat { Id = id, Provider = "codex", SessionId = "s1", Title = ChatHistory.Title(entries), Updated = 7, Entries = entries });
                // An id holding ../ would lead outside the folder, so Save stores nothing; the
                // checks below confirm that no file appears beside the folder.
                ChatHistory.Save(new SavedChat { Id = "../outside", Title = "no" });
                var back = ChatHistory.Load(id);
                Assert.Equal("draw a chair", back.Title);
                Assert.Equal("codex", back.Provider);
                Assert.Equal(7, back.Updated);
                Assert.Single(ChatHistory.List());
                Assert.Null(ChatHistory.Load("../outside"));
                Assert.False(File.Exists(Path.Combine(ChatHistory.Folder, "..", "outside.json")));
                // With no entries the title falls back to "Conversation", and a 200-character
                // message is cut to 80 characters.
                Assert.Equal("Conversation", ChatHistory.Title(new List<Dictionary<string, object>>()));
                Assert.Equal(80, ChatHistory.Title(new[] { new Dictionary<string, object> { ["kind"] = "user", ["text"] = new string('w', 200) } }).Length);
            }
            finally
            {
                if (Directory.Exists(ChatHistory.Folder)) Directory.Delete(ChatHistory.Folder, true);
                ChatHistory.Folder = folder;
            }
        }

        [Fact]
        public void ShapeRecognitionSnapsLinesRectanglesAndEllipses()
        {
            // Twenty points step 10 along X while Y wobbles between 100 and 101; the line is
            // straightened but keeps its point count, so point 5 stays at X 50.
            var line = Enumerable.Range(0, 20).Select(i => new Point2d(i * 10, 100 + (i % 2))).ToArray();
            var straight = ShapeRecognition.Recognize(line);
            Assert.Equal(line.Length, straight.Length);
            Assert.Equal(50, straight[5].X, 6);

            // The edges of a 100-by-100 square, 41 points that close on the start, come back as a
            // rectangle of 65 points with the corner at (100, 100) exactly.
            var box = new List<Point2d>();
            for (int i = 0; i < 10; i++) box.Add(new Point2d(i * 10, 0));
            for (int i = 0; i < 10; i++) box.Add(new Point2d(100, i * 10));
            for (int i = 0; i < 10; i++) box.Add(new Point2d(100 - i * 10, 100));
            for (int i = 0; i <= 10; i++) box.Add(new Point2d(0, 100 - i * 10));
            var rectangle = ShapeRecognition.Recognize(box.ToArray());
            Assert.Equal(65, rectangle.Length);
            Assert.Contains(rectangle, p => p.X == 100 && p.Y == 100);

            // Forty samples of an ellipse centred at (50, 50) with radii 50 and 30 come back as 65
            // points, each within 1% of the ellipse equation.
            var round = Enumerable.Range(0, 40).Select(i => new Point2d(50 + 50 * Math.Cos(i * Math.PI / 20), 50 + 30 * Math.Sin(i * Math.PI / 20))).ToArray();
            var ellipse = ShapeRecognition.Recognize(round);
            Assert.Equal(65, ellipse.Length);
            Assert.All(ellipse, p => Assert.InRange(Math.Pow((p.X - 50) / 50, 2) + Math.Pow((p.Y - 50) / 30, 2), 0.99, 1.01));

            // A zigzag rising 40 for every 5 across matches no shape, and two points are too few
            // to try.
            var zigzag = Enumerable.Range(0, 20).Select(i => new Point2d(i * 5, i % 2 * 40)).ToArray();
            Assert.Null(ShapeRecognition.Recognize(zigzag));
            Assert.Null(ShapeRecognition.Recognize(new[] { new Point2d(0, 0), new Point2d(1, 1) }));
        }

        [Fact]
        public void EffortLevelsFollowTheChosenModel()
        {
            var models = new List<ModelChoice>
            {
                new ModelChoice { Value = "default", Efforts = new List<string>() },
                new ModelChoice { Value = "fast", Resolved = "fast-1", IsDefault = true, DefaultEffort = "low", Efforts = new List<string> { "low", "high" } },
                new ModelChoice { Value = "deep", DefaultEffort = "medium", Efforts = new List<string> { "medium", "xhigh" } },
            };
            // Model finds a model by its Resolved id as well as by its Value, and an unknown id
            // gives null.
            Assert.Equal("fast", EffortLevels.Model(models, "fast-1", "").Value);
            Assert.Null(EffortLevels.Model(models, "gone", ""));
            // When the first argument is "default", the second argument picks the model; with both
            // empty, the model marked IsDefault is chosen.
            Assert.Equal("deep", EffortLevels.Model(models, "default", "deep").Value);
            Assert.Equal("fast", EffortLevels.Model(models, "", "").Value);
            // ForTurn keeps the requested effort when the model lists it, falls back to the
            // model's DefaultEffort when it does not ("high" on deep gives medium), and passes the
            // request through for an unknown model.
            Assert.Equal("xhigh", EffortLevels.ForTurn(models, "deep", "", "xhigh"));
            Assert.Equal("medium", EffortLevels.ForTurn(models, "deep", "", "high"));
            Assert.Equal("high", EffortLevels.ForTurn(models, "gone", "", "high"));
            Assert.Equal("Extra high", EffortLevels.Label("xhigh"));
            Assert.Equal("Default", EffortLevels.Label(null));
            Assert.Equal("Low", EffortLevels.Label("low"));
        }

        [Fact]
        public void McpArgumentsNameTheServerOnlyWithAUrl()
        {
            // With no URL, neither CLI gets any MCP arguments.
            Assert.Empty(McpConfiguration.ClaudeArguments(""));
            Assert.Empty(McpConfiguration.CodexArguments(null));
            // Claude gets --mcp-config followed by JSON that names the crayon_rhino server and its
            // URL; Codex gets a single -c override carrying the same URL.
            var claude = McpConfiguration.ClaudeArguments("http://127.0.0.1:5/mcp").ToList();
            Assert.Equal("--mcp-config", claude[0]);
            var server = Json.Map(Json.At(Json.Map(Json.At(Json.Map(Json.Parse(claude[1])), "mcpServers")), "crayon_rhino"));
            Assert.Equal("http://127.0.0.1:5/mcp", server["url"]);
            Assert.Equal(new[] { "-c", "mcp_servers.crayon_rhino={url=\"http://127.0.0.1:5/mcp\",enabled=true,startup_timeout_sec=30}" },
                McpConfiguration.CodexArguments("http://127.0.0.1:5/mcp"));
            // A transport send error counts as a connection failure, and null does not.
            Assert.True(McpConfiguration.IsConnectionFailure("MCP error: Transport send error"));
            Assert.False(McpConfiguration.IsConnectionFailure(null));
        }

        [Fact]
        public void ClaudeCliQuotesAsACommandLineReadsIt()
        {
            // Quoting follows Windows command-line parsing: plain text stays bare, empty text
            // becomes "", text with a space is wrapped, and backslashes before a quote are
            // doubled, so a\"b becomes "a\\\"b".
            Assert.Equal("plain", ClaudeCli.Quote("plain"));
            Assert.Equal("\"\"", ClaudeCli.Quote(""));
            Assert.Equal("\"a b\"", ClaudeCli.Quote("a b"));
            Assert.Equal("\"a\\\\\\\"b\"", ClaudeCli.Quote("a\\\"b"));
            // A trailing backslash is doubled so that it does not escape the closing quote.
            Assert.Equal("\"C:\\my dir\\\\\"", ClaudeCli.Quote("C:\\my dir\\"));
        }

        [Fact]
        public void ANpmShimFallsBackToClaudeCodeOnlyForClaudeCode()
        {
            // Both shims name a script that cannot run (no node.exe), beside a Claude Code install.
            string folder = Path.Combine(Path.GetTempPath(), "crayon-npm-" + Guid.NewGuid().ToString("N"));
            // A claude.exe placed inside the Claude Code package is what the claude shim should
            // resolve to.
            string claude = Path.Combine(folder, "node_modules", "@anthropic-ai", "claude-code", "bin", "claude.exe");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(claude));
                File.WriteAllText(claude, "");
                File.WriteAllText(Path.Combine(folder, "claude.cmd"), "\"%~dp0\\node_modules\\@anthropic-ai\\claude-code\\cli.js\" %*");
                File.WriteAllText(Path.Combine(folder, "codex.cmd"), "\"%~dp0\\node_modules\\@openai\\codex\\bin\\codex.js\" %*");
                // The claude shim resolves to that executable alone, while the codex shim never
                // yields it; ?[0] tolerates a null result.
                Assert.Equal(new[] { claude }, ClaudeCli.Command(Path.Combine(folder, "claude.cmd")));
                Assert.NotEqual(claude, CodexCli.Find(Path.Combine(folder, "codex.cmd"))?[0]);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void DrawingContextGivesEachCommentItsPoint()
        {
            // A comment as SketchController adds one: a point tagged with its number and text.
            Rhino.Host.Start(Path.Combine(Path.GetTempPath(), "crayon-rules-" + Guid.NewGuid().ToString("N")), false);
            var doc = Rhino.RhinoDoc.ActiveDoc;
            var attributes = new Rhino.DocObjects.ObjectAttributes();
            attributes.SetUserString("SketchingTool.Comment", "1");
            attributes.SetUserString("SketchingTool.CommentText", "taller");
            doc.Objects.AddPoint(new Point3d(1, 2, 3), attributes);
            // The single comment point shows up in the second group count only.
            Assert.Equal(new[] { 0, 1 }, RhinoSketchingTool.UI.DrawingContext.GroupCounts(doc));
            // The built context gives the comment its text and its point as [x, y, z].
            Assert.Contains("\"text\":\"taller\",\"point\":[1,2,3]", RhinoSketchingTool.UI.DrawingContext.Build(doc));
        }

        [Fact]
        public void StrokeDabsFinishAStrokeThatStartsWithNoFlow()
        {
            // A pen touching down at zero pressure, with the brush's pressure weight at full, gives
            // the first point a pixel's width and no flow.
            var paint = new StrokePaint { Opacity = 0.8, Hardness = 0.6, PixelsPerUnit = 10, Widths = new[] { 0.1, 0.6 }, Flows = new[] { 0.0, 1.0 } };
            // Building runs as a task with a ten-second limit, so a hang fails the test rather
            // than blocking the run.
            var build = System.Threading.Tasks.Task.Run(() => StrokeDabs.Build(new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0) }, paint, System.Drawing.Color.Black));
            Assert.True(build.Wait(10000));
            Assert.NotNull(build.Result);
        }

        /// <summary>
        /// Parses one streamed JSON line into the map that Transcript.Apply takes.
        /// </summary>
        private static Dictionary<string, object> Line(string json) => Json.Map(Json.Parse(json));
    }
}
