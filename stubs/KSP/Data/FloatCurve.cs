// Stand-in for the game's assembly (Assembly-CSharp): FloatCurve, the game's AnimationCurve wrapper saved as `key = time value in out` lines.
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Wraps an AnimationCurve, tracking the smallest and largest key time added, and loads or saves
/// keys as ConfigNode `key` values, skipping a line that has fewer than two numbers or any
/// unparsable one.
/// </summary>
[Serializable]
public class FloatCurve {
    private AnimationCurve fCurve;
    public float minTime = float.MaxValue;
    public float maxTime = float.MinValue;

    public FloatCurve() {
        fCurve = new AnimationCurve();
    }

    public FloatCurve(Keyframe[] keyframes) : this() {
        foreach (Keyframe key in keyframes) Add(key.time, key.value, key.inTangent, key.outTangent);
    }

    public AnimationCurve Curve {
        get { return fCurve; }
        set { fCurve = value; }
    }

    public void Add(float time, float value) {
        fCurve.AddKey(time, value);
        Widen(time);
    }

    public void Add(float time, float value, float inTangent, float outTangent) {
        fCurve.AddKey(new Keyframe(time, value, inTangent, outTangent));
        Widen(time);
    }

    private void Widen(float time) {
        minTime = Mathf.Min(minTime, time);
        maxTime = Mathf.Max(maxTime, time);
    }

    public float Evaluate(float time) {
        return fCurve.Evaluate(time);
    }

    // Reads `key = time value [inTangent outTangent]` lines; the curve is replaced.
    public void Load(ConfigNode node) {
        fCurve = new AnimationCurve();
        minTime = float.MaxValue;
        maxTime = float.MinValue;
        foreach (string line in node.GetValues("key")) {
            string[] parts = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            float[] f = new float[parts.Length];
            bool valid = parts.Length >= 2;
            for (int i = 0; i < parts.Length && valid; i++)
                valid = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]);
            if (!valid) {
                Debug.LogWarning("[FloatCurve] Invalid key: " + line);
                continue;
            }
            if (parts.Length >= 4) Add(f[0], f[1], f[2], f[3]);
            else Add(f[0], f[1]);
        }
    }

    public void Save(ConfigNode node) {
        foreach (Keyframe key in fCurve.keys)
            node.AddValue("key", R(key.time) + " " + R(key.value) + " " + R(key.inTangent) + " " + R(key.outTangent));
    }

    private static string R(float f) {
        return f.ToString("R", CultureInfo.InvariantCulture);
    }
}
