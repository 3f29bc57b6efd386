/*
 * Drives the whole program through Start.Run with a line-based script of input commands, then
 * asserts on the text it prints. The commands include page actions, waits, clicks, file-dialog
 * answers and state dumps. The static helpers build pieces of that script: Open selects the agent
 * tab and a provider, Send posts a message and waits, and Full forces a complete state print.
 * States pulls the printed JSON lines back out in order, so index-based asserts depend on how many
 * state commands a script issues and where. The nested Turns and Chats classes hold theories that
 * run once per provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Crayon.Tests
{
    // The agent's jobs from the start, for both providers: through the agent page's actions (its
    // printed state) and through the plain chat with no web view (the panel's dump).
    public static class AgentTests
    {
        /// <summary>
        /// Folder of the test assembly; the attached config file and the provider executables
        /// handed to the locate dialog are taken from here.
        /// </summary>
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Queued before an action that opens a file dialog, so the dialog returns
        /// start.exe.config. That file later shows up as a chip and in the reply's attachment
        /// count.
        /// </summary>
        static readonly string Attach = "file " + Path.Combine(Here, "start.exe.config") + "\n";
        /// <summary>
        /// On turns Crayon on and gives it time to start. Stroke is one pointer down, move and up,
        /// which gives the agent exactly one sketch in one group to report.
        /// </summary>
        const string On = "Crayon\nwait 300\n", Stroke = "down 300 300\nmove 350 320\nup 400 340\nwait 100\n";
        /// <summary>
        /// Sent with pasteImage. The tests only check that it comes back as an image attachment
        /// whose thumbnail is a PNG data URL.
        /// </summary>
        const string Picture = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAEUlEQVR4nGM4YWSEFTEMpAQAmGY4Qb/QtQgAAAAASUVORK5CYII=";

        // A page action, written with ' for ".
        static string Page(string json) => "page agent " + json.Replace('\'', '"') + "\n";

        // The agent tab, the provider chosen and, unless its CLI is missing, signed in.
        static string Open(string provider, bool signIn = true) => "page header {\"type\":\"tab\",\"value\":\"agent\"}\nwait 300\n"
            + Page("{'type':'provider','value':'" + provider + "'}") + "wait 500\n" + (signIn ? Page("{'type':'signin'}") + "wait 1500\n" : "");

        /// <summary>
        /// The default wait leaves room for a whole turn. The long prompt in ChatThroughThePage
        /// passes 400 instead, so the states printed right after it can still catch the reply
        /// streaming.
        /// </summary>
        static string Send(string text, int wait = 1200) => Page("{'type':'send','text':'" + text + "'}") + "wait " + wait + "\n";

        // The page is sent only what changed; choosing the provider again resends everything.
        static string Full(string provider) => Page("{'type':'provider','value':'" + provider + "'}") + "wait 300\nstate agent\n";

        /// <summary>
        /// Every output line starting with { counts as a state, so states[i] is the i-th state
        /// command's print only while no other output line starts with {.
        /// </summary>
        static string[] States(string output) => output.Split('\n').Where(line => line.StartsWith("{")).ToArray();

        // An entry of that kind holding that text and status: "id" starts each entry.
        static string Entry(string kind, string has, string status) => "\"kind\":\"" + kind + "\"((?!\"id\":).)*" + has + "((?!\"id\":).)*\"status\":\"" + status + "\"";

        /// <summary>
        /// Points the provider's CLI path at a file that is never created, so the agent starts with
        /// its CLI missing. For codex this gives CRAYON_CODEX_PATH={folder}/none.exe, with the
        /// {folder} placeholder passed as written.
        /// </summary>
        static string Missing(string provider) => "CRAYON_" + provider.ToUpperInvariant() + "_PATH={folder}/none.exe";

        // Two classes, so that xunit runs them side by side.
        public class Turns
        {
            /// <summary>
            /// Each row gives the provider, the prefix of its request ids, the number of its first
            /// request, the model and effort to choose, and text the final reply must hold.
            /// Answer(n) targets request prefix + (first + n): for claude Answer(1) answers ask_2,
            /// for codex it answers 1.
            /// </summary>
            [Theory]
            [InlineData("claude", "ask_", 1, "opus", "high", "(stand-in-opus, effort high)")]
            [InlineData("codex", "", 0, "stand-in-codex-mini", "low", "stand-in-codex-mini at low effort")]
            public void ChatThroughThePage(string provider, string request, int first, string model, string effort, string reply)
            {
                // The stand-ins number their requests in order.
                string Answer(int n, string decision) => Page("{'type':'answer','request':'" + request + (first + n) + "','decision':'" + decision + "'}") + "wait 1000\n";
                // Order of the script: sign in (state 0), attach and paste (state 1), send the
                // long prompt and print three states while it streams (states 2 to 4). It then
                // sets model, effort and acceptEdits, runs the write prompts and signs out before
                // Full prints the last state. The s.txt approval is request first + 0 and is ended
                // by Stop, so Answer counting starts at 1 with a.txt.
                string output = Start.Run(On + Stroke + Open(provider) + "state agent\n" + Attach + Page("{'type':'attach'}") + "wait 300\n"
                    + Page("{'type':'pasteImage','data':'" + Picture + "'}") + "wait 300\nstate agent\n"
                    + Send(string.Join(" ", Enumerable.Repeat("describe the sketch", 60)), 400) + "state agent\nwait 400\nstate agent\nwait 400\nstate agent\nwait 2000\n"
                    + Page("{'type':'model','value':'" + model + "'}") + Page("{'type':'effort','value':'" + effort + "'}")
                    + Page("{'type':'mode','value':'acceptEdits'}") + "wait 300\n" + Send("write m.txt") + Page("{'type':'mode','value':'default'}")
                    + Send("write s.txt") + Page("{'type':'stop'}") + "wait 1000\n" + Send("write a.txt") + Answer(1, "deny")
                    + Send("write b.txt") + Answer(2, "allow") + Send("write c.txt") + Answer(3, "always") + Send("write d.txt")
                    + Page("{'type':'signout'}") + "wait 2000\n" + Full(provider), "--rhinomcp enabled");
                string[] states = States(output);
                // State 0 is printed right after sign-in; with RhinoMCP enabled there is no MCP
                // message and nothing is missing.
                Assert.Contains("\"mcpMessage\":\"\",\"mcpMissing\":false", states[0]);
                Assert.Contains("\"signedIn\":true", states[0]);
                // [^\\]]* keeps the match inside the attachments list, which must hold an image
                // entry with a PNG data URL thumbnail.
                Assert.Matches("\"attachments\":\\[\\{[^\\]]*\"image\":true,\"thumb\":\"data:image/png", states[1]);
                // The 60-fold prompt with a 400 wait makes at least one of the next three states
                // see the reply still streaming.
                Assert.Contains(states.Skip(2).Take(3), state => state.Contains("\"streaming\":true"));
                string last = states.Last();
                // Chips of the long prompt's message: first the group holding the stroke, then the
                // attached config file.
                Assert.Contains("\"chips\":[{\"kind\":\"sketch\",\"label\":\"Group 1\"},{\"kind\":\"file\",\"label\":\"start.exe.config\"}", last);
                Assert.Contains("holds 1 sketch in 1 group", last);
                // codex's reply names the attached files, including the pasted picture's generated
                // name, while claude's only counts them.
                Assert.Matches(provider == "codex" ? "2 files attached \\(start.exe.config, pasted-[^)]*\\), 1 picture" : "2 files attached, 1 picture", last);
                // Hiding used groups is on by default: the turn's group leaves the context.
                Assert.Contains("\"contextSketchGroups\":0", last);
                // The model and effort chosen mid-script are still the ones in the final state
                // after sign-out.
                Assert.Contains("\"chosen\":\"" + model + "\",\"effort\":\"" + effort + "\"", last);
                Assert.Contains(reply, last);
                // Accepting edits, m.txt is written without asking; then each answer does its part.
                Assert.Matches(Entry("tool", "m.txt", "done") + "((?!\"kind\":\"ask\").)*\"text\":\"write s.txt\"", last);
                // Stop during the s.txt approval leaves its tool stopped, its approval cancelled
                // and a Stopped. notice, as the next two asserts also check.
                Assert.Matches(Entry("tool", "s.txt", "stopped"), last);
                Assert.Matches(Entry("ask", "s.txt", "cancelled"), last);
                Assert.Contains("\"text\":\"Stopped.\"", last);
                // Denied, the a.txt tool call ends in error rather than being left unfinished.
                Assert.Matches(Entry("tool", "a.txt", "error"), last);
                Assert.Matches(Entry("ask", "a.txt", "denied"), last);
                Assert.Matches(Entry("ask", "b.txt", "allowed"), last);
                // An always answer is recorded on the approval as allowed, the same as a plain
                // allow.
                Assert.Matches(Entry("ask", "c.txt", "allowed"), last);
                // Allowed for the chat: d.txt is written without asking.
                Assert.Matches(Entry("tool", "d.txt", "done"), last);
                // Exactly four approvals, for s, a, b and c. m.txt ran under acceptEdits and d.txt
                // under the chat-wide allow, so neither asked.
                Assert.Equal(4, Regex.Matches(last, "\"kind\":\"ask\"").Count);
                Assert.Contains("\"signedIn\":false", last);
                Assert.Contains("Signed out of", last);
            }

            /// <summary>
            /// Each row starts RhinoMCP unusable in a different way, with its own provider, and
            /// expects that case's message in the first state.
            /// </summary>
            [Theory]
            [InlineData("missing", "claude", "\"mcpMessage\":\"Install RhinoMCP")]
            [InlineData("disabled", "codex", "\"mcpMessage\":\"RhinoMCP is disabled")]
            public void RhinoMcpMessageInstallAndRetry(string option, string provider, string message)
            {
                // Installed and enabled in Rhino meanwhile, Retry connects it.
                string output = Start.Run(On + Stroke + Open(provider) + "state agent\n" + Page("{'type':'mcpInstall'}") + "wait 300\nrhinomcp enabled\n"
                    + Page("{'type':'mcpRetry'}") + "wait 2000\n" + Send("which objects are in the model", 2000) + Full(provider), "--rhinomcp " + option);
                // mcpInstall must open the package manager, which prints PackageManager. rhinomcp
                // enabled then makes RhinoMCP available before mcpRetry, so the following prompt
                // can use it.
                string[] states = States(output);
                Assert.Contains(message, states[0]);
                Assert.Contains("PackageManager", output);
                string last = states.Last();
                Assert.Contains("\"mcpMessage\":\"\",\"mcpMissing\":false", last);
                // The object question leads to a finished list_objects tool call, and the reply
                // counts the one object drawn by Stroke.
                Assert.Matches(Entry("tool", "list_objects", "done"), last);
                Assert.Contains("RhinoMCP lists 1 object", last);
            }
        }

        public class Chats
        {
            /// <summary>
            /// Each row gives the provider and the label the agent uses when it reports the located
            /// CLI.
            /// </summary>
            [Theory]
            [InlineData("claude", "Claude Code")]
            [InlineData("codex", "Codex")]
            public void LocatedCliNewChatHistoryAndReopening(string provider, string label)
            {
                // The CLI is found through the file dialog, and hiding used groups is turned off on the
                // layers tab: the first group stays in the context.
                string output = Start.Run(On + "page header {\"type\":\"tab\",\"value\":\"layers\"}\nwait 300\npage body {\"type\":\"hideUsed\"}\nwait 300\n"
                    + Stroke + Open(provider, false) + "state agent\nfile " + Path.Combine(Here, provider + ".exe") + "\n" + Page("{'type':'locate'}") + "wait 1500\n"
                    + Page("{'type':'signin'}") + "wait 1500\n" + Send("first about a chair") + Page("{'type':'new'}") + "wait 500\n" + Send("second about a table")
                    + Page("{'type':'history','value':'open'}") + "wait 300\nstate agent\n", "", line => !line.Contains("\"historyOpen\":true") ? null
                        : Page("{'type':'open','value':'" + Regex.Match(line, "\\{\"id\":\"([^\"]+)\",\"title\":\"first about a chair\"").Groups[1].Value + "'}")
                        + "wait 2000\n" + Send("third") + Full(provider), Missing(provider));
                string[] states = States(output);
                // State 0 is printed before locating, while the CLI path still leads to none.exe.
                Assert.Contains("\"missing\":true", states[0]);
                string listed = states.First(state => state.Contains("\"historyOpen\":true"));
                // The history lists the newer chat first, each titled by its first message.
                Assert.Matches("\"history\":\\[\\{\"id\":\"[^\"]+\",\"title\":\"second about a table\"[^\\]]*\"title\":\"first about a chair\"", listed);
                string last = states.Last();
                Assert.Contains("\"missing\":false,\"signedIn\":true", last);
                Assert.Contains("Using " + label + " at ", last);
                // The reopened chat shows its own first message, with time and chips.
                Assert.Matches("\"text\":\"first about a chair\",\"time\":\\d+,\"chips\":\\[[^\\]]*\\],\"id\":-", last);
                // The second chat's message does not leak into the reopened one.
                Assert.DoesNotContain("second about a table\",\"time", last);
                // Both replies in the reopened chat, to the first message and to third, count one
                // sketch in one group. With hiding used groups off, the group used by the first
                // turn is still in context for the later one.
                Assert.Equal(2, Regex.Matches(last, "holds 1 sketch in 1 group").Count);
                // Only codex's reply numbers turns; reopening resumes the thread, so third is turn
                // 2.
                if (provider == "codex") Assert.Contains("Turn 2 of", last);
            }

            /// <summary>
            /// Each row gives provider, label, account name, the model and mode menu texts,
            /// expected reply text and the other provider's label.
            /// </summary>
            [Theory]
            [InlineData("claude", "Claude Code", "Claude", "Opus", "Edit files automatically", "(stand-in-opus, effort low)", "Codex")]
            [InlineData("codex", "Codex", "ChatGPT", "Stand-in Codex Mini", "Edit workspace files", "stand-in-codex-mini at low effort", "Claude Code")]
            public void PlainChatWithoutWebView(string provider, string label, string account, string model, string mode, string reply, string other)
            {
                // Types into the chat box, presses Return and waits for the turn.
                string Type(string text) => "type " + text + "\nkey Return\nwait 1200\n";
                // With --no-webview, clicks hit native controls by their text, and each panel
                // command dumps the control tree starting with SketchPanel. There are three dumps:
                // before locating, after switching to the other provider and back with the ⋯ menu
                // open, and at the end after sign-out and two new chats.
                string output = Start.Run(On + Stroke + "click Agent\nwait 300\nclick " + label + "\nwait 500\npanel\nfile " + Path.Combine(Here, provider + ".exe")
                    + "\nclick Locate " + label + "...\nwait 1500\nclick ⋯\nclick Sign in to " + account + "...\nwait 1500\n" + Attach + "click +\nwait 300\n"
                    + Type("write s.txt") + "click Stop\nwait 1000\n" + Type("write a.txt") + "click Deny\nwait 1000\n" + Type("write b.txt") + "click Allow\nwait 1000\n"
                    + Type("write c.txt") + "click For chat\nwait 1000\n" + "click " + model + "\nclick Effort: Low\nclick ⋯\nclick " + mode + "\nwait 300\n"
                    + Type("write m.txt") + "click " + other + "\nwait 500\nclick " + label + "\nwait 1500\nclick ⋯\npanel\nkey Escape\nclick ⋯\nclick Sign out\nwait 2000\nclick New\nwait 500\nclick New\nwait 500\n"
                    + "click Open Package Manager\nclick Retry RhinoMCP\nwait 300\npanel\n", "--no-webview", null, Missing(provider));
                // second and third are where the second and last dumps start; they split the
                // output into the missing-CLI part, the chat part and the part after sign-out.
                int second = output.IndexOf("SketchPanel", output.IndexOf("SketchPanel") + 1), third = output.LastIndexOf("SketchPanel");
                string missing = output.Substring(0, second), chat = output.Substring(second, third - second), after = output.Substring(third);
                Assert.Contains("Label \"" + label + " was not found on this computer.\"", missing);
                Assert.Contains("Label \"Using " + label + " at ", chat);
                // The dump writes the message's line breaks as \n. The stopped s.txt approval
                // reads No longer needed, followed by the Stopped. notice.
                Assert.Matches("Label \"write s.txt\\\\n\\\\nAttached: start.exe.config\"[\\s\\S]*No longer needed[\\s\\S]*Label \"Stopped.\"", chat);
                // Listed again after the other provider, the answered approvals show their answers.
                Assert.Matches("write a.txt\"[\\s\\S]*Label \"Denied\"[\\s\\S]*write b.txt\"[\\s\\S]*Label \"Allowed\"[\\s\\S]*write c.txt\"[\\s\\S]*Label \"Allowed\"", chat);
                // No approval is still pending, so no Allow button is left.
                Assert.DoesNotContain("Button \"Allow\"", chat);
                Assert.Contains("holds 1 sketch in 1 group", chat);
                // m.txt, written without asking under the chosen mode, is shown with a check mark.
                Assert.Matches("Label \"✓ [^\\n]*m.txt", chat);
                Assert.Contains(reply, chat);
                // The chosen model and effort show in their drop-downs. Because ⋯ was open during
                // this dump, the chosen mode appears checked in its menu.
                Assert.Contains("DropDown \"" + model + "\" of", chat);
                Assert.Contains("DropDown \"Effort: Low\" of", chat);
                Assert.Contains("ButtonMenuItem \"✓ " + mode + "\"", chat);
                // Signed out, and a new chat shows only the welcome, again after another new chat.
                Assert.Contains("Label \"Signed out\"", after);
                Assert.Contains("Button \"Sign in to " + account + "...\"", after);
                // None of the earlier write messages survive into the new chat.
                Assert.DoesNotContain("write", after);
                Assert.Contains("PackageManager", output);
            }
        }
    }
}
