using BrisaTec;
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Hint values that have been added to this collection.
    /// </summary>
    public class SHints
    {
        /// <summary>
        /// Containing dictionary of server-side hint values.
        /// </summary>
        [SerializeToJson]
        private Dictionary<Hint, int> hints = new Dictionary<Hint, int>();

        /// <summary>
        /// Initialize new hints.
        /// </summary>
        public SHints()
        {
            hints = new Dictionary<Hint, int>();
        }

        /// <summary>
        /// Initialize hints sharing the hint values of another.
        /// </summary>
        /// <param name="other"></param>
        public SHints(SHints other)
        {
            // Shares the same dictionary instance rather than copying it, so an Add or Clear on
            // either object is seen by both.
            hints = other.hints;
        }

        /// <summary>
        /// Return the current value of the given hint.
        /// </summary>
        public int Get(Hint hint)
        {
            // A hint that was never added or has been cleared reads as zero.
            int value = 0;
            hints.TryGetValue(hint, out value);
            return value;
        }

        /// <summary>
        /// Add the given hint.
        /// </summary>
        /// <param name="hint"></param>
        /// <param name="value"></param>
        public bool Add(Hint hint, out int value)
        {
            value = 0;
            if (!hints.ContainsKey(hint))
                hints[hint] = value;
            hints[hint]++;
            value = hints[hint];
            return true;
        }

        /// <summary>
        /// Clear the given hint
        /// </summary>
        /// <param name="hint"></param>
        public void Clear(Hint hint)
        {
            if (hints.ContainsKey(hint))
                hints.Remove(hint);
        }

        /// <summary>
        /// Clear all hints
        /// </summary>
        public void Clear()
        {
            hints.Clear();
        }

        /// <summary>
        /// Merge the given hints into this set. Any different values replace.
        /// </summary>
        /// <param name="other"></param>
        public string Merge(Dictionary<Hint, int> other)
        {
            StringBuilder sb = new StringBuilder();
            if (XDebug.Verify(hints != null))
            {
                foreach (var kvp in other)
                {
                    if (!hints.ContainsKey(kvp.Key))
                    {
                        hints[kvp.Key] = kvp.Value;
                        sb.AppendFormat("[{0}={1}]", kvp.Key, kvp.Value);
                    }
                    else if (hints[kvp.Key] != kvp.Value)
                    {
                        hints[kvp.Key] = kvp.Value;
                        sb.AppendFormat("[{0}=>{1}]", kvp.Key, kvp.Value);
                    }
                }
            }
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Return a string description of the hints.
        /// </summary>
        public override string ToString()
        {
            if (hints == null)
                return "null";
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in hints)
            {
                sb.AppendFormat("{0}{1}:{2}", sb.Length > 0 ? ", " : "", kvp.Key, kvp.Value);
            }
            return sb.ToString();
        }
    }
}
