/*
 * Lists arrow directions for a tutorial hint, with None for no arrow.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum TutorialHintInfoArrow
    {
        None,
        Up,
        Down,
        Left,
        Right
    }
}
