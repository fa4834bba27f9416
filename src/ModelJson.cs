/*
 * Turns JSON text into plain .NET objects by recursive descent. Parse starts a single cursor at
 * zero and passes it by reference to Value, which reads one value and calls itself for each member
 * or element. String, Word and Skip advance that same cursor. Each helper leaves the position just
 * past what it consumed, so the next step starts there. Any structural error stops at once with an
 * IOException, most of them carrying the position reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CraftSettings
{
    /// <summary>
    /// Reads the JSON chunk of a GLB: objects become Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers double, and true/false/null bool and null. Malformed text throws
    /// an IOException like the loader's other errors.
    /// </summary>
    public static class ModelJson
    {
        public static Dictionary<string, object> Parse(string text)
        {
            int at = 0;
            // The chunk is padded with spaces, so only white space may follow the root object.
            Dictionary<string, object> root = Value(text, ref at) as Dictionary<string, object>;
            // Value returns a list, string, boxed number, boxed bool or null for any other root,
            // and the as-cast turns each of those into null, so only an object passes.
            if (root == null) throw new IOException("GLB JSON root is not an object");
            Skip(text, ref at); if (at != text.Length) throw new IOException("Invalid GLB JSON at " + at);
            return root;
        }

        /// <summary>
        /// Only space, tab, line feed and carriage return are skipped; any other character stops
        /// the skip and is then judged by the caller.
        /// </summary>
        static void Skip(string text, ref int at) { while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++; }

        static object Value(string text, ref int at)
        {
            Skip(text, ref at);
            if (at >= text.Length) throw new IOException("Truncated GLB JSON");
            char c = text[at];
            if (c == '{')
            {
                var map = new Dictionary<string, object>(); at++; Skip(text, ref at);
                // An empty object is handled before the loop because the loop demands a quoted key
                // first; so "{ }" gives an empty map, while a trailing comma as in {"a":1,} fails
                // where the key should start.
                if (at < text.Length && text[at] == '}') { at++; return map; }
                while (true)
                {
                    Skip(text, ref at); if (at >= text.Length || text[at] != '"') throw new IOException("Invalid GLB JSON at " + at);
                    string key = String(text, ref at); Skip(text, ref at);
                    if (at >= text.Length || text[at] != ':') throw new IOException("Invalid GLB JSON at " + at);
                    // A repeated key overwrites the earlier value through the indexer, so the last
                    // one wins instead of throwing as Add would.
                    at++; map[key] = Value(text, ref at); Skip(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == '}') { at++; return map; }
                    throw new IOException("Invalid GLB JSON at " + at);
                }
            }
            if (c == '[')
            {
                var list = new List<object>(); at++; Skip(text, ref at);
                if (at < text.Length && text[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(text, ref at)); Skip(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == ']') { at++; return list; }
                    throw new IOException("Invalid GLB JSON at " + at);
                }
            }
            if (c == '"') return String(text, ref at);
            // Word compares only the word's length, so "trueX" yields true and leaves the cursor
            // on X, where the caller's next separator check fails.
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            int start = at;
            if (at < text.Length && text[at] == '-') at++;
            while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.' || text[at] == 'e' || text[at] == 'E' || text[at] == '+' || text[at] == '-')) at++;
            double number;
            if (at == start || !double.TryParse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new IOException("Invalid GLB JSON at " + start);
            return number;
        }

        static bool Word(string text, ref int at, string word)
        {
            // CompareOrdinal compares at most what remains of text, so near the end a shorter tail
            // such as "tru" compares unequal instead of throwing.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length; return true;
        }

        static string String(string text, ref int at)
        {
            // Called with the cursor on the opening quote, which this step skips; on success the
            // cursor ends just past the closing quote.
            var result = new StringBuilder(); at++;
            while (at < text.Length)
            {
                char c = text[at++];
                if (c == '"') return result.ToString();
                // Raw characters below space are rejected inside a string; they are accepted only
                // when written as escapes.
                if (c < ' ') throw new IOException("Invalid GLB JSON string");
                if (c != '\\') { result.Append(c); continue; }
                // A backslash as the last character leaves the loop and falls through to the
                // truncation error below.
                if (at >= text.Length) break;
                char e = text[at++];
                switch (e)
                {
                    case '"': case '\\': case '/': result.Append(e); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        int code;
                        if (at + 4 > text.Length || !text.Substring(at, 4).All(Uri.IsHexDigit) || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new IOException("Invalid GLB JSON escape");
                        result.Append((char)code); at += 4; break;
                    default: throw new IOException("Invalid GLB JSON escape");
                }
            }
            throw new IOException("Truncated GLB JSON string");
        }
    }
}
