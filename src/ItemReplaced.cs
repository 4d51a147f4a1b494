/*
 * Event arguments that carry the value a replacement removed (Old) and the value put in its place
 * (New).
 */
using System;

namespace BrisaTec.Ccg {
    public class ItemReplaced<T> : EventArgs {
        public readonly T Old;
        public readonly T New;

        public ItemReplaced(T old, T _new) {
            Old = old;
            New = _new;
        }
    }
}
