/*
 * Exposes a list of GameObjects linked to the implementing object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util
{
    public interface ILinkedChildren
    {
        List<GameObject> Links { get; }
    }
}
