/*
 * Fills a deck-building tooltip with the minimum deck size, the deck's essence value and, when
 * positive, the essence still required, then lists banned cards. The ban list comes from the
 * current 1v1 banned set in the client's game settings: each GUID is looked up in the card
 * database, names are localized, sorted and joined one per line. The ban panel and its divider are
 * shown only when the resulting text is non-empty, so a set whose cards all lack data or names
 * hides them.
 */
using BrisaTec.Util;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DeckBuildTooltip : UITooltip
    {
        public Text DeckMinimumText;

        public Text EssenceValueText;
        public Text EssenceNeededText;
        public RectTransform VerticalDivider;
        public RectTransform BanPanel;
        public Text BanList;

        public void Init(int essenceNeeded, int essenceTotal)
        {
            UITextUtility.VerifySetText(DeckMinimumText, Localization.GetFormatted("DeckEditor_DeckMinimum", GlobalSingleton<ClientController>.Instance.MinDeckSize));
            UITextUtility.VerifySetText(EssenceValueText, Localization.GetFormatted("DeckEditor_EssenceValue", essenceTotal));

            UITextUtility.VerifySetText(EssenceNeededText, Localization.GetFormatted("DeckEditor_EssenceRequired", essenceNeeded));
            // Hidden when essenceNeeded is zero or negative, even though its text is still set
            // above.
            EssenceNeededText.SetGameObjectActive(essenceNeeded > 0);

            GameSettings cgs= GlobalSingleton<ClientController>.Instance.GameSettings;
            System.Collections.Generic.HashSet<GUID> banned = cgs != null ? cgs.CurrentBanned1v1 : null;
            bool hasBanList = false;
            // Missing settings or an empty set leave hasBanList false, which hides the panel and
            // divider below.
            if (banned != null && banned.Count > 0)
            {
                if (XDebug.Verify(BanList != null))
                {
                    hasBanList = true;

                    var sbBanList = new StringBuilder();
                    var banList = new System.Collections.Generic.List<string>();
                    foreach (var cardGuid in banned)
                    {
                        var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);

                        if (cardData != null && !string.IsNullOrEmpty(cardData.name))
                        {
                            banList.Add(Localization.Get(cardData.name));
                        }
                    }

                    // Sorting happens after localization, so the order follows the displayed names
                    // rather than the GUIDs.
                    banList.Sort();

                    foreach (var banName in banList)
                    {
                        sbBanList.Append(banName);
                        sbBanList.Append("\n");
                    }

                    BanList.text = sbBanList.ToString();

                    // Recomputed from the text: stays true only if at least one card resolved to a
                    // non-empty name.
                    hasBanList = !string.IsNullOrEmpty(BanList.text);
                }
            }

            if (XDebug.Verify(BanPanel != null))
            {
                BanPanel.SetGameObjectActive(hasBanList);
            }
            if (XDebug.Verify(VerticalDivider != null))
            {
                VerticalDivider.SetGameObjectActive(hasBanList);
            }
        }
    }
}
