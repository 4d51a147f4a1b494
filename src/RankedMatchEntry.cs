/*
 * Fills one row of a ranked match list from an RnkMatchEntry. The row shows both players' names,
 * portraits and rank codes, the result with its winner marker, the match age and a Watch button.
 * It remembers the owning RankedPanel and the GameId so that later clicks and hover events can be
 * forwarded to the panel. The point of view used for watching defaults to the first listed player
 * and switches to the logged-in account when that account is in the match.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RankedMatchEntry : XPanel, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set from the entry in SetData and passed to the panel by the Watch handler.
        /// </summary>
        public DBID GameId { get; private set; }

        public Image Background;
        public Image SelfIndicator;
        public Button Watch;

        public RawImage Portrait1;
        public Text Player1;
        public Text Guild1;
        public Text Rank1;

        public Text Result;
        public Image P1Wins;
        public Image P2Wins;
        public RawImage Portrait2;
        public Text Player2;
        public Text Guild2;
        public Text Rank2;

        public Text Age;

        private RankedPanel panel;

        public void SetData(RankedPanel panel, int index, RankTier tier, RnkMatchEntry data)
        {
            this.panel = panel;

            GameId = data.GameId;

            // pov starts as the first player's Id, or DBID.Invalid when no players are listed. The
            // loop below may replace it with the local account.
            DBID pov = (data.Players != null && data.Players.Length > 0) ? data.Players[0].Id : DBID.Invalid;

            if (XDebug.Verify(Background != null))
            {
                Background.color = index % 2 == 0 ? panel.Background0 : panel.Background1;
            }

            if (XDebug.Verify(SelfIndicator != null))
            {
                // Show the self indicator if the local player is one of data.Players.
                bool found = false;

                // This loop skips a null Players list, since it runs before the length check
                // below.
                if (data.Players != null)
                foreach (BaseMatchEntry.Player p in data.Players)
                {
                    if (p.Id == ClientController.Instance.AccountId)
                    {
                        found = true;
                        pov = p.Id;
                        break;
                    }
                }

                SelfIndicator.gameObject.SetActive(found);
            }

            // Both sides are filled only when at least two players are listed, and any further
            // players are ignored.
            if (XDebug.Verify(data.Players != null && data.Players.Length >= 2))
            {
                setPlayer(Player1, Portrait1, Guild1, Rank1, data, 0);

                setPlayer(Player2, Portrait2, Guild2, Rank2, data, 1);
            }

            if (XDebug.Verify(Result != null && Age != null && P1Wins != null && P2Wins != null))
            {
                // int.MinValue marks a match with no result yet: both winner markers are hidden
                // and the age shows the in-progress text.
                if (data.Result == int.MinValue)
                {
                    Result.text = Localization.Get("resultPending");
                    Result.color = Color.yellow;

                    Age.text = Localization.Get("inprogress");
                    Age.color = panel.GrayText;
                    P1Wins.gameObject.SetActive(false);
                    P2Wins.gameObject.SetActive(false);
                }
                else
                {
                    // Results with a magnitude of 10000 or more display "0", though their sign
                    // still picks the winner marker below.
                    if (data.Result <= -10000 || data.Result >= 10000)
                    {
                        Result.text = "0";
                        Result.color = Color.yellow;
                    }
                    else if (data.Result == 0)
                    {
                        Result.text = Localization.Get("tieResult");
                        Result.color = panel.GrayText;
                    }
                    else
                    {
                        // Result is in tenths and shown without its sign: 153 gives "15.3", and
                        // -27 splits into -2 and -7 and shows "2.7". Positive results mark player
                        // one as the winner and negative ones player two.
                        Result.text = string.Format("{0}.{1}", XMath.Abs(data.Result / 10), XMath.Abs(data.Result % 10));
                        Result.color = Color.yellow;
                    }
                    P1Wins.gameObject.SetActive(data.Result > 0);
                    P2Wins.gameObject.SetActive(data.Result < 0);
                    Age.text = RankedPanel.getAgeString(data.Time, null);
                    Age.color = panel.GrayText;
                }
            }

            if (XDebug.Verify(Watch != null))
            {
                bool bAllowed = ClientController.Instance.IsLoggedIn && GameId != DBID.Invalid;

                // The button is yellow when enabled and the panel's gray when disabled.
                ColorBlock cb = Watch.colors;
                cb.normalColor = Color.yellow;
                cb.disabledColor = panel.GrayText;
                Watch.colors = cb;

                Watch.interactable = bAllowed;

                // Clearing the listeners first keeps a repeated SetData from stacking several
                // watch handlers on the same button.
                Watch.onClick.RemoveAllListeners();
                Watch.onClick.AddListener(() =>
                {
                    // The button disables itself on click so repeated presses do not start further
                    // watch requests.
                    Watch.interactable = false;
                    if (XDebug.Verify(panel != null))
                    {
                        panel.WatchMatch(new MatchEntryContext(MatchType.Versus, GameId, data.Result, data.Time), pov);
                    }
                });
            }
        }

        /// <summary>
        /// Returns early unless the name text, the entry, its players and a valid playerIndex are
        /// present. A negative RP leaves the gray color and an empty rank code. The code is also
        /// left blank when Players[0] is marked IsMob.
        /// </summary>
        void setPlayer(Text nameText, RawImage portrait, Text guildText, Text rankText, RnkMatchEntry data, int playerIndex)
        {
            if (!XDebug.Verify(nameText != null && data != null && data.Players != null && playerIndex >= 0 && playerIndex < data.Players.Length))
            {
                return;
            }

            bool bSelf = data.Players[playerIndex].Id == ClientController.Instance.AccountId;

            Color color = Color.gray;
            string rankCode = "";

            if (data.Players[playerIndex].RP >= 0)
            {
                RankTier tier = Ranking.GetRankTierFromRP(data.Players[playerIndex].RP);
                int level = Ranking.GetRankLevelFromRP(data.Players[playerIndex].RP);

                color = Ranking.GetRankColor(tier);
                rankCode = data.Players[0].IsMob ? "" : Ranking.GetRankCode(tier, level);
            }

            // Brightens each channel by 20 percent, clamped to 1, with full alpha: a channel of
            // 0.5 becomes 0.6 and 0.9 becomes 1.0.
            Color highlightColor = new Color
            {
                r = XMath.Clamp(color.r * 1.2f, 0.0f, 1.0f),
                g = XMath.Clamp(color.g * 1.2f, 0.0f, 1.0f),
                b = XMath.Clamp(color.b * 1.2f, 0.0f, 1.0f),
                a = 1.0f,
            };

            PlayerEntryContext playerEntry = new PlayerEntryContext(MatchType.Versus, data.GameId, data.Result, data.Time, data.Players[playerIndex]);
            MatchHistoryEntry.SetPlayerName(nameText, playerEntry, onClickPlayer, color, highlightColor);
            MatchHistoryEntry.SetPlayerPortrait(portrait, playerEntry, onClickPlayer);

            // Sets the name color, and bold-italic for the local player, after the shared helpers
            // have run.
            nameText.color = color;
            nameText.fontStyle = bSelf ? FontStyle.BoldAndItalic : FontStyle.Normal;

            if (XDebug.Verify(guildText != null))
            {
                guildText.text = "";
                // Relies on SetData having stored panel before it calls this method.
                guildText.color = panel.GrayText;
            }

            if (XDebug.Verify(rankText != null))
            {
                rankText.text = rankCode;
                rankText.color = color;
            }
        }

        void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
        {
            if (InputNormalizer.IsContextButtonClicked(data) && SceneSingleton<MainMenu2>.IsInstantiated)
            {
                if (XDebug.Verify(panel != null))
                {
                    panel.OnClickPlayer(playerEntry, clickedTransform, data);
                }
            }
        }

        /// <summary>
        /// PointerEnter event.
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Passes this row so the panel can tell which entry the pointer is over.
            if (XDebug.Verify(panel != null))
            {
                panel.OnPointerEnter(this, eventData);
            }
        }

        /// <summary>
        /// PointerExit event.
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (XDebug.Verify(panel != null))
            {
                panel.OnPointerExit(this, eventData);
            }
        }
    }
}
