// Engine stand-in: the immediate-mode GUI event. There is no input device, so the current event is always the
// layout pass, with no movement.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public sealed class Event
    {
        static readonly Event s_Current = new Event();

        public static Event current => s_Current;

        public EventType type => EventType.Layout;
        public Vector2 delta => Vector2.zero;
    }

    // The clipboard is kept in memory (there is no system clipboard here).
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
