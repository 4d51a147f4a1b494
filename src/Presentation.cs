/*
 * Collects timed PresentationNode entries for one presentation scope and keeps a time cursor
 * (offsetTime) relative to an absolute start (begin) measured in UnityEngine.Time.time. Creating a
 * Presentation opens it on the PresentationQueue singleton, which nests it under the presentation
 * that is current at that moment. Sequence and Block place nodes at begin + offsetTime + the given
 * delay, grouped by IID. Dispose hands the scope back to the queue, which either merges a root
 * into the play queue or returns control to the parent, while Cancel drops the scope instead. The
 * shared NullInstance is never active, so its active-guarded methods do nothing.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Presentation : IDisposable
    {
        /// <summary>
        /// Returned by Build when the game is not presenting; its private constructor leaves active
        /// false, so calls guarded by active have no effect on it.
        /// </summary>
        public static Presentation NullInstance = new Presentation();
        private Presentation() { }

        public Presentation parent;
        public List<Presentation> children;
        public Dictionary<IID, List<PresentationNode>> nodes;
        /// <summary>
        /// Absolute start time; AddChild and PresentationQueue.Open only ever raise it, while
        /// ShiftBeginTimeBackwards lowers it.
        /// </summary>
        public float begin;
        /// <summary>
        /// Cursor relative to begin: new nodes are placed after it, and closing a child may push it
        /// forward.
        /// </summary>
        public float offsetTime;
        private bool active;

        public float CurrentTime { get { return offsetTime; } }

        public string DebugDesc { get { return ""; } set { } }

        public bool IsActive { get { return active; } }

        static public Presentation Build(SGame sgame, string desc = "")
        {
            return sgame.IsPresentation ? new Presentation(desc) : NullInstance;
        }

        /// <summary>
        /// Must be balanced by Dispose or Cancel while this is still the queue's current
        /// presentation, because the queue verifies that on both calls.
        /// </summary>
        public Presentation(string desc)
        {
            this.active = true;
            this.begin = UnityEngine.Time.time;
            this.offsetTime = 0;
            this.DebugDesc = desc;
            // Open makes this the queue's current presentation, attaches it as a child of the
            // previous current one and raises begin to the queue's begin.
            PresentationQueue.Instance.Open(this);
        }

        public void AddChild(Presentation child)
        {
            if (active)
            {
                child.parent = this;

                if (children == null)
                    children = new List<Presentation>();

                children.Add(child);

                // A child cannot start before the parent's cursor: with parent begin 10 and
                // offsetTime 2, a child created with begin 11 moves to 12.
                child.begin = Math.Max(child.begin, begin + offsetTime);
            }
        }

        public void RemoveChild(Presentation child)
        {
            if (active)
            {
                if (XDebug.Verify(children != null))
                {
                    children.Remove(child);
                }
            }
        }

        public void Dispose()
        {
            if (active)
            {
                active = false;
                PresentationQueue.Instance.Close(this);
            }
        }

        public void Cancel()
        {
            if (active)
            {
                active = false;
                PresentationQueue.Instance.Cancel(this);
            }
        }

        public void MergeChildren()
        {
            if (active)
            {
                PresentationQueue.MergeChildren(this);
            }
        }

        private PresentationNode sequence(IID iid, PresentationChannel channel, float begin, float length, Action action, bool released = true)
        {
            if (active)
            {
                if (nodes == null)
                    nodes = new Dictionary<IID, List<PresentationNode>>();

                List<PresentationNode> list;
                if (!nodes.TryGetValue(iid, out list))
                {
                    list = new List<PresentationNode>();
                    nodes.Add(iid, list);
                }

                // Absolute node time is the scope's start plus its cursor plus the requested
                // delay; for example begin 10, offsetTime 2 and delay 0.5 give 12.5.
                var node = new PresentationNode(iid, channel, this.begin + offsetTime + begin, length, action);
                node.released = released;
                list.Add(node);

                return node;
            }

            // Inactive scopes, including NullInstance and disposed ones, record nothing, and
            // callers get null.
            return null;
        }

        /// <summary>
        /// Records a node with no action; a nonzero duration still occupies the channel once it
        /// runs, which IsBlocked and the queue's overlap offsets take into account.
        /// </summary>
        public PresentationNode Block(IID iid, PresentationChannel channel, float localSortingWait = 0, float duration = 0)
        {
            return sequence(iid, channel, localSortingWait, duration, null, true);
        }

        public PresentationNode Sequence(IID iid, PresentationChannel channel, float localSortingWait, float duration, Action action)
        {
            return sequence(iid, channel, localSortingWait, duration, action, true);
        }

        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool release, Action action)
        {
            return sequence(iid, channel, begin, length, action, release);
        }

        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool released)
        {
            return sequence(iid, channel, begin, length, null, released);
        }
        
        public PresentationNode Sequence(IID iid, float begin, float length, Action action)
        {
            return sequence(iid, PresentationChannel.All, begin, length, action, true);
        }

        public PresentationNode Sequence(IID iid, PresentationChannel channel, float localSortingWait, Action action)
        {
            return sequence(iid, channel, localSortingWait, 0, action, true);
        }

        public PresentationNode Sequence(IID iid, float begin, Action action)
        {
            return sequence(iid, PresentationChannel.All, begin, 0, action, true);
        }

        /// <summary>
        /// Returns how far past begin the latest matching node ends; with no matching nodes, or
        /// only nodes ending before begin, the result is 0. Example: begin 10 with nodes ending at
        /// 12 and 13.5 gives 3.5.
        /// </summary>
        public float GetLastNodeEndTime(Func<IID, PresentationChannel, bool> filter = null)
        {
            if (!active) return 0;

            float lastTimeStamp = this.begin;

            if (nodes != null)
            {
                foreach (var kvp in nodes)
                {
                    foreach (var node in kvp.Value)
                    {
                        if (filter == null || filter(node.iid, node.channel))
                        {
                            var timeEnd = node.time + node.length;
                            if (timeEnd > lastTimeStamp)
                                lastTimeStamp = timeEnd;
                        }
                    }
                }
            }

            return lastTimeStamp - begin;
        }

        // this should be avoided as much as possible, since it brutally puts the end time
        public void SetCurrentTime(float timeOffset)
        {
            if (active)
            {
                offsetTime = timeOffset;
            }
        }

        public void IncrementCurrentTime(float timeOffset)
        {
            if (active)
            {
                offsetTime += timeOffset;
            }
        }

        /// <summary>
        /// Moves the whole subtree earlier by the same amount: its own begin, every own node and
        /// every child recursively. offsetTime stays, so the cursor keeps its position relative to
        /// begin. The verify rejects negative shifts.
        /// </summary>
        public void ShiftBeginTimeBackwards(float shiftTime = 0)
        {
            if (!XDebug.Verify(shiftTime >= 0)) return;

            begin -= shiftTime;

            if (nodes != null)
            {
                foreach (var nodeList in nodes.Values)
                {
                    foreach (var node in nodeList)
                        node.time -= shiftTime;
                }
            }

            if (children != null)
            {
                foreach (var child in children)
                    child.ShiftBeginTimeBackwards(shiftTime);
            }
        }

        public void UpdateTimeToCurrent(float timeOffset = 0)
        {
            if (active)
            {
                // Children are merged first so that their nodes, already shifted to avoid
                // overlaps, count toward the end time.
                MergeChildren();
                var end = GetLastNodeEndTime();
                // Sets the cursor to the last node end plus the extra offset and never below 0, so
                // a negative timeOffset can pull the cursor back no further than begin.
                SetCurrentTime(Math.Max(0, end + timeOffset));
            }
        }

        public void UpdateTimeToCurrent(Func<IID, PresentationChannel, bool> filter)
        {
            if (active)
            {
                MergeChildren();
                var end = GetLastNodeEndTime(filter);
                // Unlike the overload above, this one adds no extra offset and applies no clamp.
                SetCurrentTime(end);
            }
        }
    }
}
