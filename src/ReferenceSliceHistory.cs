/*
 * Keeps a list of serialized slice-operation strings with a cursor, and each change returns a new
 * history instead of altering this one. A list is never modified after construction, so Undo and
 * Redo can share it while Push copies the kept prefix.
 */
using System.Collections.Generic;

namespace CraftSettings
{
    /// <summary>Bounded, immutable undo/redo states for one reference image's 3D cuts.</summary>
    public sealed class ReferenceSliceHistory
    {
        public const int MaximumStates = 129;
        readonly List<string> states;
        readonly int cursor;

        ReferenceSliceHistory(List<string> values, int position)
        {
            states = values;
            cursor = position;
        }

        public string Current { get { return states[cursor]; } }
        public bool CanUndo { get { return cursor > 0; } }
        public bool CanRedo { get { return cursor + 1 < states.Count; } }
        public int Count { get { return states.Count; } }

        /// <summary>
        /// Seeds the undo steps from an existing string: an empty entry, then each growing prefix
        /// of its parsed operations re-serialized. The final entry is replaced by the input itself
        /// so Current matches it exactly; three operations give four states, with the cursor on the
        /// last.
        /// </summary>
        public static ReferenceSliceHistory FromCurrent(string serialized)
        {
            List<SliceOperation> operations = ReferenceSliceMath.Parse(serialized ?? "");
            List<string> values = new List<string> { "" };
            List<SliceOperation> build = new List<SliceOperation>();
            foreach (SliceOperation operation in operations)
            {
                build.Add(operation);
                values.Add(ReferenceSliceMath.Serialize(build));
            }
            values[values.Count - 1] = serialized ?? "";
            return new ReferenceSliceHistory(values, values.Count - 1);
        }

        /// <summary>
        /// Pushing the current value returns this unchanged. Otherwise states after the cursor are
        /// dropped, losing redo, and the oldest states are trimmed beyond MaximumStates.
        /// </summary>
        public ReferenceSliceHistory Push(string serialized)
        {
            serialized = serialized ?? "";
            ReferenceSliceMath.Parse(serialized);
            if (serialized == Current) return this;
            List<string> values = states.GetRange(0, cursor + 1);
            values.Add(serialized);
            if (values.Count > MaximumStates)
                values.RemoveRange(0, values.Count - MaximumStates);
            return new ReferenceSliceHistory(values, values.Count - 1);
        }

        public ReferenceSliceHistory Undo()
        {
            return CanUndo ? new ReferenceSliceHistory(states, cursor - 1) : this;
        }

        public ReferenceSliceHistory Redo()
        {
            return CanRedo ? new ReferenceSliceHistory(states, cursor + 1) : this;
        }
    }
}
