/*
 * Deck bit flags; LegalMask is 0x404, which combines the StandardLegal and Phantom bits.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum DeckFlags
  {
    Precon = 0x00000001,
    Arena = 0x00000002,
    StandardLegal = 0x00000004,
    Gauntlet = 0x00000008,
    Phantom = 0x00000400,
    Featured = 0x00000800,

    None = 0,
    LegalMask = StandardLegal | Phantom,
  }
}
