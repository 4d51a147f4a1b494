/*
 * Passes an opened notification from the pack art to its owning CardPack.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CardPackArt : MonoBehaviour
    {
        public CardPack CardPack { get; set; }
        public void OnOpened() { this.CardPack.OnOpened(); }
    }
}
