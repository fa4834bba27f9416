/*
 * Keeps undo and redo stacks of whole-text snapshots for an editor, merging bursts of continuous
 * edits into one undo step. Record pushes the text as it was before a change and clears redo, Step
 * trades the current text for the top of either stack, and lastEdit links consecutive continuous
 * records until EndGroup, Step or a non-continuous record breaks the group.
 */
using System.Collections.Generic;

namespace CraftSettings
{
    internal sealed class CraftTextHistory
    {
        private readonly List<string> undo = new List<string>();
        private readonly List<string> redo = new List<string>();
        private float lastEdit = float.NegativeInfinity;
        private const int MaxEntries = 80;
        private const long MaxHistoryCharacters = 8 * 1000 * 1000;

        public bool CanUndo
        {
            get { return undo.Count > 0; }
        }

        public bool CanRedo
        {
            get { return redo.Count > 0; }
        }

        public void Reset()
        {
            undo.Clear();
            redo.Clear();
            EndGroup();
        }

        public void EndGroup()
        {
            lastEdit = float.NegativeInfinity;
        }

        public void Record(string before, string after, float time, bool continuous)
        {
            if (string.Equals(before, after, System.StringComparison.Ordinal))
                return;
            // A continuous edit within 0.65 time units of the previous one adds no entry, so undo
            // returns to the text from before the whole burst.
            if (!continuous || !CanUndo || CanRedo || time - lastEdit > 0.65f)
            {
                undo.Add(before);
                long characters = 0;
                // The loop walks from newest to oldest, summing lengths. The first older entry
                // that takes the total past 8,000,000 characters or the count past 80 is dropped
                // along with everything older; for example, with 81 entries, index 0 goes. The
                // newest entry is always kept.
                for (int index = undo.Count - 1; index >= 0; index--)
                {
                    characters += undo[index].Length;
                    if (index != undo.Count - 1 &&
                        (characters > MaxHistoryCharacters || undo.Count - index > MaxEntries))
                    {
                        undo.RemoveRange(0, index + 1);
                        break;
                    }
                }
            }
            redo.Clear();
            lastEdit = continuous ? time : float.NegativeInfinity;
        }

        /// <summary>
        /// Pushes current onto the opposite stack and returns the top of the chosen one; an empty
        /// stack gives back current unchanged.
        /// </summary>
        public string Step(string current, bool backward)
        {
            List<string> source = backward ? undo : redo;
            List<string> destination = backward ? redo : undo;
            if (source.Count == 0)
                return current;

            destination.Add(current);
            int last = source.Count - 1;
            string value = source[last];
            source.RemoveAt(last);
            // Ends the group so typing after an undo or redo starts a fresh entry.
            EndGroup();
            return value;
        }
    }
}
