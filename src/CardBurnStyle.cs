/*
 * Where a burned card goes: shuffled into the library or added at its bottom.
 */
namespace BrisaTec.Ccg
{
  public enum CardBurnStyle
  {
    ShuffleIntoLibrary,
    AddToLibraryBottom
  };
}
