/*
 * Fills one row of a ranked ladder from a LadderEntry, using colors and sprites held by the owning
 * RankedPanel. SetData writes each widget only when it is assigned. It derives the movement arrow,
 * rank codes, peak, record and streak from the entry's numbers, and marks the row when the entry
 * is the logged-in account. Name and portrait clicks go back to the panel through onClickPlayer,
 * which relies on the panel reference that SetData stores.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RankedLadderEntry : XPanel
    {
        public Image Background;
        public Image SelfIndicator;
        public Image Movement;
        public Text Num;
        public RawImage Portrait;
        public Text Name;
        public Text Guild;
        public Text Rank;
        public Text RP;
        public Text Peak;
        public Text WinLoss;
        public Text Streak;
        public Text Last;

        private RankedPanel panel;

        /// <summary>
        /// index is the zero-based row position: it picks the alternating background, and index
        /// plus one is the row number shown.
        /// </summary>
        public void SetData(RankedPanel panel, int index, RankTier tier, LeagueInfo.LadderEntry data)
        {
            this.panel = panel;

            bool bSelf = data.Id == ClientController.Instance.AccountId;

            if (XDebug.Verify(Background != null))
            {
                Background.color = index % 2 == 0 ? panel.Background0 : panel.Background1;
            }

            if (XDebug.Verify(SelfIndicator != null))
            {
                SelfIndicator.gameObject.SetActive(bSelf);
            }

            Color rankColor = Ranking.GetRankColor(tier);

            if (XDebug.Verify(panel != null && Movement != null))
            {
                int old = data.PrevRP;
                // Integer division truncates toward zero, so changes smaller than 10 points count
                // as no movement. A rise from 1227 to 1234 gives 7/10*10 = 0 and shows the even
                // marker, while a gain of 15 gives 10 and a loss of 15 gives -10.
                int mov = (data.RP - old) / 10 * 10;
                if (mov < 0)
                {
                    // A drop reuses the up sprite, flipped vertically by a y scale of -1 and
                    // colored with ColorDown.
                    if (XDebug.Verify(panel.MovementUp != null))
                    {
                        Movement.sprite = panel.MovementUp;
                        Movement.color = panel.ColorDown;
                        RectTransform t = Movement.GetComponent<RectTransform>();
                        if (XDebug.Verify(t != null))
                        {
                            t.localScale = new Vector3(1.0f, -1.0f, 1.0f);
                        }
                    }
                }
                else if (mov == 0)
                {
                    if (XDebug.Verify(panel.MovementEven != null))
                    {
                        Movement.sprite = panel.MovementEven;
                        Movement.color = panel.ColorEven;
                    }
                }
                else
                {
                    if (XDebug.Verify(panel.MovementUp != null))
                    {
                        Movement.sprite = panel.MovementUp;
                        Movement.color = panel.ColorUp;
                        RectTransform t = Movement.GetComponent<RectTransform>();
                        if (XDebug.Verify(t != null))
                        {
                            // Resetting the scale to 1 undoes a flip left by an earlier call on
                            // this entry.
                            t.localScale = new Vector3(1.0f, 1.0f, 1.0f);
                        }
                    }
                }
            }

            if (XDebug.Verify(Num != null))
            {
                Num.text = (index + 1).ToString();
                Num.color = panel.GrayText;
            }

            if (XDebug.Verify(Name != null))
            {
                Name.fontStyle = bSelf ? FontStyle.BoldAndItalic : FontStyle.Normal;
            }

            PlayerEntryContext playerEntry = new PlayerEntryContext(data);
            // Both name colors are the rank color, so the name has no separate highlight.
            MatchHistoryEntry.SetPlayerName(Name, playerEntry, onClickPlayer, rankColor, rankColor);
            MatchHistoryEntry.SetPlayerPortrait(Portrait, playerEntry, onClickPlayer);

            if (XDebug.Verify(Guild != null))
            {
                Guild.text = "";
                Guild.color = panel.GrayText;
            }

            if (XDebug.Verify(Rank != null))
            {
                // The rank code comes from the entry's own RP, while its color uses the tier
                // passed in.
                Rank.text = Ranking.GetRankCode(Ranking.GetRankTierFromRP(data.RP), Ranking.GetRankLevelFromRP(data.RP));
                Rank.color = rankColor;
            }

            if (XDebug.Verify(RP != null))
            {
                RP.text = Ranking.GetRankPointsShort(data.RP);
                RP.color = panel.GrayText;
            }

            if (XDebug.Verify(Peak != null))
            {
                // Shows whichever is higher of the stored peak and the current RP, so Peak 1500
                // with RP 1600 displays the rank for 1600.
                int rp = XMath.Max(data.Peak, data.RP);
                RankTier tier2 = Ranking.GetRankTierFromRP(rp);
                Peak.text = Ranking.GetRankCode(tier2, Ranking.GetRankLevelFromRP(rp));
                Peak.color = Ranking.GetRankColor(tier2);
            }

            if (XDebug.Verify(WinLoss != null))
            {
                // Wins, losses and ties, for example "12-3-1".
                WinLoss.text = string.Format("{0}-{1}-{2}", data.W, data.L, data.T);
                WinLoss.color = panel.GrayText;
            }

            if (XDebug.Verify(Streak != null))
            {
                // A winning streak shows as "+3" in green and no streak as a gray dash. A losing
                // streak sets the color to red and leaves the text empty.
                if (data.S > 0)
                {
                    Streak.text = string.Format("+{0}", data.S);
                    Streak.color = Color.green;
                }
                else if (data.S < 0)
                {
                    Streak.text = "";
                    Streak.color = Color.red;
                }
                else
                {
                    Streak.text = "-";
                    Streak.color = panel.GrayText;
                }
            }

            if (XDebug.Verify(Last != null))
            {
                Last.text = RankedPanel.getAgeString(data.Last, "online");
                Last.color = panel.GrayText;
            }
        }

        void setPlayer(Text nameText, RawImage portrait, LeagueInfo.LadderEntry data, Color color)
        {
        }

        void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
        {
            // Forwards only context-button clicks, and only while a MainMenu2 scene singleton
            // exists.
            if (InputNormalizer.IsContextButtonClicked(data) && SceneSingleton<MainMenu2>.IsInstantiated)
            {
                if (XDebug.Verify(panel != null))
                {
                    panel.OnClickPlayer(playerEntry, clickedTransform, data);
                }
            }
        }
    }
}
