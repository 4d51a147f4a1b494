/*
 * A scheduled presentation action on a channel, sorted by start time and then by creation order.
 * The counter is taken from PresentationQueue.IncrementCounter when the node is built, so two
 * nodes at time 1.5 with counters 7 and 8 sort 7 first. Any node sorts after null.
 */
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class PresentationNode : IComparable<PresentationNode> {
    public IID iid;
    public PresentationChannel channel;
    public float time;
    public float length;
    public System.Action action;
    public int counter;
    public bool released = true;

    public PresentationNode(IID iid, PresentationChannel channel, float time, float length, Action action) {
        this.iid = iid;
        this.channel = channel;
        this.time = time;
        this.length = length;
        this.action = action;
        this.counter = PresentationQueue.IncrementCounter();
    }

    public int CompareTo(PresentationNode other) {
        if (other == null) {
            return 1;
        } else {
            if (this.time < other.time) {
                return -1;
            } else if (this.time > other.time) {
                return 1;
            }

            if (this.counter < other.counter) {
                return -1;
            } else if (this.counter > other.counter) {
                return 1;
            }
        }

        return 0;
    }
}
}
