// Engine stand-in: (draft)
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour { }
}
