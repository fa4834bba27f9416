// Stand-in for Unity's engine (UnityEngine): MonoBehaviour (messages found by reflection, coroutines),
// the yield instructions and DefaultExecutionOrder.
using System;
using System.Collections;

namespace UnityEngine {
    public class MonoBehaviour : Behaviour {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;
        internal long m_Serial;

        /// <summary>
        /// Unity also offers StartCoroutine and StopCoroutine by method name, and StopCoroutine
        /// taking the IEnumerator; only the Coroutine forms exist here.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineCore.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { EngineCore.StopCoroutine(this, routine); }
        public void StopAllCoroutines() { EngineCore.StopAllCoroutines(this); }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction {
        internal MonoBehaviour m_Owner;
        internal readonly System.Collections.Generic.Stack<IEnumerator> m_Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal EngineCore.Wait m_Wait;
        internal int m_ReadyFrame;
        internal double m_ResumeTime;
        internal Coroutine m_Awaited;
        internal bool m_Done;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }
}
