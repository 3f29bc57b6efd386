/*
 * Exercises ChatSession directly against the claude.exe beside the test assembly, without the
 * program's UI. The constructor points CRAYON_CLAUDE_PATH at that file and gives each test a new
 * CLAUDE_CONFIG_DIR under its own temp folder. It then signs in and waits; Dispose closes the
 * session and deletes the folder. Nothing advances by itself: Until keeps calling Poll, which
 * drives the session, and fails after 30 seconds. TurnCompleted stores each turn's outcome in
 * completed, which stays null until a turn ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using RhinoSketchingTool;
using Xunit;

namespace Crayon.Tests
{
    // ChatSession against stubs/claude, the stand-in CLI, found through CRAYON_CLAUDE_PATH as
    // Agent finds it. Each test signs in to a fresh account folder of its own.
    public sealed class ChatSessionTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "crayon-chat-" + Guid.NewGuid().ToString("N"));
        readonly ChatSession session;
        bool? completed;

        public ChatSessionTests()
        {
            // These variables are process-wide; xunit runs one class's tests one at a time, and
            // each constructor sets them afresh.
            Environment.SetEnvironmentVariable("CRAYON_CLAUDE_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claude.exe"));
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(folder, "account"));
            session = new ChatSession(() => Prepare(""));
            session.TurnCompleted += success => completed = success;
            session.SignIn();
            Until(() => session.Account.SignedIn == true);
        }

        public void Dispose()
        {
            session.Close();
            Directory.Delete(folder, true);
        }

        // As Agent.Prepare does: the chosen path, else CRAYON_CLAUDE_PATH, else a search.
        Launch Prepare(string chosen)
        {
            // With no CLI found, the install hint becomes a LaunchException. AMissingCliIsReported
            // takes this path with a file that is never created.
            var command = ClaudeCli.Find(chosen) ?? throw new LaunchException(ClaudeCli.InstallHint);
            // The session works in the test's folder, where written files are checked, and
            // AskUserQuestion is kept from the CLI.
            return new Launch { Command = command, Folder = folder, DisallowedTools = { "AskUserQuestion" } };
        }

        void Until(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            // Poll runs between checks; past the deadline Assert.True fails the test with timed
            // out.
            while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out"); session.Poll(); Thread.Sleep(5); }
        }

        [Fact]
        public void ATurnStreamsItsReplyIntoTheTranscriptAndEnds()
        {
            // The context holds two sketches, one sketch group, one comment and one comment group,
            // and the reply repeats them as 2 sketches in 1 group and 1 comment.
            const string context = "\n\n<crayon_drawing_context>\n{\"sketches\":[{},{}],\"sketchGroups\":[{}],\"comments\":[{}],\"commentGroups\":[{}]}\n</crayon_drawing_context>";
            Assert.True(session.Send("draw a red box", null, context));
            // Send returns at once with status starting; the reply only arrives through later Poll
            // calls.
            Assert.Equal("starting", session.Status);
            Until(() => session.Transcript.Entries.OfType<AssistantText>().Any(text => text.Streaming && text.Text.Length > 0));
            Until(() => completed != null);
            Assert.True(completed);
            Assert.Equal("idle", session.Status);
            var reply = session.Transcript.Entries.OfType<AssistantText>().Single();
            Assert.False(reply.Streaming);
            Assert.Contains("\"draw a red box\"", reply.Text);
            Assert.Contains("2 sketches in 1 group and 1 comment", reply.Text);
            Assert.NotEmpty(session.ConversationId);
        }

        [Theory]
        [InlineData("allow", "allowed", "done")]
        [InlineData("deny", "denied", "error")]
        public void AnApprovalDecidesWhetherTheToolRuns(string decision, string answered, string outcome)
        {
            // write notes.txt makes the CLI ask for approval, which leaves the status waiting.
            Assert.True(session.Send("write notes.txt"));
            Until(() => session.Status == "waiting");
            var approval = session.Transcript.Entries.OfType<Approval>().Single();
            session.Answer(approval.RequestId, decision);
            // The approval's status is already updated when Answer returns, before any further
            // Poll.
            Assert.Equal(answered, approval.Status);
            Until(() => completed != null);
            Assert.Equal(outcome, session.Transcript.Entries.OfType<ToolCall>().Single().Status);
            // notes.txt appears in the session's folder only when the write was allowed.
            Assert.Equal(decision == "allow", File.Exists(Path.Combine(folder, "notes.txt")));
        }

        [Fact]
        public void AnInterruptStopsTheTurn()
        {
            Assert.True(session.Send("write notes.txt"));
            Until(() => session.Status == "waiting");
            // Interrupting while an approval is pending sets stopping at once. The turn then ends
            // with false, the approval cancelled and nothing written.
            session.Interrupt();
            Assert.Equal("stopping", session.Status);
            Until(() => completed != null);
            Assert.False(completed);
            Assert.Equal("idle", session.Status);
            Assert.Equal("Stopped.", session.Transcript.Entries.OfType<Notice>().Last().Text);
            Assert.Equal("cancelled", session.Transcript.Entries.OfType<Approval>().Single().Status);
            Assert.False(File.Exists(Path.Combine(folder, "notes.txt")));
        }

        [Fact]
        public void AMissingCliIsReported()
        {
            // A separate session that never signed in, whose Send fails at once and leaves a
            // single error notice.
            var missing = new ChatSession(() => Prepare(Path.Combine(folder, "claude.exe")));
            Assert.False(missing.Send("hello"));
            Assert.True(missing.MissingCli);
            Assert.Equal("idle", missing.Status);
            Assert.True(missing.Transcript.Entries.OfType<Notice>().Single().Error);
        }
    }
}
