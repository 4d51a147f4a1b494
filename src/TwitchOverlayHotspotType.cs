/*
 * Kinds of overlay hotspot: a card, the boneyard or the deck.
 */
namespace BrisaTec.Ccg
{
    enum TwitchOverlayHotspotType
    {
        Card,
        Boneyard,
        Deck,
    }
}
