// Engine stand-in: (draft)
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable { public class OptionData { } public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { } }
}
