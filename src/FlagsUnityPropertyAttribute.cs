/*
 * An empty Unity property attribute used to mark a field.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class FlagsUnityPropertyAttribute : PropertyAttribute
    {
        public FlagsUnityPropertyAttribute() { }
    }
}
