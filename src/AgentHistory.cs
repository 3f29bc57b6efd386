/*
 * Keeps saved conversations as one JSON file each under the user's application data folder.
 * SavedChat is the in-memory form. Save turns it into a dictionary, writes it through Json.Write
 * and moves it into place. Load reads a file back and rejects it when its stored id differs from
 * the file name. List builds a newest-first summary of every file Load accepts and caches it in a
 * static field; each Save clears that field, so the next List reads the folder again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RhinoSketchingTool
{
    /// <summary>One saved conversation, as it is kept on disk.</summary>
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
    internal sealed class SavedChat
    {
        public string Id = string.Empty;

        /// <summary>
        /// Load turns any stored value other than "codex" into "claude", so this field holds one of
        /// those two strings after a load.
        /// </summary>
        public string Provider = "claude";

        public string SessionId = string.Empty;

        public string Title = string.Empty;

        /// <summary>
        /// Milliseconds since the Unix epoch, as Now gives them; List sorts the summaries by this
        /// value, newest first.
        /// </summary>
        public long Updated;

        public List<Dictionary<string, object>> Entries = new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Saved conversations, one JSON file each.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleType")]
    internal static class ChatHistory
    {
        public static string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Crayon", "history");

        /// <summary>
        /// Cached summaries for List. Null means they are stale; Save sets it to null and the next
        /// List rebuilds it from disk.
        /// </summary>
        private static List<Dictionary<string, object>> listed;

        /// <summary>Milliseconds since the Unix epoch.</summary>
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>A new identifier; the date keeps the folder sorted by creation by eye.</summary>
        public static string NewId()
        {
            // The result is the 15-character UTC stamp, a hyphen and six hex digits of a GUID, 22
            // characters in all, so it always passes Valid.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Ids become file names, so only 1 to 64 letters, digits and hyphens are accepted; dots,
        /// slashes and other separators cannot reach Path.Combine.
        /// </summary>
        private static bool Valid(string id)
        {
            return !string.IsNullOrEmpty(id) && Regex.IsMatch(id, "^[A-Za-z0-9-]{1,64}$");
        }

        /// <summary>The first asked thing, shortened; what a conversation is called in the list.</summary>
        public static string Title(IEnumerable<Dictionary<string, object>> entries)
        {
            // Only the first entry whose kind is "user" names the conversation; with none, the
            // title falls back to "Conversation".
            Dictionary<string, object> first = entries.FirstOrDefault(entry => Json.Text(Json.At(entry, "kind")) == "user");
            string text = first == null ? string.Empty : Json.Text(Json.At(first, "text"));
            // Drops the attachment list that ChatAttachment.Display appends after a blank line, so
            // file names never become the title.
            int attach = text.IndexOf("\n\nAttached: ", StringComparison.Ordinal);
            if (attach >= 0)
            {
                text = text.Substring(0, attach);
            }

            // Splitting with a null separator breaks on any whitespace, so runs collapse: "
            // Make\n the   roof " becomes "Make the roof".
            text = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (text.Length == 0)
            {
                text = "Conversation";
            }

            // A 100-character text keeps its first 79 characters, trimmed at the end, plus an
            // ellipsis, so a title is never longer than 80 characters.
            return text.Length > 80 ? text.Substring(0, 79).TrimEnd() + "…" : text;
        }

        /// <summary>Writes to one file first and moves it into place, so a crash mid-write cannot lose a history.</summary>
        public static void Save(SavedChat chat)
        {
            // A null chat or an invalid id writes nothing and also leaves the cached list
            // untouched.
            if (chat == null || !Valid(chat.Id))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Folder);
                Dictionary<string, object> document = new Dictionary<string, object>
                {
                    ["id"] = chat.Id,
                    ["provider"] = chat.Provider,
                    ["sessionId"] = chat.SessionId ?? string.Empty,
                    ["title"] = chat.Title,
                    ["updated"] = chat.Updated,
                    ["entries"] = chat.Entries.Cast<object>().ToList(),
                };
                string path = Path.Combine(Folder, chat.Id + ".json");
                string temp = path + ".tmp";
                // The complete text goes to a ".tmp" file beside the target, so the existing file
                // stays whole until the swap below.
                File.WriteAllText(temp, Json.Write(document));
                if (File.Exists(path))
                {
                    // File.Replace overwrites the old file with the temporary one and removes the
                    // temporary file; no backup copy is kept.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch (Exception)
            {
            }

            // Runs even when the write failed, because all exceptions above are swallowed; the
            // next List then reflects whatever is actually on disk.
            listed = null;
        }

        public static SavedChat Load(string id)
        {
            if (!Valid(id))
            {
                return null;
            }

            string path = Path.Combine(Folder, id + ".json");
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                Dictionary<string, object> document = Json.Map(Json.Parse(File.ReadAllText(path)));
                // A file whose stored id does not match the requested one is treated as missing.
                if (Json.Text(Json.At(document, "id")) != id)
                {
                    return null;
                }

                return new SavedChat
                {
                    Id = id,
                    Provider = Json.Text(Json.At(document, "provider")) == "codex" ? "codex" : "claude",
                    SessionId = Json.Text(Json.At(document, "sessionId")),
                    Title = Json.Text(Json.At(document, "title")),
                    Updated = Json.At(document, "updated") is double at ? (long)at : 0,
                    Entries = Json.List(Json.At(document, "entries")).Select(Json.Map).Where(entry => entry.Count > 0).ToList(),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a fresh list on each call, but its items are the same cached dictionaries until
        /// the next Save clears the cache.
        /// </summary>
        public static List<object> List()
        {
            if (listed == null)
            {
                listed = new List<Dictionary<string, object>>();
                try
                {
                    if (Directory.Exists(Folder))
                    {
                        foreach (string file in Directory.GetFiles(Folder, "*.json"))
                        {
                            // The file name is passed to Load as the id, so files whose names fail
                            // Valid, or whose contents name a different id, are skipped.
                            SavedChat chat = Load(Path.GetFileNameWithoutExtension(file));
                            if (chat != null)
                            {
                                listed.Add(new Dictionary<string, object>
                                {
                                    ["id"] = chat.Id,
                                    ["title"] = chat.Title,
                                    ["updated"] = chat.Updated,
                                });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Updated is always stored as long here, so the fallback to 0 is only a guard;
                // equal stamps keep folder order.
                listed = listed.OrderByDescending(item => item["updated"] is long at ? at : 0).ToList();
            }

            return listed.Cast<object>().ToList();
        }
    }
}
