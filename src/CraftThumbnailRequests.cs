/*
 * Holds a first-in first-out queue of thumbnail keys, each remembering the last frame it was
 * requested in. The dictionary maps each key to its list node so Touch and Remove reach entries
 * directly. Take drains the queue front to back and keeps only requests that are still fresh.
 */
using System.Collections.Generic;

namespace CraftSettings
{
    public sealed class CraftThumbnailRequests
    {
        private sealed class Request
        {
            public string key;
            public int frame;
        }

        private readonly LinkedList<Request> pending = new LinkedList<Request>();
        private readonly Dictionary<string, LinkedListNode<Request>> nodes =
            new Dictionary<string, LinkedListNode<Request>>(System.StringComparer.Ordinal);

        public int Count
        {
            get { return pending.Count; }
        }

        public void Touch(string key, int frame)
        {
            LinkedListNode<Request> node;
            // A repeat touch refreshes the frame but keeps the key's place in the queue.
            if (nodes.TryGetValue(key, out node))
            {
                node.Value.frame = frame;
                return;
            }
            Request value = new Request();
            value.key = key;
            value.frame = frame;
            nodes.Add(key, pending.AddLast(value));
        }

        public void Remove(string key)
        {
            LinkedListNode<Request> node;
            if (!nodes.TryGetValue(key, out node))
                return;
            pending.Remove(node);
            nodes.Remove(key);
        }

        public bool Take(int frame, out string key)
        {
            while (pending.Count > 0)
            {
                Request request = pending.First.Value;
                Remove(request.key);
                // A request touched in this frame or the one before is returned. With frame 100, a
                // request last touched at 98 is discarded and the loop moves on.
                if (request.frame >= frame - 1)
                {
                    key = request.key;
                    return true;
                }
            }
            key = null;
            return false;
        }

        public void Clear()
        {
            pending.Clear();
            nodes.Clear();
        }
    }
}
