// Stand-in for the game's assembly (Assembly-CSharp): ConfigNode, the game's text format for part configs, crafts and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class ConfigNode {
    public string name;
    public ValueList values = new ValueList();
    public ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() : this("") { }

    public ConfigNode(string name) {
        this.name = name ?? "";
    }

    public class Value {
        public string name;
        public string value;

        public Value(string name, string value) {
            this.name = name;
            this.value = value;
        }
    }

    public class ValueList : IEnumerable<Value> {
        private readonly List<Value> list = new List<Value>();
        public int Count { get { return list.Count; } }
        public Value this[int index] { get { return list[index]; } }
        public void Add(Value v) { list.Add(v); }
        public void RemoveAt(int index) { list.RemoveAt(index); }
        public bool Contains(string name) { return list.Exists(v => v.name == name); }
        public IEnumerator<Value> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class ConfigNodeList : IEnumerable<ConfigNode> {
        private readonly List<ConfigNode> list = new List<ConfigNode>();
        public int Count { get { return list.Count; } }
        public ConfigNode this[int index] { get { return list[index]; } }
        public void Add(ConfigNode n) { list.Add(n); }
        public void Remove(ConfigNode n) { list.Remove(n); }
        public void RemoveAt(int index) { list.RemoveAt(index); }
        public IEnumerator<ConfigNode> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    // ---- values ----

    public string GetValue(string name) {
        foreach (Value v in values) if (v.name == name) return v.value;
        return null;
    }

    public string[] GetValues(string name) {
        List<string> result = new List<string>();
        foreach (Value v in values) if (v.name == name) result.Add(v.value);
        return result.ToArray();
    }

    public bool HasValue(string name) {
        return values.Contains(name);
    }

    public void AddValue(string name, string value) {
        values.Add(new Value(name, value ?? ""));
    }

    public void AddValue(string name, object value) {
        values.Add(new Value(name, WriteObject(value)));
    }

    public bool SetValue(string name, string value, bool createIfNotFound = false) {
        foreach (Value v in values) {
            if (v.name != name) continue;
            v.value = value ?? "";
            return true;
        }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    public bool SetValue(string name, string value, int index, bool createIfNotFound = false) {
        int found = 0;
        foreach (Value v in values) {
            if (v.name != name) continue;
            if (found++ == index) {
                v.value = value ?? "";
                return true;
            }
        }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    public bool SetValue(string name, bool value, bool createIfNotFound = false) {
        return SetValue(name, WriteObject(value), createIfNotFound);
    }

    public bool TryGetValue(string name, ref string value) {
        string found = GetValue(name);
        if (found == null) return false;
        value = found;
        return true;
    }

    public bool TryGetValue(string name, ref bool value) {
        bool parsed;
        if (!bool.TryParse(GetValue(name), out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref int value) {
        int parsed;
        if (!int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref float value) {
        float parsed;
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref double value) {
        double parsed;
        if (!double.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public void RemoveValues(string name) {
        for (int i = values.Count - 1; i >= 0; i--) if (values[i].name == name) values.RemoveAt(i);
    }

    // ---- nodes ----

    public ConfigNode GetNode(string name) {
        foreach (ConfigNode n in nodes) if (n.name == name) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name) {
        List<ConfigNode> result = new List<ConfigNode>();
        foreach (ConfigNode n in nodes) if (n.name == name) result.Add(n);
        return result.ToArray();
    }

    public ConfigNode AddNode(string name) {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public ConfigNode AddNode(ConfigNode node) {
        nodes.Add(node);
        return node;
    }

    public void RemoveNode(ConfigNode node) {
        nodes.Remove(node);
    }

    public void RemoveNodes(string name) {
        for (int i = nodes.Count - 1; i >= 0; i--) if (nodes[i].name == name) nodes.RemoveAt(i);
    }

    // ---- copies ----

    public ConfigNode CreateCopy() {
        ConfigNode copy = new ConfigNode(name);
        CopyTo(copy);
        return copy;
    }

    public void CopyTo(ConfigNode node) {
        foreach (Value v in values) node.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) node.nodes.Add(n.CreateCopy());
    }

    // ---- text ----

    public static ConfigNode Load(string fileFullName) {
        try {
            if (!File.Exists(fileFullName)) return null;
            ConfigNode root = Parse(File.ReadAllText(fileFullName));
            if (root != null) root.name = "root";
            return root;
        } catch (Exception e) {
            Debug.LogWarning("[ConfigNode] Cannot load " + fileFullName + ": " + e.Message);
            return null;
        }
    }

    public static ConfigNode Parse(string s) {
        ConfigNode root = new ConfigNode("root");
        if (s == null) return root;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        using (StringReader reader = new StringReader(s)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
                int comment = line.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0) line = line.Substring(0, comment);
                ParseSegment(line.Trim().TrimStart('\uFEFF'), open, ref pending);
            }
        }
        return root;
    }

    private static void ParseSegment(string segment, Stack<ConfigNode> open, ref string pending) {
        while (segment.Length > 0) {
            int equals = segment.IndexOf('=');
            int brace = segment.IndexOfAny(new[] { '{', '}' });
            if (equals >= 0 && (brace < 0 || equals < brace)) {
                // A value line: everything after the first '=' is the value.
                string key = segment.Substring(0, equals).Trim();
                string value = segment.Substring(equals + 1).Trim();
                int close = value.LastIndexOf('}');
                int opening = value.LastIndexOf('{');
                string rest = "";
                if (close >= 0 && close > opening && open.Count > 1 && value.Substring(close + 1).Trim().Length == 0 && opening < 0) {
                    // `key = value }` closes the block on the same line.
                    rest = value.Substring(close);
                    value = value.Substring(0, close).Trim();
                }
                open.Peek().values.Add(new Value(key, value));
                pending = null;
                segment = rest;
                continue;
            }
            if (brace < 0) {
                pending = segment;
                return;
            }
            string before = segment.Substring(0, brace).Trim();
            if (segment[brace] == '{') {
                string nodeName = before.Length > 0 ? before : pending ?? "";
                ConfigNode node = new ConfigNode(nodeName);
                open.Peek().nodes.Add(node);
                open.Push(node);
            } else {
                if (open.Count > 1) open.Pop();
            }
            pending = null;
            segment = segment.Substring(brace + 1).Trim();
        }
    }

    public bool Save(string fileFullName) {
        try {
            StringBuilder text = new StringBuilder();
            WriteContent(text, 0);
            string folder = Path.GetDirectoryName(Path.GetFullPath(fileFullName));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(fileFullName, text.ToString());
            return true;
        } catch (Exception e) {
            Debug.LogWarning("[ConfigNode] Cannot save " + fileFullName + ": " + e.Message);
            return false;
        }
    }

    public override string ToString() {
        StringBuilder text = new StringBuilder();
        WriteNode(text, 0);
        return text.ToString();
    }

    private void WriteNode(StringBuilder text, int depth) {
        string indent = new string('\t', depth);
        text.Append(indent).Append(name).Append('\n');
        text.Append(indent).Append('{').Append('\n');
        WriteContent(text, depth + 1);
        text.Append(indent).Append('}').Append('\n');
    }

    private void WriteContent(StringBuilder text, int depth) {
        string indent = new string('\t', depth);
        foreach (Value v in values) {
            text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        }
        foreach (ConfigNode n in nodes) n.WriteNode(text, depth);
    }

    // ---- value text of the game's types ----

    internal static string WriteObject(object value) {
        switch (value) {
            case null: return "";
            case string s: return s;
            case bool b: return b ? "True" : "False";
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case Vector2 v2: return WriteVector(v2);
            case Vector3 v3: return WriteVector(v3);
            case Vector4 v4: return WriteVector(v4);
            case Quaternion q: return WriteQuaternion(q);
            case Color c: return WriteColor(c);
            case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }

    private static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

    public static string WriteVector(Vector2 v) { return F(v.x) + "," + F(v.y); }

    public static string WriteVector(Vector3 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z); }

    public static string WriteVector(Vector4 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z) + "," + F(v.w); }

    public static string WriteQuaternion(Quaternion q) { return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w); }

    public static string WriteColor(Color c) { return F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a); }

    internal static bool TryParseFloats(string text, int count, out float[] result) {
        result = new float[count];
        if (text == null) return false;
        string[] parts = text.Trim().Trim('(', ')').Split(',');
        if (parts.Length < count) return false;
        for (int i = 0; i < count; i++)
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) return false;
        return true;
    }

    public static Vector3 ParseVector3(string s) {
        TryParseFloats(s, 3, out float[] f);
        return new Vector3(f[0], f[1], f[2]);
    }

    public static Quaternion ParseQuaternion(string s) {
        if (!TryParseFloats(s, 4, out float[] f)) return Quaternion.identity;
        return new Quaternion(f[0], f[1], f[2], f[3]);
    }

    public static Color ParseColor(string s) {
        string[] parts = (s ?? "").Split(',');
        if (parts.Length == 3 && TryParseFloats(s, 3, out float[] rgb)) return new Color(rgb[0], rgb[1], rgb[2], 1f);
        TryParseFloats(s, 4, out float[] f);
        return new Color(f[0], f[1], f[2], f[3]);
    }

    // Reads a value of a field's type from its text; false when the text does not parse.
    internal static bool TryReadObject(string text, Type type, out object result) {
        result = null;
        if (text == null) return false;
        CultureInfo inv = CultureInfo.InvariantCulture;
        try {
            if (type == typeof(string)) { result = text; return true; }
            if (type == typeof(bool)) { bool b; if (!bool.TryParse(text.Trim(), out b)) return false; result = b; return true; }
            if (type.IsEnum) { result = Enum.Parse(type, text.Trim(), true); return true; }
            if (type == typeof(float)) { float f; if (!float.TryParse(text, NumberStyles.Float, inv, out f)) return false; result = f; return true; }
            if (type == typeof(double)) { double d; if (!double.TryParse(text, NumberStyles.Float, inv, out d)) return false; result = d; return true; }
            if (type == typeof(Vector2)) { if (!TryParseFloats(text, 2, out float[] f)) return false; result = new Vector2(f[0], f[1]); return true; }
            if (type == typeof(Vector3)) { if (!TryParseFloats(text, 3, out float[] f)) return false; result = new Vector3(f[0], f[1], f[2]); return true; }
            if (type == typeof(Vector4)) { if (!TryParseFloats(text, 4, out float[] f)) return false; result = new Vector4(f[0], f[1], f[2], f[3]); return true; }
            if (type == typeof(Quaternion)) { if (!TryParseFloats(text, 4, out float[] f)) return false; result = new Quaternion(f[0], f[1], f[2], f[3]); return true; }
            if (type == typeof(Color)) { result = ParseColor(text); return true; }
            if (type.IsPrimitive || type == typeof(decimal)) { result = Convert.ChangeType(text.Trim(), type, inv); return true; }
        } catch (Exception) {
            return false;
        }
        return false;
    }
}
