/*
 * Three states for the application window: focused, unfocused or minimized.
 */
namespace BrisaTec.Ccg
{
  public enum ApplicationFocusState
  {
    Focused,
    Unfocused,
    Minimized
  }
}
