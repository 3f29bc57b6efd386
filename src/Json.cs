/*
 * Reads and writes JSON text as plain .NET objects: objects become Dictionary<string, object>,
 * arrays List<object>, numbers always double, true and false bool, and null null. Parse walks the
 * text with one cursor passed by ref through Value, String, Word and Blank, each moving it past
 * what it consumed. Write turns such a tree back into compact text with no whitespace. Map, List,
 * Text and At let callers walk a parsed tree without type checks, getting empty values in place of
 * missing or mistyped ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Eto.Forms;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.Runtime;
using Point = Rhino.Geometry.Point;
using Color = System.Drawing.Color;

namespace RhinoSketchingTool
{
    static class Json
    {
        /// <summary>
        /// Shared empty results for Map and List, so a missing or mistyped value reads as empty
        /// instead of null.
        /// </summary>
        private static readonly Dictionary<string, object> NoMap = new Dictionary<string, object>();
        private static readonly List<object> NoList = new List<object>();

        public static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? NoMap; }
        public static List<object> List(object value) { return value as List<object> ?? NoList; }
        public static string Text(object value) { return value as string ?? ""; }
        /// <summary>
        /// Gives null for a null map or an absent key, the same as a key whose value is JSON null;
        /// for example Json.Map(root).At("a") gives null when root is a list.
        /// </summary>
        public static object At(this Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        public static object Parse(string text)
        {
            // The text must hold exactly one value plus whitespace; trailing content gives null.
            // Truncated input throws IndexOutOfRangeException from indexing, or
            // ArgumentOutOfRangeException from a cut \u escape, which also become null, so a bad
            // document and the text "null" both return null.
            try { int at = 0; object value = Value(text, ref at); Blank(text, ref at); return at == text.Length ? value : null; }
            catch (FormatException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        private static void Blank(string text, ref int at) { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }

        /// <summary>
        /// Dispatches on the first non-blank character and leaves the cursor just after the value.
        /// Example: [1, "a"] yields a list holding 1.0 and "a".
        /// </summary>
        private static object Value(string text, ref int at)
        {
            Blank(text, ref at);
            char c = text[at];
            if (c == '{')
            {
                var map = new Dictionary<string, object>(); at++; Blank(text, ref at);
                if (text[at] == '}') { at++; return map; }
                while (true)
                {
                    Blank(text, ref at); string key = String(text, ref at); Blank(text, ref at);
                    if (text[at++] != ':') throw new FormatException();
                    // A key repeated in one object keeps its last value, because the indexer
                    // overwrites.
                    map[key] = Value(text, ref at); Blank(text, ref at);
                    char mark = text[at++]; if (mark == '}') return map;
                    if (mark != ',') throw new FormatException();
                }
            }
            if (c == '[')
            {
                var list = new List<object>(); at++; Blank(text, ref at);
                if (text[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(text, ref at)); Blank(text, ref at);
                    char mark = text[at++]; if (mark == ']') return list;
                    if (mark != ',') throw new FormatException();
                }
            }
            if (c == '"') return String(text, ref at);
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            // Any other text is taken as a number: the scan collects the longest run of number
            // characters and lets double.Parse judge it, so -1.5e3 gives -1500 while 1-2 throws
            // FormatException and Parse returns null.
            int begin = at;
            while (at < text.Length && "+-.eE0123456789".IndexOf(text[at]) >= 0) at++;
            if (at == begin) throw new FormatException();
            return double.Parse(text.Substring(begin, at - begin), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Moves past the literal only on a match; otherwise the cursor stays where it was so the
        /// next test can try.
        /// </summary>
        private static bool Word(string text, ref int at, string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length; return true;
        }

        /// <summary>
        /// Starts at the opening quote and leaves the cursor after the closing one. Escapes other
        /// than b, f, n, r, t and u keep the escaped character itself, which covers an escaped
        /// quote, backslash or slash.
        /// </summary>
        private static string String(string text, ref int at)
        {
            if (text[at++] != '"') throw new FormatException();
            var result = new StringBuilder();
            while (true)
            {
                char c = text[at++];
                if (c == '"') return result.ToString();
                if (c != '\\') { result.Append(c); continue; }
                c = text[at++];
                switch (c)
                {
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    // Takes exactly four hex digits; a surrogate pair arrives as two such escapes
                    // and is appended as two chars that join into one character.
                    case 'u': result.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); at += 4; break;
                    default: result.Append(c); break;
                }
            }
        }

        public static string Write(object value)
        {
            var text = new StringBuilder(); Write(text, value); return text.ToString();
        }

        /// <summary>
        /// Picks a form by runtime type in this order: null, string, bool, string-keyed dictionary,
        /// other object sequence, then IFormattable values such as double, written with the
        /// invariant culture so 1.5 never becomes 1,5. Anything else is written as its ToString
        /// text in quotes.
        /// </summary>
        private static void Write(StringBuilder text, object value)
        {
            if (value == null) { text.Append("null"); return; }
            if (value is string) { Write(text, (string)value); return; }
            if (value is bool) { text.Append((bool)value ? "true" : "false"); return; }
            if (value is IDictionary<string, object>)
            {
                text.Append('{'); bool first = true;
                foreach (KeyValuePair<string, object> entry in (IDictionary<string, object>)value)
                {
                    if (!first) text.Append(',');
                    first = false; Write(text, entry.Key); text.Append(':'); Write(text, entry.Value);
                }
                text.Append('}'); return;
            }
            if (value is IEnumerable<object>)
            {
                text.Append('['); bool first = true;
                foreach (object item in (IEnumerable<object>)value)
                {
                    if (!first) text.Append(',');
                    first = false; Write(text, item);
                }
                text.Append(']'); return;
            }
            if (value is IFormattable) { text.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture)); return; }
            Write(text, value.ToString());
        }

        private static void Write(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': case '\f': default:
                        if (c < 32) text.Append("\\u").Append(((int)c).ToString("x4"));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }
    }
}
