/*
 * Owns the global play timeline: a priority queue of pending PresentationNode entries and a list
 * of nodes that have fired but still occupy time. Presentations register through Open and leave
 * through Close or Cancel, forming a stack via current and parent. Closing a root flattens its
 * subtree and pushes it into the queue, shifted later by just enough that none of its nodes
 * overlaps an existing node of the same IID on a shared channel. Update, driven by
 * UnityEngine.Time.time, fires due nodes and retires finished ones. The last constructed instance
 * becomes the static Instance.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PresentationQueue
    {
        private int counter;    // counter for statistical purposes only

        /// <summary>
        /// Nodes waiting to fire; Update reads Min to decide whether the next one is due.
        /// </summary>
        private PriorityQueue<PresentationNode> pqueue = new PriorityQueue<PresentationNode>();
        private Presentation current;
        /// <summary>
        /// Nodes that have already fired but still last (length &gt; 0) or are not released; they
        /// still count toward blocking and merge offsets.
        /// </summary>
        private List<PresentationNode> running = new List<PresentationNode>();

        /// <summary>
        /// Lower bound for the begin of newly opened presentations; UpdateTimeToCurrent raises it.
        /// </summary>
        private float begin;
        private static PresentationQueue instance;

        public PresentationQueue()
        {
            instance = this;
        }

        public static PresentationQueue Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        static public Int32 IncrementCounter()
        {
            // Returns the value before incrementing, so the first call yields 0.
            return instance.counter++;
        }

        public Presentation Current
        {
            get { return current; }
        }

        public bool Empty
        {
            // True only when no presentation is open and no node is pending or running.
            get { return current == null && pqueue.Count == 0 && running.Count == 0; }
        }

        public void Open(Presentation presentation)
        {
            // Opening while another presentation is current nests the new one under it, so current
            // always points at the innermost open presentation.
            if (current != null)
                current.AddChild(presentation);

            current = presentation;
            presentation.begin = Math.Max(presentation.begin, this.begin);
        }

        public void Cancel(Presentation presentation)
        {
            // Only the innermost open presentation can be cancelled; for any other presentation
            // the call does nothing.
            if (!XDebug.Verify(current == presentation)) return;

            if (presentation.parent != null)
                presentation.parent.RemoveChild(presentation);

            // The cancelled scope's nodes are dropped along with it; cancelling a root leaves
            // current null.
            current = presentation.parent;
        }

        public void Close(Presentation presentation)
        {
            if (!XDebug.Verify(current == presentation)) return;

            // A root is merged into the queue immediately; a nested scope stays in its parent's
            // children and is merged when the parent merges.
            if (presentation.parent == null)
            {
                mergeToTrunk(presentation);
            }
            else
            {
                current = presentation.parent;

                // Advances the parent's cursor to the child's end when that is later: a child end
                // of 12 + 3 = 15 against a parent end of 10 + 2 = 12 sets the parent's offsetTime
                // to 5.
                if (presentation.begin + presentation.offsetTime > current.begin + current.offsetTime)
                    current.offsetTime = presentation.begin + presentation.offsetTime - current.begin;
            }
        }

        private static float calculateOffset(Presentation presentation, Dictionary<IID, List<PresentationNode>> dest)
        {
            float offset = 0;

            if (presentation.nodes != null && dest != null)
            {
                // agglutinate presentations at the same IID
                foreach (var kvp in presentation.nodes)
                {
                    List<PresentationNode> foundNodeList;
                    if (dest.TryGetValue(kvp.Key, out foundNodeList))
                    {
                        // The largest shift needed by any shared IID is kept, so one offset moves
                        // the whole presentation and its nodes keep their relative spacing.
                        offset = Math.Max(offset, calculateOffset(presentation.begin, kvp.Value, foundNodeList));
                    }
                }
            }

            return offset;
        }

        private static float calculateOffset(float begin, List<PresentationNode> srclist, List<PresentationNode> destlist)
        {
            float offset = 0;

            if (srclist != null && destlist != null)
            {
                // loop through src list
                foreach (var src in srclist)
                {
                    // get new node start time for each node in dest list
                    float destOffset = 0;
                    foreach (var dest in destlist)
                    {
                        // A destination node conflicts when it has the same IID, shares at least
                        // one channel bit, and ends after the source node starts.
                        if (src.iid == dest.iid && (src.channel & dest.channel) != 0 &&
                            src.time < dest.time + dest.length)
                        {
                            // This is the shift that makes the source node start at the
                            // destination's end: a destination at 5 with length 2 and a source at
                            // 6 give 1.
                            destOffset = Math.Max(destOffset, dest.time + dest.length - src.time);
                        }
                    }

                    offset = Math.Max(offset, destOffset);
                }
            }

            return offset;
        }

        public static void MergeChildren(Presentation presentation)
        {
            if (presentation.children != null)
            {
                foreach (var child in presentation.children)
                {
                    // A mismatch is reported, but the child is merged anyway.
                    XDebug.Verify(child.parent == presentation);
                    mergeToParent(child);
                }

                // The subtree is now flattened into this presentation, so later merges do not
                // visit these children again.
                presentation.children = null;   // clear for faster processing
            }
        }

        private static void mergeToParent(Presentation presentation)
        {
            // Grandchildren merge into this child first, so the parent receives a single flattened
            // node set.
            MergeChildren(presentation);

            var ancestor = presentation.parent;

            // no nodes to merge, take control of the entire list
            if (ancestor.nodes == null)
            {
                // The parent takes over the child's dictionary object directly, with no offset
                // applied.
                ancestor.nodes = presentation.nodes;
            }
            else
            {
                // The shift is computed against the parent's existing nodes before any child node
                // is added, so the child's nodes are never compared with each other.
                float offset = calculateOffset(presentation, ancestor.nodes);

                if (presentation.nodes != null)
                {
                    // agglutinate presentations at the same IID
                    foreach (var kvp in presentation.nodes)
                    {
                        List<PresentationNode> list;
                        if (!ancestor.nodes.TryGetValue(kvp.Key, out list))
                        {
                            list = new List<PresentationNode>();
                            ancestor.nodes.Add(kvp.Key, list);
                        }

                        foreach (var presentationNode in kvp.Value)
                        {
                            // Node times are changed in place, and the same node objects move into
                            // the parent's lists.
                            presentationNode.time += offset;
                            list.Add(presentationNode);
                        }
                    }
                }

                if (presentation.offsetTime > 0)
                {
                    // offset is relative to our begin time, let's make it absolute before propagating to parent
                    var end = presentation.begin + presentation.offsetTime;
                    if (end > (ancestor.begin + ancestor.offsetTime))
                        ancestor.offsetTime = end - ancestor.begin;
                }
            }

            // Cleared so that only the parent owns the nodes.
            presentation.nodes = null;
        }

        private void mergeToTrunk(Presentation presentation)
        {
            MergeChildren(presentation);

            if (presentation.nodes != null)
            {
                // fetch existing nodes on the queue
                var srcQueue = Instance.GetQueue();

                // calculate the necessary offset
                float offset = calculateOffset(presentation, srcQueue);

                // apply calculated offset and merge to queue
                foreach (var kvp in presentation.nodes)
                {
                    foreach (var node in kvp.Value)
                    {
                        node.time += offset;
                        // The offset is measured against queued and running nodes alike, because
                        // GetQueue includes both.
                        pqueue.Add(node);
                    }
                }
            }

            presentation.nodes = null;
            // Closing a root ends the open stack, so the next Open starts a new root.
            current = null;
        }

        public Dictionary<IID, List<PresentationNode>> GetQueue()
        {
            // Builds a fresh IID-grouped view of pending and running nodes on each call; the lists
            // are new, but the nodes are the live ones.
            var dest = new Dictionary<IID, List<PresentationNode>>();

            foreach (var node in pqueue)
            {
                List<PresentationNode> nodes;
                if (!dest.TryGetValue(node.iid, out nodes))
                {
                    nodes = new List<PresentationNode>();
                    dest.Add(node.iid, nodes);
                }
                nodes.Add(node);
            }

            foreach (var node in running)
            {
                List<PresentationNode> nodes;
                if (!dest.TryGetValue(node.iid, out nodes))
                {
                    nodes = new List<PresentationNode>();
                    dest.Add(node.iid, nodes);
                }
                nodes.Add(node);
            }

            return dest;
        }

        public float GetLastTime(Func<IID, PresentationChannel, bool> filter = null)
        {
            // Absolute end time of the latest matching pending or running node, or 0 when there is
            // none.
            float lastTime = 0;

            foreach (var node in pqueue)
            {
                if (filter == null || filter(node.iid, node.channel))
                {
                    lastTime = Math.Max(node.time + node.length, lastTime);
                }
            }

            foreach (var node in running)
            {
                if (filter == null || filter(node.iid, node.channel))
                    lastTime = Math.Max(node.time + node.length, lastTime);
            }

            return lastTime;
        }

        public bool IsBlocked(IID iid, PresentationChannel channel)
        {
            foreach (var node in pqueue)
            {
                // IID.Invalid matches every node, so passing it asks whether the channel is busy
                // for any IID.
                if (iid == IID.Invalid || iid == node.iid)
                {
                    // Channels are bit flags, and any shared bit counts as blocked.
                    if ((node.channel & channel) != 0)
                        return true;
                }
            }

            foreach (var node in running)
            {
                if (iid == IID.Invalid || iid == node.iid)
                {
                    if ((node.channel & channel) != 0)
                        return true;
                }
            }

            return false;
        }

        public void UpdateTimeToCurrent()
        {
            // Never moves begin backwards, so presentations opened later start after everything
            // currently scheduled.
            begin = Math.Max(begin, GetLastTime());
        }

        public void Update()
        {
            // Fires every due node within one frame; the loop stops at the first Min whose time is
            // still in the future.
            while (pqueue.Count > 0 && UnityEngine.Time.time >= pqueue.Min.time)
            {
                var node = pqueue.Pop();
                if (node.action != null) node.action();

                // Zero-length released nodes are finished once their action runs; all others are
                // tracked until they end.
                if (node.length > 0 || !node.released)
                    running.Add(node);
            }

            // Iterates backwards so RemoveAt does not shift entries not yet visited; unreleased
            // nodes stay no matter how much time has passed.
            for (int i = running.Count - 1; i >= 0; --i)
            {
                if (running[i].time + running[i].length <= UnityEngine.Time.time && running[i].released)
                    running.RemoveAt(i);
            }
        }
    }
}
