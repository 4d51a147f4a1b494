using UnityEngine;

namespace UnityEngine.UI.Extensions
{
    /// <summary>
    /// None is first and so is the default value.
    /// </summary>
    public enum ResolutionMode
    {
        /// <summary>
        /// (default) resolution determined by frame aspect ratio and set virtual resolution.
        /// </summary>
        None,

        /// <summary>
        /// Resolution determined per segment to be consistent with screen pixel ratio.
        /// </summary>
        PerSegment,

        /// <summary>
        /// Resolution determined per line
        /// </summary>
        PerLine
    }
}
