/*
 * Turns a craft ConfigNode into editable text and checks edited text before it is accepted as a
 * craft. Parse runs a line-based brace check, then ConfigNode.Parse, then Validate. Validate
 * checks the ship header, each PART's ID and field formats, the link, sym and attachment
 * references between parts, and that the parts form one tree under a single root. Each failure is
 * thrown as a FormatException that joins localized text with the offending part ID, field or line
 * number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CraftSettings
{
    internal static class CraftTextValidator
    {
        /// <summary>
        /// Returns the node's body without its outer wrapper. It takes the text between the first
        /// '{' and the final '}', cuts leading and trailing line breaks, and removes one leading
        /// tab per line. Text with no '{', or not ending in '}', comes back trimmed but otherwise
        /// unchanged.
        /// </summary>
        internal static string Format(ConfigNode craft)
        {
            string text = craft.ToString().Trim();
            int start = text.IndexOf('{');
            if (start < 0 || !text.EndsWith("}", StringComparison.Ordinal))
                return text;
            using (StringReader reader = new StringReader(
                text.Substring(start + 1, text.Length - start - 2).Trim('\r', '\n')))
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                    result.AppendLine(line.StartsWith("\t", StringComparison.Ordinal) ?
                        line.Substring(1) : line);
                return result.ToString();
            }
        }

        internal static ConfigNode Parse(string text, Func<string, bool> partExists)
        {
            // The brace check runs first so structural mistakes are reported with a line number
            // from the text itself.
            CheckSyntax(text);
            ConfigNode craft = ConfigNode.Parse(text);
            Validate(craft, partExists);
            return craft;
        }

        internal static void Validate(ConfigNode craft, Func<string, bool> partExists)
        {
            // A null craft and a missing or blank ship value fail alike; the fields checked after
            // this are optional and pass when absent.
            if (craft == null || string.IsNullOrWhiteSpace(craft.GetValue("ship")))
                throw new FormatException(L10n.Text("기체 이름(ship)이 필요합니다."));
            CheckValues(craft, "ship", new string[] { "persistentId" }, IsUInt);
            CheckValues(craft, "ship", new string[] { "steamPublishedFileId" },
                delegate(string value)
                {
                    ulong unused;
                    return ulong.TryParse(value, out unused);
                });
            CheckEnum<EditorFacility>(craft, "ship", "type");
            CheckEnum<VesselType>(craft, "ship", "vesselType");
            CheckVector(craft, "ship", "size", 3);
            CheckVector(craft, "ship", "rot", 4);
            ConfigNode[] parts = craft.GetNodes("PART");
            if (parts.Length == 0)
                throw new FormatException(L10n.Text("기체에 PART 블록이 필요합니다."));

            Dictionary<string, ConfigNode> byId =
                new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
            HashSet<uint> persistentIds = new HashSet<uint>();
            foreach (ConfigNode part in parts)
            {
                // A part ID must be a non-empty name, an underscore, then an unsigned decimal
                // number with no sign or spaces; the name ends at the first underscore. The number
                // must be unique as a value, so "a_01" and "b_1" clash because both parse to 1.
                string id = part.GetValue("part") ?? "";
                int separator = id.IndexOf('_');
                uint persistentId;
                if (separator <= 0 ||
                    !uint.TryParse(id.Substring(separator + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out persistentId) ||
                    !persistentIds.Add(persistentId))
                    throw InvalidPart(id, "부품 ID가 없거나 중복됩니다.");

                string partName = id.Substring(0, separator);
                // Only the name is checked with the caller's partExists, e.g. "fuelTank" from
                // "fuelTank_4012345".
                if (!partExists(partName))
                    throw InvalidPart(id, "설치되지 않은 부품입니다.");
                byId.Add(id, part);

                CheckVector(part, id, "pos", 3);
                CheckVector(part, id, "rot", 4);
                CheckVector(part, id, "attPos", 3);
                CheckVector(part, id, "attPos0", 3);
                CheckVector(part, id, "attRot", 4);
                CheckVector(part, id, "attRot0", 4);
                CheckVector(part, id, "mir", 3);
                CheckVector(part, id, "modSize", 3);
                CheckValues(part, id, new string[] { "persistentId", "pSym" }, IsUInt);
                CheckValues(part, id, new string[] {
                    "stg", "istg", "resPri", "dstg", "sqor", "sepI", "sidx", "attm"
                }, delegate(string value)
                {
                    int unused;
                    return int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out unused);
                });
                CheckValues(part, id, new string[] { "rigidAttachment", "sameVesselCollision" },
                    delegate(string value)
                    {
                        bool unused;
                        return bool.TryParse(value, out unused);
                    });
                CheckEnum<SymmetryMethod>(part, id, "symMethod");
                CheckEnum<Part.AutoStrutMode>(part, id, "autostrutMode");

                foreach (ConfigNode resource in part.GetNodes("RESOURCE"))
                    CheckValues(resource, id + " " + resource.GetValue("name"),
                        new string[] { "amount", "maxAmount" }, delegate(string value)
                        {
                            double parsed;
                            return double.TryParse(value, NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out parsed) &&
                                   !double.IsNaN(parsed) && !double.IsInfinity(parsed);
                        });
            }

            // Records every part named by a link; a part named twice would have two parents and is
            // rejected.
            HashSet<string> children = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode node in parts)
            {
                string id = node.GetValue("part");
                foreach (string link in node.GetValues("link"))
                    if (!byId.ContainsKey(link) || !children.Add(link))
                        throw InvalidPart(id, "하위 부품 연결이 잘못되었습니다.", link);
                // A sym reference only has to name an existing part other than this one; it does
                // not have to be mutual.
                foreach (string sym in node.GetValues("sym"))
                    if (!byId.ContainsKey(sym) || sym == id)
                        throw InvalidPart(id, "대칭 부품 연결이 잘못되었습니다.", sym);
                foreach (string key in new string[] { "attN", "srfN" })
                    foreach (string value in node.GetValues(key))
                        if (!ValidAttachment(value, byId))
                            throw InvalidPart(id, "부착 노드 연결이 잘못되었습니다.", value);
            }

            // The root is the single part that no link names. A second unlinked part fails as
            // disconnected, and if every part is linked, as in a cycle through all of them, the
            // first PART is reported.
            string root = null;
            foreach (string id in byId.Keys)
                if (!children.Contains(id))
                {
                    if (root != null)
                        throw InvalidPart(id, "중심부품과 연결되지 않았습니다.");
                    root = id;
                }
            if (root == null)
                throw InvalidPart(parts[0].GetValue("part"), "중심부품과 연결되지 않았습니다.");

            // Breadth-first walk from the root along link values. Every link was already checked
            // against byId, so the lookup cannot miss. A cycle apart from the root, such as B
            // linking C and C linking B, leaves both parts unreached, and the count comparison
            // catches it.
            HashSet<string> reachable = new HashSet<string>(StringComparer.Ordinal) { root };
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(root);
            while (pending.Count > 0)
                foreach (string child in byId[pending.Dequeue()].GetValues("link"))
                    if (reachable.Add(child))
                        pending.Enqueue(child);
            if (reachable.Count != parts.Length)
                foreach (string id in byId.Keys)
                    if (!reachable.Contains(id))
                        throw InvalidPart(id, "중심부품과 연결되지 않았습니다.");
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "+5", " 5" and "-1" all fail.
        /// </summary>
        private static bool IsUInt(string value)
        {
            uint unused;
            return uint.TryParse(value, NumberStyles.None,
                CultureInfo.InvariantCulture, out unused);
        }

        /// <summary>
        /// Tests every occurrence of each listed field; absent fields are skipped.
        /// </summary>
        private static void CheckValues(
            ConfigNode node, string id, string[] fields, Func<string, bool> valid)
        {
            foreach (string field in fields)
                foreach (string value in node.GetValues(field))
                    if (!valid(value))
                        throw InvalidPart(id, "설정 값이 잘못되었습니다.", field + " = " + value);
        }

        private static void CheckEnum<T>(ConfigNode node, string id, string field)
            where T : struct
        {
            foreach (string value in node.GetValues(field))
            {
                T parsed;
                // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a
                // number such as "999" that names no member.
                if (!Enum.TryParse(value, out parsed) || !Enum.IsDefined(typeof(T), parsed))
                    throw InvalidPart(id, "설정 값이 잘못되었습니다.", field + " = " + value);
            }
        }

        /// <summary>
        /// An attachment value is a node name, a comma, then a target, possibly followed by more
        /// comma-separated text.
        /// </summary>
        private static bool ValidAttachment(
            string value, Dictionary<string, ConfigNode> parts)
        {
            int separator = value.IndexOf(',');
            if (separator < 0)
                return false;
            string target = value.Substring(separator + 1).Trim();
            int targetEnd = target.IndexOf(',');
            if (targetEnd >= 0)
                target = target.Substring(0, targetEnd).Trim();
            // A target of "Null", or one starting with "Null_", stands for no attached part and is
            // accepted.
            if (target == "Null" || target.StartsWith("Null_", StringComparison.Ordinal))
                return true;
            if (parts.ContainsKey(target))
                return true;
            // Otherwise any prefix ending just before an underscore may be a part ID. For
            // "fuelTank_4012345_x", the code tries "fuelTank" and then "fuelTank_4012345".
            int partSeparator = target.IndexOf('_');
            while (partSeparator >= 0)
            {
                if (parts.ContainsKey(target.Substring(0, partSeparator)))
                    return true;
                partSeparator = target.IndexOf('_', partSeparator + 1);
            }
            return false;
        }

        private static void CheckVector(ConfigNode part, string id, string field, int length)
        {
            // Only the first value of the field is checked, and a missing field passes. The value
            // must split on commas into exactly length parts, each a finite invariant-culture
            // float, so "0,1" fails for a length of 3.
            if (!part.HasValue(field))
                return;
            string[] values = part.GetValue(field).Split(',');
            if (values.Length != length)
                throw InvalidPart(id, "좌표 또는 회전 값이 잘못되었습니다.", field);
            foreach (string value in values)
            {
                float parsed;
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                    float.IsNaN(parsed) || float.IsInfinity(parsed))
                    throw InvalidPart(id, "좌표 또는 회전 값이 잘못되었습니다.", field);
            }
        }

        /// <summary>
        /// The message is the localized error, then the part ID, then the detail in square brackets
        /// when one is given.
        /// </summary>
        private static FormatException InvalidPart(string id, string error, string detail = null)
        {
            return new FormatException(L10n.Text(error) + " " + id +
                (detail == null ? "" : " [" + detail + "]"));
        }

        /// <summary>
        /// Scans line by line without building nodes. pending holds the line of a block name still
        /// waiting for its '{' (0 when none), and unclosed stacks the name lines of open blocks so
        /// that errors can point back to where a block began.
        /// </summary>
        internal static void CheckSyntax(string text)
        {
            Stack<int> unclosed = new Stack<int>();
            int line = 0, pending = 0;
            using (StringReader reader = new StringReader(text ?? ""))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    line++;
                    string source = raw.Trim().TrimStart('\uFEFF');
                    if (source.Length == 0 || source.StartsWith("//", StringComparison.Ordinal))
                        continue;

                    // A line containing '=' is a value. It is invalid while a block name awaits
                    // its brace, its key must be non-empty and free of braces, and nothing after
                    // the '=' is scanned for braces.
                    if (source.IndexOf('=') >= 0)
                    {
                        int separator = source.IndexOf('=');
                        if (pending != 0)
                            throw SyntaxError(pending, "블록을 여는 중괄호가 필요합니다.");
                        if (separator == 0 ||
                            source.Substring(0, separator).IndexOfAny(new char[] { '{', '}' }) >= 0)
                            throw SyntaxError(line, "설정 항목 이름이 잘못되었습니다.");
                        continue;
                    }

                    int comment = source.IndexOf("//", StringComparison.Ordinal);
                    if (comment >= 0)
                        source = source.Substring(0, comment).TrimEnd();
                    int brace = source.IndexOfAny(new char[] { '{', '}' });
                    string name = brace < 0 ? source : source.Substring(0, brace).Trim();
                    // Text before the first brace is a block name. A second name while one is
                    // still pending is an error, reported at the first name's line.
                    if (name.Length > 0)
                    {
                        if (pending != 0)
                            throw SyntaxError(pending, "블록을 여는 중괄호가 필요합니다.");
                        pending = line;
                    }
                    if (brace < 0)
                        continue;

                    string rest = source.Substring(brace);
                    // From the first brace on, only braces and whitespace may follow. A '{' opens
                    // the pending name's block, and a '}' closes the innermost block and needs no
                    // pending name. So "PART { }" on one line opens and closes a block, while a
                    // bare "{" or "}x" fails.
                    foreach (char token in rest)
                    {
                        if (char.IsWhiteSpace(token))
                            continue;
                        if (token == '{' && pending != 0)
                        {
                            if (unclosed.Count >= 128)
                                throw SyntaxError(line, "기체 블록의 중첩이 너무 깊습니다.");
                            unclosed.Push(pending);
                            pending = 0;
                        }
                        else if (token == '}' && pending == 0 && unclosed.Count > 0)
                            unclosed.Pop();
                        else
                            throw SyntaxError(line, "중괄호 또는 블록 이름을 확인하세요.");
                    }
                }
            }
            // At the end, a name still missing its brace, or the innermost unclosed block, is
            // reported at its name line.
            if (pending != 0)
                throw SyntaxError(pending, "블록을 여는 중괄호가 필요합니다.");
            if (unclosed.Count > 0)
                throw SyntaxError(unclosed.Peek(), "블록을 닫는 중괄호가 필요합니다.");
        }

        private static FormatException SyntaxError(int line, string error)
        {
            return new FormatException(string.Format(CultureInfo.CurrentCulture,
                L10n.Text("{0}행"), line) + " · " + L10n.Text(error));
        }
    }
}
