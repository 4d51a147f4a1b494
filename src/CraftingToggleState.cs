/*
 * Crafting toggle state: none, unmake mode, or make mode.
 */
namespace BrisaTec.Ccg
{
  public enum CraftingToggleState
  {
    None,
    Unmake,
    Make
  };
}
