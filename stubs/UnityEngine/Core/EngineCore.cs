// Stand-in for Unity's engine (UnityEngine): the object registry, the MonoBehaviour lifecycle (messages by
// reflection, execution order, activation), coroutine stepping, deferred destroy and Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    internal static class EngineCore {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Coroutine }

        internal static GameObject s_Constructing;
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static long s_NextSerial;
        static double s_FixedTime;
        internal static bool s_InEndOfFrame;
        /// <summary>
        /// This stub fixes the step at 0.02 s, whereas Unity lets Time.fixedDeltaTime be changed.
        /// </summary>
        const double FixedStep = 0.02;

        // ---- messages ----

        internal sealed class Messages {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();

        internal static Messages For(MonoBehaviour mb) {
            Type type = mb.GetType();
            Messages m;
            if (s_Messages.TryGetValue(type, out m)) return m;
            m = new Messages {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy")
            };
            // Only the DefaultExecutionOrder attribute sets the order; Unity's project-wide script
            // execution order settings have no counterpart here.
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = order == null ? 0 : order.order;
            s_Messages[type] = m;
            return m;
        }

        // Any visibility, declared on the script's class or a base class below MonoBehaviour.
        static MethodInfo Find(Type type, string name, params Type[] args) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                MethodInfo m = t.GetMethod(name, flags, null, args, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        internal static object Call(MonoBehaviour mb, MethodInfo method, params object[] args) {
            if (method == null) return null;
            try {
                return method.Invoke(mb, args);
            } catch (TargetInvocationException e) {
                Exception inner = e.InnerException ?? e;
                // GUIUtility.ExitGUI ends an OnGUI silently in Unity.
                if (inner.GetType().Name != "ExitGUIException") Debug.LogException(inner);
                return null;
            }
        }

        // ---- registry ----

        internal static void Register(GameObject go) { s_GameObjects.Add(go); }

        internal static IEnumerable<GameObject> AllGameObjects() {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed) yield return go;
        }

        internal static T[] FindAll<T>() where T : Object {
            var result = new List<T>();
            foreach (GameObject go in s_GameObjects.ToArray()) {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (go is T self) result.Add(self);
                foreach (Component c in go.m_Components)
                    if (c is T item && !c.m_Destroyed) result.Add(item);
            }
            return result.ToArray();
        }

        static MonoBehaviour[] Behaviours() { return s_Behaviours.ToArray(); }

        static void AddBehaviour(MonoBehaviour mb) {
            mb.m_Serial = ++s_NextSerial;
            int order = For(mb).Order, index = s_Behaviours.Count;
            while (index > 0 && For(s_Behaviours[index - 1]).Order > order) index--;
            s_Behaviours.Insert(index, mb);
        }

        // ---- components and activation ----

        internal static Component Construct(Type type, GameObject go) {
            GameObject previous = s_Constructing;
            s_Constructing = go;
            try {
                return (Component)Activator.CreateInstance(type, true);
            } finally {
                s_Constructing = previous;
            }
        }

        /// <summary>
        /// Unlike Unity, this stub does not check RequireComponent or DisallowMultipleComponent on
        /// the type, so no required component is added and a second copy of a component is allowed.
        /// </summary>
        internal static Component AddComponent(GameObject go, Type type) {
            if (type == null) throw new ArgumentNullException("componentType");
            if (Object.IsDead(go)) throw new InvalidOperationException("The GameObject has been destroyed but you are still trying to access it.");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters) {
                Debug.LogError("AddComponent asking for invalid type '" + type.FullName + "'.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type)) {
                if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform)) return ReplaceTransform(go);
                Debug.LogError("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                return null;
            }
            Component c;
            try {
                c = Construct(type, go);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) {
                AddBehaviour(mb);
                if (go.activeInHierarchy) Activate(mb);
            }
            return c;
        }

        static RectTransform ReplaceTransform(GameObject go) {
            Transform old = go.m_Transform;
            var rt = (RectTransform)Construct(typeof(RectTransform), go);
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            go.m_Components[0] = rt;
            go.m_Transform = rt;
            return rt;
        }

        // Awake once, then OnEnable while enabled and active.
        static void Activate(MonoBehaviour mb) {
            if (mb.m_Destroyed) return;
            Messages m = For(mb);
            if (!mb.m_Awoken) {
                mb.m_Awoken = true;
                Call(mb, m.Awake);
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) {
                mb.m_OnEnableCalled = true;
                Call(mb, m.OnEnable);
            }
        }

        static void Deactivate(MonoBehaviour mb) {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, For(mb).OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb) {
            if (mb.m_Destroyed || !mb.m_Awoken || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled) Activate(mb);
            else Deactivate(mb);
        }

        internal static void ActivationChanged(GameObject go, bool before) {
            if (go == null || go.m_Destroyed) return;
            bool after = go.activeInHierarchy;
            if (before != after) Walk(go.m_Transform, after, true);
        }

        // Children whose own flag is off stay inactive either way, so their subtrees are skipped.
        static void Walk(Transform t, bool active, bool isRoot) {
            GameObject go = t.m_GameObject;
            if (!isRoot && !go.m_ActiveSelf) return;
            foreach (Component c in go.m_Components.ToArray()) {
                if (!(c is MonoBehaviour mb)) continue;
                if (active) {
                    if (go.activeInHierarchy) Activate(mb);
                } else {
                    Deactivate(mb);
                    StopAllCoroutines(mb);
                }
            }
            foreach (Transform child in t.m_Children.ToArray()) Walk(child, active, false);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o) {
            if (Object.IsDead(o) || o.m_DestroyQueued) return;
            if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            o.m_DestroyQueued = true;
            s_PendingDestroy.Add(o);
        }

        internal static void ProcessDestroys() {
            for (int pass = 0; s_PendingDestroy.Count > 0 && pass < 100; pass++) {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            s_GameObjects.RemoveAll(go => go.m_Destroyed);
            s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
        }

        internal static void DestroyNow(Object o) {
            if (Object.IsDead(o)) return;
            if (o is GameObject go) DestroyGameObject(go);
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c) DestroyComponent(c);
            else o.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject root) {
            var all = new List<GameObject>();
            Gather(root.m_Transform, all);
            foreach (GameObject go in all) go.m_DestroyQueued = true;
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) { Deactivate(mb); StopAllCoroutines(mb); }
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) { mb.m_DestroyQueued = true; Call(mb, For(mb).OnDestroy); }
            Transform t = root.m_Transform;
            if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
            foreach (GameObject go in all) {
                foreach (Component c in go.m_Components) {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                }
                go.m_Destroyed = true;
            }
        }

        static void Gather(Transform t, List<GameObject> all) {
            all.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children) Gather(child, all);
        }

        static void DestroyComponent(Component c) {
            c.m_DestroyQueued = true;
            if (c is MonoBehaviour mb) {
                Deactivate(mb);
                if (mb.m_Awoken) Call(mb, For(mb).OnDestroy);
                StopAllCoroutines(mb);
            }
            if (c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            if (routine == null) throw new ArgumentNullException("routine");
            if (Object.IsDead(owner) || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (owner == null ? "" : owner.name) + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c) {
            if (c == null || !ReferenceEquals(c.m_Owner, owner)) return;
            c.m_Done = true;
            s_Coroutines.Remove(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner) {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner)) { c.m_Done = true; s_Coroutines.Remove(c); }
        }

        // Runs the routine (and routines it yields) up to its next wait.
        static void Step(Coroutine c) {
            while (!c.m_Done) {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try {
                    moved = top.MoveNext();
                } catch (Exception e) {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved) {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.m_Awaited = null;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other) {
                    if (other.m_Done) continue;
                    c.m_Wait = Wait.Coroutine;
                    c.m_Awaited = other;
                } else if (y is WaitForSeconds seconds) {
                    c.m_Wait = Wait.Seconds;
                    c.m_ResumeTime = Time.s_Time + seconds.m_Seconds;
                } else if (y is WaitForEndOfFrame) {
                    c.m_Wait = Wait.EndOfFrame;
                    c.m_ReadyFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                } else {
                    // Every other yielded value, WaitForFixedUpdate included, resumes here on the
                    // next frame after Update, whereas Unity resumes WaitForFixedUpdate after the
                    // next fixed step and an AsyncOperation only once it is done.
                    c.m_Wait = Wait.NextFrame;
                    c.m_ReadyFrame = Time.frameCount + 1;
                }
                return;
            }
        }

        static void Finish(Coroutine c) {
            c.m_Done = true;
            s_Coroutines.Remove(c);
            foreach (Coroutine waiter in s_Coroutines.ToArray())
                if (!waiter.m_Done && waiter.m_Wait == Wait.Coroutine && ReferenceEquals(waiter.m_Awaited, c) && Alive(waiter)) Step(waiter);
        }

        static bool Alive(Coroutine c) {
            MonoBehaviour o = c.m_Owner;
            return !Object.IsDead(o) && o.m_GameObject != null && o.m_GameObject.activeInHierarchy;
        }

        static void RunCoroutines(bool endOfFrame) {
            foreach (Coroutine c in s_Coroutines.ToArray()) {
                if (c.m_Done) continue;
                if (!Alive(c)) { c.m_Done = true; s_Coroutines.Remove(c); continue; }
                bool ready;
                if (endOfFrame) ready = c.m_Wait == Wait.EndOfFrame && Time.frameCount >= c.m_ReadyFrame;
                else switch (c.m_Wait) {
                    case Wait.NextFrame: ready = Time.frameCount >= c.m_ReadyFrame; break;
                    case Wait.Seconds: ready = Time.s_Time + 1e-9 >= c.m_ResumeTime; break;
                    case Wait.Coroutine: ready = c.m_Awaited == null || c.m_Awaited.m_Done; break;
                    default: ready = false; break;
                }
                if (ready) Step(c);
            }
        }

        // ---- the frame ----

        internal static void RunFrame() {
            Time.Advance();
            Input.BeginFrame();
            Canvas.FitScreen();
            RunStarts();
            // Unity caps this catch-up with its maximum allowed timestep; this loop has no cap, so
            // a one-second frame runs 1 / 0.02 = 50 fixed steps before Update.
            while (s_FixedTime + FixedStep <= Time.s_Time + 1e-9) {
                s_FixedTime += FixedStep;
                foreach (MonoBehaviour mb in Behaviours()) if (Running(mb)) Call(mb, For(mb).FixedUpdate);
            }
            foreach (MonoBehaviour mb in Behaviours()) if (Running(mb)) Call(mb, For(mb).Update);
            RunCoroutines(false);
            foreach (MonoBehaviour mb in Behaviours()) if (Running(mb)) Call(mb, For(mb).LateUpdate);
            Host.OnRender();
            RunGui();
            s_InEndOfFrame = true;
            try {
                RunCoroutines(true);
            } finally {
                s_InEndOfFrame = false;
            }
            // Destroys are carried out here after OnGUI and the end-of-frame coroutines; Unity
            // completes them after the Update loop and before rendering, so in this stub an object
            // destroyed in Update still gets its OnGUI calls this frame.
            ProcessDestroys();
        }

        static bool Running(MonoBehaviour mb) { return mb.m_Started && mb.m_OnEnableCalled && !mb.m_Destroyed; }

        // Start runs before the first Update of an enabled, active behaviour; ones added by a Start start too.
        static void RunStarts() {
            for (int pass = 0; pass < 16; pass++) {
                bool any = false;
                foreach (MonoBehaviour mb in Behaviours()) {
                    if (mb.m_Started || !mb.m_OnEnableCalled || mb.m_Destroyed) continue;
                    any = true;
                    mb.m_Started = true;
                    if (Call(mb, For(mb).Start) is IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                        StartCoroutine(mb, routine);
                }
                if (!any) break;
            }
        }

        static void RunGui() {
            var gui = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in Behaviours()) if (For(mb).OnGUI != null) gui.Add(mb);
            List<Event> events = null;
            try {
                events = GUIHost.BeginFrame();
            } catch (Exception e) {
                Debug.LogException(e);
            }
            if (events != null) {
                foreach (Event e in events) {
                    Event.current = e;
                    foreach (MonoBehaviour mb in gui) {
                        if (!Running(mb)) continue;
                        // Unity resets the GUI state (skin, color, matrix, clips) for every script's OnGUI.
                        GUIState.BeginScript();
                        Call(mb, For(mb).OnGUI);
                    }
                }
            }
            try {
                GUIHost.EndFrame();
            } catch (Exception e) {
                Debug.LogException(e);
            }
            Event.current = null;
        }

        // ---- scenes ----

        internal static void DestroyScene(bool everything) {
            foreach (GameObject go in s_GameObjects.ToArray()) {
                if (go.m_Destroyed || go.m_Transform.m_Parent != null) continue;
                if (everything || !go.m_DontDestroyOnLoad && (go.hideFlags & HideFlags.DontSave) == 0) DestroyNow(go);
            }
            ProcessDestroys();
        }

        internal static void Reset() {
            DestroyScene(true);
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_Behaviours.Clear();
            s_GameObjects.Clear();
            s_FixedTime = 0;
        }

        // ---- Instantiate ----

        sealed class RefComparer : IEqualityComparer<object> {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original) {
            if (Object.IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefComparer());
            if (original is GameObject go) return CloneHierarchy(go, map);
            if (original is Component component) {
                CloneHierarchy(component.m_GameObject, map);
                return (Object)map[component];
            }
            // Any other Object, including a script's ScriptableObject, keeps all its fields,
            // private ones too, through MemberwiseClone and engine-mode copying; Unity's
            // Instantiate carries over only the serialized ones.
            var copy = (Object)s_MemberwiseClone.Invoke(original, null);
            copy.m_InstanceID = Object.NewInstanceId();
            copy.m_DestroyQueued = false;
            copy.m_Name = original.name + "(Clone)";
            map[original] = copy;
            CopyFields(original, copy, original.GetType(), map, true, 0);
            return copy;
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map) {
            var pairs = new List<KeyValuePair<GameObject, GameObject>>();
            GameObject root = Shell(source, null, map, pairs);
            root.m_Name = source.m_Name + "(Clone)";
            root.m_Transform.m_LocalPosition = source.m_Transform.position;
            root.m_Transform.m_LocalRotation = source.m_Transform.rotation;
            foreach (var pair in pairs)
                foreach (Component c in pair.Key.m_Components) {
                    if (c is Transform) continue;
                    Component made = Construct(c.GetType(), pair.Value);
                    pair.Value.m_Components.Add(made);
                    map[c] = made;
                }
            foreach (var pair in pairs)
                foreach (Component c in pair.Key.m_Components) {
                    object made;
                    if (!map.TryGetValue(c, out made)) continue;
                    if (c is Behaviour b) ((Behaviour)made).m_Enabled = b.m_Enabled;
                    ((Object)made).hideFlags = c.hideFlags;
                    CopyFields(c, made, c.GetType(), map, IsEngineType(c.GetType()), 0);
                }
            foreach (var pair in pairs)
                foreach (Component c in pair.Value.m_Components)
                    if (c is MonoBehaviour mb) AddBehaviour(mb);
            if (root.activeInHierarchy) Walk(root.m_Transform, true, true);
            return root;
        }

        static GameObject Shell(GameObject source, Transform parent, Dictionary<object, object> map, List<KeyValuePair<GameObject, GameObject>> pairs) {
            var go = new GameObject(source.m_Name);
            if (source.m_Transform is RectTransform) ReplaceTransform(go);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            Transform from = source.m_Transform, to = go.m_Transform;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            if (parent != null) { to.m_Parent = parent; parent.m_Children.Add(to); }
            map[source] = go;
            map[from] = to;
            pairs.Add(new KeyValuePair<GameObject, GameObject>(source, go));
            foreach (Transform child in from.m_Children) Shell(child.m_GameObject, to, map, pairs);
            return go;
        }

        static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        static bool IsBase(Type t) {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) ||
                t == typeof(MonoBehaviour) || t == typeof(Transform);
        }

        // The engine's own types copy all their state; scripts copy public and [SerializeField] fields, as
        // Unity serializes them. Values: objects of the copied hierarchy are remapped, arrays and lists are
        // new, the engine's plain classes are copied, other references are shared.
        static void CopyFields(object source, object target, Type type, Dictionary<object, object> map, bool engine, int depth) {
            for (Type t = type; t != null && !IsBase(t); t = t.BaseType) {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!engine && (f.IsInitOnly || !f.IsPublic && !HasSerializeField(f))) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
                }
            }
        }

        static bool HasSerializeField(FieldInfo f) {
            foreach (object a in f.GetCustomAttributes(false))
                if (a.GetType().Name == "SerializeField") return true;
            return false;
        }

        static object CopyValue(object value, Dictionary<object, object> map, int depth) {
            if (value == null) return null;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            object known;
            if (map.TryGetValue(value, out known)) return known;
            // Delegates are shared with the original here; Unity does not serialize them, so its
            // clone keeps the field's initial value instead.
            if (value is Object || value is Delegate || value is YieldInstruction || depth > 8) return value;
            if (value is Array array) {
                Array copy = (Array)array.Clone();
                map[value] = copy;
                if (array.Rank == 1 && !t.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            // Dictionaries are copied entry by entry here, whereas Unity does not serialize
            // Dictionary fields, so Unity's clone keeps the value the script's own initializer
            // gives.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                object comparer = t.GetProperty("Comparer").GetValue(value, null);
                var copy = (IDictionary)Activator.CreateInstance(t, comparer);
                map[value] = copy;
                foreach (DictionaryEntry e in (IDictionary)value) copy[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                return copy;
            }
            if (value is IEnumerable) return value;
            if (IsEngineType(t)) {
                object copy = s_MemberwiseClone.Invoke(value, null);
                map[value] = copy;
                CopyFields(value, copy, t, map, true, depth + 1);
                return copy;
            }
            // A script's own plain class object is shared with the original rather than copied;
            // Unity copies a [Serializable] class by value and leaves other classes at their
            // initial value.
            return value;
        }
    }
}
