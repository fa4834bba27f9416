// Stand-in for Unity's engine (UnityEngine): Keyframe, WeightedMode and AnimationCurve. Evaluate is a
// cubic Hermite curve between neighbouring keys and holds the end values outside the keys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum WeightedMode {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    public struct Keyframe {
        float m_Time;
        float m_Value;
        float m_InTangent;
        float m_OutTangent;
        int m_WeightedMode;
        float m_InWeight;
        float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_WeightedMode = 0; m_InWeight = 0f; m_OutWeight = 0f;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    [Serializable]
    public class AnimationCurve {
        List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }

        public Keyframe[] keys {
            get => m_Keys.ToArray();
            set => m_Keys = value == null ? new List<Keyframe>() : value.OrderBy(k => k.time).ToList();
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        // A key at a time that already holds one is refused with -1.
        public int AddKey(Keyframe key) {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time) index++;
            if (index < m_Keys.Count && m_Keys[index].time == key.time) return -1;
            m_Keys.Insert(index, key);
            return index;
        }

        public float Evaluate(float time) {
            int count = m_Keys.Count;
            if (count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < count; i++) {
                Keyframe a = m_Keys[i - 1], b = m_Keys[i];
                if (time > b.time) continue;
                double span = (double)b.time - a.time;
                if (span <= 0) return b.value;
                // An infinite tangent on either side steps: the left key's value holds up to the right key.
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return time < b.time ? a.value : b.value;
                // The left key's out-tangent and the right key's in-tangent, scaled by the time between the keys.
                double t = ((double)time - a.time) / span, t2 = t * t, t3 = t2 * t;
                return (float)((2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * span * a.outTangent + (3 * t2 - 2 * t3) * b.value + (t3 - t2) * span * b.inTangent);
            }
            return m_Keys[count - 1].value;
        }
    }
}
