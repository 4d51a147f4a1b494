// Engine stand-in: (draft)
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable { public enum ContentType { Standard } public enum CharacterValidation { None } public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { } public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { } public delegate char OnValidateInput(string text, int charIndex, char addedChar); }
}
