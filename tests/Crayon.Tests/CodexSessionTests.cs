/*
 * Exercises CodexSession against the codex.exe beside the test assembly, found through
 * CodexCli.Find. Each test gets a new CODEX_HOME and work folder under its own temp folder, and
 * most sign in first through SignIn. Progress happens only inside Poll, which Until calls every 5
 * ms for up to 30 seconds; a timeout fails with the text of every notice. TurnCompleted records
 * each turn's result in ended. Tests reset ended to null before each turn whose end they wait for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RhinoSketchingTool;
using Xunit;

namespace Crayon.Tests
{
    // CodexSession driving stubs/codex, the stand-in for `codex app-server`, found through
    // CodexCli as Agent finds it. Each test keeps the stand-in's sign-in and threads in its own
    // CODEX_HOME.
    public class CodexSessionTests : IDisposable
    {
        /// <summary>
        /// Appended to the prompt: two sketches, one sketch group, one comment reading taller and
        /// one comment group, all of which the reply counts back.
        /// </summary>
        const string Context = "\n\n<crayon_drawing_context>\n{\"sketchGroups\":[{\"id\":1}],\"commentGroups\":[{\"id\":2}],\"sketches\":[{\"id\":\"a\"},{\"id\":\"b\"}],\"comments\":[{\"text\":\"taller\"}]}\n</crayon_drawing_context>";
        readonly string folder = Path.Combine(Path.GetTempPath(), "crayon-codex-" + Guid.NewGuid().ToString("N"));
        readonly CodexSession session;
        bool? ended;

        public CodexSessionTests()
        {
            Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(folder, "home"));
            var stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "codex.exe");
            // Edits land in the work subfolder, which
            // EditsAskFirstUnlessTheModeAllowsWorkspaceWrites checks.
            session = new CodexSession(() => new Launch { Command = CodexCli.Find(stub), Folder = Path.Combine(folder, "work"), SystemPrompt = "Crayon" });
            session.TurnCompleted += success => ended = success;
        }

        public void Dispose()
        {
            session.Close();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TurnStreamsTheReplyComputedFromThePromptAndEnds()
        {
            SignIn();
            var picture = Path.Combine(folder, "chair.png");
            // Only the first four bytes of a PNG signature; the reply later counts this file as 1
            // picture.
            File.WriteAllBytes(picture, new byte[] { 137, 80, 78, 71 });
            Assert.True(session.Send("Make the chair taller", new[] { new ChatAttachment(picture) }, Context));
            // The transcript shows the prompt plus an Attached line naming the file, but not the
            // drawing context.
            Assert.Equal("Make the chair taller\n\nAttached: chair.png", session.Transcript.Entries.OfType<UserMessage>().Single().Text);
            Until(() => session.Transcript.Entries.OfType<AssistantText>().Any(text => text.Streaming && text.Text.Length > 0));
            // While the reply streams, the status is anything but idle.
            Assert.NotEqual("idle", session.Status);
            Until(() => ended != null);
            Assert.True(ended);
            Assert.Equal("idle", session.Status);
            var reply = session.Transcript.Entries.OfType<AssistantText>().Single();
            Assert.False(reply.Streaming);
            Assert.Contains("“Make the chair taller”", reply.Text);
            Assert.Contains("2 sketches in 1 group and 1 comment in 1 group (“taller”)", reply.Text);
            Assert.Contains("1 file attached (chair.png), 1 picture", reply.Text);
            // With nothing chosen, the reply reports turn 1 of the session's thread id, the
            // default model and medium effort.
            Assert.Contains("Turn 1 of " + session.ConversationId + ", answered by stand-in-codex at medium effort", reply.Text);
        }

        [Fact]
        public void CommandRunsWhenAllowedAndNotWhenDenied()
        {
            SignIn();
            // Command sends, answers the one approval and returns the last tool call, here the
            // allowed echo.
            Assert.Equal("done", Command("run `echo drawn`", "allow").Status);
            var denied = Command("run `echo skipped`", "deny");
            Assert.Equal("error", denied.Status);
            var approvals = session.Transcript.Entries.OfType<Approval>().ToList();
            // Approvals keep their order, the allowed one first.
            Assert.Equal(new[] { "allowed", "denied" }, approvals.Select(approval => approval.Status));
            Assert.Contains("echo skipped", approvals[1].Description);
            // The allowed command's output, trailing newline included, becomes the first tool
            // call's result.
            Assert.Equal("drawn\n", session.Transcript.Entries.OfType<ToolCall>().First().Result);
            Assert.Contains("You declined `echo skipped`", session.Transcript.Entries.OfType<AssistantText>().Last().Text);
        }

        [Fact]
        public void AlwaysLetsTheSameCommandRunUnaskedLater()
        {
            SignIn();
            // The identical command is sent again next, with no answer given.
            Command("run `echo again`", "always");
            ended = null;
            Assert.True(session.Send("run `echo again`"));
            Until(() => ended != null);
            // Still only the first turn's approval, because always covers the same command; the
            // second run completes unasked.
            Assert.Single(session.Transcript.Entries.OfType<Approval>());
            Assert.Equal("done", session.Transcript.Entries.OfType<ToolCall>().Last().Status);
        }

        [Fact]
        public void EditsAskFirstUnlessTheModeAllowsWorkspaceWrites()
        {
            SignIn();
            session.Send("write first.txt");
            Until(() => session.Status == "waiting");
            // A file write asks under the Edit files tool name while the default mode is on.
            Assert.Equal("Edit files", session.Transcript.Entries.OfType<Approval>().Single().ToolName);
            session.Answer(session.Transcript.Entries.OfType<Approval>().Single().RequestId, "allow");
            Until(() => ended != null);
            ended = null;
            // acceptEdits lets the next write through with no approval, so both files end up in
            // the work folder.
            session.SetMode("acceptEdits");
            session.Send("write second.txt");
            Until(() => ended != null);
            Assert.Single(session.Transcript.Entries.OfType<Approval>());
            Assert.True(File.Exists(Path.Combine(folder, "work", "first.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "work", "second.txt")));
        }

        [Fact]
        public void InterruptStopsTheTurn()
        {
            SignIn();
            // The sleep never starts, because Interrupt comes while its approval is still pending.
            session.Send("run `sleep 30`");
            Until(() => session.Status == "waiting");
            session.Interrupt();
            Assert.Equal("stopping", session.Status);
            Until(() => ended != null);
            Assert.False(ended);
            Assert.Equal("idle", session.Status);
            Assert.Equal("cancelled", session.Transcript.Entries.OfType<Approval>().Single().Status);
            // Besides the cancelled approval, the pending tool call is marked stopped.
            Assert.Equal("stopped", session.Transcript.Entries.OfType<ToolCall>().Single().Status);
            Assert.Equal("Stopped.", session.Transcript.Entries.OfType<Notice>().Last().Text);
        }

        [Fact]
        public void ChosenModelAndEffortReachTheTurn()
        {
            SignIn();
            // The model list arrives some time after sign-in, with default first.
            Until(() => session.Models.Count > 0);
            Assert.Equal(new[] { "default", "stand-in-codex", "stand-in-codex-mini" }, session.Models.Select(model => model.Value));
            session.SetModel("stand-in-codex-mini");
            session.SetEffort("low");
            session.Send("Which model?");
            Until(() => ended != null);
            Assert.Contains("answered by stand-in-codex-mini at low effort", session.Transcript.Entries.OfType<AssistantText>().Single().Text);
        }

        [Fact]
        public void ReopenedChatResumesItsThread()
        {
            SignIn();
            session.Send("first");
            Until(() => ended != null);
            var thread = session.ConversationId;
            ended = null;
            // Resuming the thread just used keeps its id. The transcript then holds only the
            // second turn's reply, which counts turn 2.
            session.Resume(thread);
            session.Send("second");
            Until(() => ended != null);
            Assert.Equal(thread, session.ConversationId);
            Assert.Contains("Turn 2 of " + thread, session.Transcript.Entries.OfType<AssistantText>().Single().Text);
        }

        [Fact]
        public void SignInAndOut()
        {
            // Warm starts the session without signing in, and the account soon reads signed out
            // rather than unknown.
            session.Warm();
            Until(() => session.Account.SignedIn == false);
            // A turn sent while signed out ends with false and a not signed in notice.
            session.Send("Hello");
            Until(() => ended != null);
            Assert.False(ended);
            Assert.Contains("not signed in", session.Transcript.Entries.OfType<Notice>().Last().Text);
            SignIn();
            // The account's email is the current user name at localhost.
            Assert.Equal(Environment.UserName + "@localhost", session.Account.Email);
            session.SignOut();
            Until(() => session.Account.SignedIn == false);
            // Signing out clears the conversation id.
            Assert.Equal("", session.ConversationId);
            Assert.Equal("Signed out of Codex.", session.Transcript.Entries.OfType<Notice>().Last().Text);
        }

        void SignIn()
        {
            session.SignIn();
            // Waiting for SigningIn to clear as well, so no test starts while sign-in is still
            // finishing.
            Until(() => session.Account.SignedIn == true && !session.SigningIn);
        }

        // Sends the prompt, answers its one command approval and waits for the turn's end.
        ToolCall Command(string prompt, string decision)
        {
            ended = null;
            Assert.True(session.Send(prompt));
            Until(() => session.Status == "waiting");
            // Takes the last approval, since earlier turns may have left their own.
            session.Answer(session.Transcript.Entries.OfType<Approval>().Last().RequestId, decision);
            Until(() => ended != null);
            return session.Transcript.Entries.OfType<ToolCall>().Last();
        }

        void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 30) { session.Poll(); Thread.Sleep(5); }
            // Checks once more after the loop so a timeout fails with all notices as its message.
            Assert.True(done(), string.Join("\n", session.Transcript.Entries.OfType<Notice>().Select(notice => notice.Text)));
        }
    }
}
