/*
 * Builds the rows of a match history list and the clickable nodes of a world map. MapNode tracks
 * press and hover state to recolour its label and marker, passes drags to WorldPlane, and runs its
 * node's function on click. MatchHistoryEntry.SetData reads a MatchEntry from the viewer's side:
 * it picks a one- or two-panel layout, fills player names, portraits and ranks, formats the result
 * and age, and wires the watch button. Its callbacks go to the owning PlayerProfileDetailsPanel,
 * which SetData must store before anything else runs. MatchEntryContext and PlayerEntryContext
 * carry match and player data, and resolve mob portraits and names through WorldDatabase.
 */
namespace BrisaTec.Ccg {
    using Texture = UnityEngine.Texture;
    using Texture2D = UnityEngine.Texture2D;
    using RawImage = UnityEngine.UI.RawImage;
    using Color = UnityEngine.Color;
    using Text = UnityEngine.UI.Text;
    using Button = UnityEngine.UI.Button;
    using Image = UnityEngine.UI.Image;
    using GameObject = UnityEngine.GameObject;
    using Component = UnityEngine.Component;
    using RectTransform = UnityEngine.RectTransform;
    using MonoBehaviour = UnityEngine.MonoBehaviour;
    using System;

    /// <summary>
    /// A map marker that recolours itself from pointer state and runs its node's function when
    /// clicked. While WorldPlane reports a drag, it ignores hover, click and release.
    /// </summary>
    public class MapNode : MonoBehaviour, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IEndDragHandler, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler {
        public UnityEngine.MeshRenderer markerRenderer;
        public global::TypogenicText nameLabel;
        /// <summary>
        /// Not saved with the component; Init fills it, and OnPointerClick passes it to WorldPlane.
        /// </summary>
        [NonSerialized]
        public NodeData nodeData;
        /// <summary>
        /// Kept apart so that ending one state can fall back to the other: leaving while pressed
        /// stays active, and releasing while over shows hover.
        /// </summary>
        bool isPressed;
        bool isMouseOver;

        public void Init(UnityEngine.Transform parent, NodeData _nodeData, UnityEngine.Vector3 pos) {
            this.transform.SetParent(parent);
            // Set after SetParent, so pos is taken relative to the new parent.
            this.transform.localPosition = pos;

            this.nodeData = _nodeData;
            nameLabel.Text = Localization.Get(nodeData.name);
        }

        /// <summary>
        /// Takes 2, 1 or anything else. Only the label's top-left colour and the marker material
        /// colour change.
        /// </summary>
        void Highlight(int value) {
            if (value == 2) {
                // ACTIVE
                nameLabel.ColorTopLeft = new UnityEngine.Color32(0, 255, 0, 255);
                markerRenderer.material.color = new UnityEngine.Color32(0, 255, 0, 255);
            } else if (value == 1) {
                // HOVER
                nameLabel.ColorTopLeft = new UnityEngine.Color32(0, 205, 0, 255);
                markerRenderer.material.color = new UnityEngine.Color32(0, 205, 0, 255);
            } else {
                // NORMAL
                nameLabel.ColorTopLeft = new UnityEngine.Color32(255, 255, 255, 255);
                markerRenderer.material.color = new UnityEngine.Color32(208, 92, 0, 255);
            }
        }

        // drag

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData) {
            // A drag cancels press and hover, so the node shows normal colours while the plane
            // pans, and no stale state remains when the drag ends.
            isMouseOver = false;
            isPressed = false;
            Highlight(0);
            WorldPlane.Instance.OnBeginDrag(eventData);
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData) {
            WorldPlane.Instance.OnDrag(eventData);
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) {
            WorldPlane.Instance.OnEndDrag(eventData);
        }

        // mouse over

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) {
            // Hover is not shown while the plane is being dragged.
            if (WorldPlane.Instance.IsDragging) return;
            isMouseOver = true;
            Highlight(1);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) {
            isMouseOver = false;
            // If the button is still held, the node goes back to the active colour rather than
            // normal.
            Highlight(isPressed ? 2 : 0);
        }

        // mouse click

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) {
            // A click that ends a drag does not run the node function.
            if (WorldPlane.Instance.IsDragging) return;
            Highlight(isMouseOver ? 1 : 0);
            WorldPlane.Instance.ExecuteNodeFunc(nodeData);
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) {
            isPressed = true;
            Highlight(2);
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) {
            // During a drag the release is ignored here; OnBeginDrag has already cleared
            // isPressed.
            if (WorldPlane.Instance.IsDragging) return;
            isPressed = false;
            Highlight(isMouseOver ? 1 : 0);
        }

    }

    /// <summary>
    /// One row of the match history list in PlayerProfileDetailsPanel. SetData must run first: it
    /// stores the panel that the pointer, name-click and watch handlers forward to.
    /// </summary>
    public class MatchHistoryEntry : BrisaTec.Util.XPanel, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler {
        public Image Background;
        public Color BackgroundColor0 = Color.gray;
        public Color BackgroundColor1 = Color.black;
        public Image Border;
        public Button Watch;
        public Text MatchType;
        public BrisaTec.DBID GameId { get; private set; }
        public int Index { get; private set; }
        public GameObject OnePanel;
        public RawImage Portrait;
        public Text Player;
        public Text Guild;
        public Text Rank;
        public GameObject TwoPanel;
        public RawImage PortraitP;
        public Text PlayerP;
        public RawImage PortraitE1;
        public Text PlayerE1;
        public RawImage PortraitE2;
        public Text PlayerE2;
        public Text Age;
        public Text Result;
        public Image ResultIcon;
        public Color MatchHistoryNameColor = Color.yellow;
        public Color MatchHistoryNameHighlightColor = Color.white;
        /// <summary>
        /// The owning panel, set in SetData. It supplies colours and widths and receives row
        /// events.
        /// </summary>
        PlayerProfileDetailsPanel panel;

        /// <summary>
        /// Fills the row for viewer me. If the data check fails, the method returns before panel,
        /// Index or GameId are set. The 2v2 layout uses the three P/E1/E2 slots, and the other
        /// types use one opponent slot with a rank. The result, age and watch button are set last
        /// from a MatchEntryContext.
        /// </summary>
        public void SetData(PlayerProfileDetailsPanel panel, int index, BrisaTec.DBID me, MatchEntry data, bool canReplay, bool showBorder) {
            if (!BrisaTec.XDebug.Verify(data != null && data.Players != null && data.Players.Length > 0)) return;

            this.panel = panel;
            this.Index = index;
            this.GameId = data.GameId;

            if (BrisaTec.XDebug.Verify(Background != null)) {
                // Rows alternate colours by index: even rows get BackgroundColor0 and odd rows
                // BackgroundColor1.
                Background.color = (index % 2 == 0) ? BackgroundColor0 : BackgroundColor1;
            }

            if (BrisaTec.XDebug.Verify(Border != null)) {
                Border.gameObject.SetActive(showBorder);
            }

            var twoHg = data.MatchType == Ccg.MatchType.TwoHG;

            if (BrisaTec.XDebug.Verify(OnePanel != null)) {
                OnePanel.SetActive(!twoHg);
            }
            if (BrisaTec.XDebug.Verify(TwoPanel != null)) {
                TwoPanel.SetActive(twoHg);
            }

            // If me is not among the players, the first player is treated as the viewer.
            int pIndex = Array.FindIndex(data.Players, ii => ii.Id == me);
            if (pIndex < 0) pIndex = 0;

            var matchType = data.MatchType;

            // A Versus match counts as Ranked when the viewer had positive RP. The label, result
            // context and watch context all use this adjusted type.
            if (matchType == Ccg.MatchType.Versus && data.Players[pIndex].RP > 0) {
                matchType = Ccg.MatchType.Ranked;
            }

            if (BrisaTec.XDebug.Verify(this.MatchType != null)) {
                this.MatchType.text = getMatchTypeText(matchType);
            }
            
            if (twoHg) {
                if (BrisaTec.XDebug.Verify(data.Players.Length == 4)) {
                    
                    // Players come in pairs 0–1 and 2–3. pX is the other member of the viewer's
                    // pair: 0→1, 1→0, 2→3, 3→2.
                    var pX = pIndex / 2 == 0 ? 1 - pIndex : 5 - pIndex;
                    setPlayer(this.PlayerP, this.PortraitP, null, data, pX);
                    // The E slots show the other pair. A viewer at 0 or 1 gets 2 and 3, and a
                    // viewer at 2 or 3 gets 0 and 1.
                    var pY = pIndex / 2 == 0 ? 2 : 0;
                    setPlayer(this.PlayerE1, this.PortraitE1, null, data, pY);
                    var pZ = pY + 1;
                    setPlayer(this.PlayerE2, this.PortraitE2, null, data, pZ);
                }
            } else {
                if (BrisaTec.XDebug.Verify(data.Players.Length == 2)) {
                    if (BrisaTec.XDebug.Verify(this.Player != null && this.Guild != null)) {
                        // The one-opponent layout hides the guild text and widens the name to the
                        // panel's LongNameWidth.
                        Guild.gameObject.SetActive(false);

                        var rectTransform = Player.GetComponent<RectTransform>();
                        if (BrisaTec.XDebug.Verify(rectTransform != null)) {
                            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, panel.LongNameWidth);
                        }
                    }

                    // With two players, the opponent is the other index: 0→1, 1→0.
                    var pIndex2 = 1 - pIndex;
                    setPlayer(this.Player, this.Portrait, this.Rank, data, pIndex2);
                }
            }

            var matchEntry = new MatchEntryContext(matchType, data.GameId, data.Result, data.Time);
            setResultAndAge(Result, Age, matchEntry);
            setWatch(Watch, matchEntry, me);
        }

        void setPlayer(Text text, RawImage pic, Text rank, MatchEntry data, int playerIndex) {
            if (!BrisaTec.XDebug.Verify(data != null && data.Players != null && playerIndex >= 0 && playerIndex <= data.Players.Length)) return;

            // Builds the player context from the raw match type. The constructor may turn Versus
            // into Ranked on its own RP rule.
            var playerEntry = new PlayerEntryContext(data.MatchType, data.GameId, data.Result, data.Time, data.Players[playerIndex]);

            if (BrisaTec.XDebug.Verify(text != null)) {
                SetPlayerName(text, playerEntry, onClickPlayer, MatchHistoryNameColor, MatchHistoryNameHighlightColor);
            }

            if (BrisaTec.XDebug.Verify(pic != null)) {
                SetPlayerPortrait(pic, playerEntry, onClickPlayer);
            }
            // The 2v2 slots pass a null rank, which SetPlayerRank skips.
            SetPlayerRank(rank, playerEntry);
        }

        /// <summary>
        /// Shared by other panels: it sets the localized name and base colour, then wires hover and
        /// click through SetContextMenu.
        /// </summary>
        public static void SetPlayerName(Text text, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, UnityEngine.EventSystems.PointerEventData> onClick, Color color, Color highlilightColor) {
            if (BrisaTec.XDebug.Verify(text != null && playerEntry != null)) {
                text.text = playerEntry.LocalizedName;
                text.color = color;
                SetContextMenu(text, playerEntry, onClick, color, highlilightColor);
            }
        }

        public static void SetContextMenu(Text text, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, UnityEngine.EventSystems.PointerEventData> onClick, Color color, Color highlilightColor) {
            // With no onClick, the text's existing pointer handlers are left as they are.
            if (onClick != null) {
                var isMainMenu = MainMenu2.IsInstantiated;
                var nsText = text as BrisaTec.Util.NestedScrollText;
                if (BrisaTec.XDebug.Verify(nsText != null)) {
                    // Pointer handling is only on while MainMenu2 exists. Otherwise the handlers
                    // are cleared, so a reused text keeps no old callbacks.
                    nsText.raycastTarget = isMainMenu;
                    if (isMainMenu) {
                        // The lambdas capture this text, its colours and playerEntry. Hovering
                        // swaps to the highlight colour, and clicking passes the text's
                        // RectTransform so the panel can place its menu.
                        nsText.onPointerEnter = (data) => {
                            text.color = highlilightColor;
                        };
                        nsText.onPointerExit = (data) => {
                            text.color = color;
                        };
                        nsText.onPointerClick = (data) => {
                            onClick(playerEntry, text.GetComponent<RectTransform>(), data);
                        };
                    } else {
                        nsText.onPointerEnter = null;
                        nsText.onPointerExit = null;
                        nsText.onPointerClick = null;
                    }
                }
            }
        }

        void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, UnityEngine.EventSystems.PointerEventData data) {
            // Only the context button, as judged by InputNormalizer, opens the player menu. Other
            // clicks are ignored.
            if (InputNormalizer.IsContextButtonClicked(data)) {
                if (BrisaTec.XDebug.Verify(panel != null)) {
                    panel.OnClickMatchHistoryPlayer(playerEntry, clickedTransform, data);
                }
            }
        }

        public static void SetPlayerPortrait(RawImage rawImage, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, UnityEngine.EventSystems.PointerEventData> onClick) {
            if (BrisaTec.XDebug.Verify(rawImage != null && playerEntry != null)) {
                // Mob players load their mob portrait through PlayerEntryContext.Portrait. If no
                // texture is loaded, the previous one stays.
                var pic = CardUtil.LoadTexture(playerEntry.Portrait, ArtTextureQuality.Default);
                if (BrisaTec.XDebug.Verify(pic != null)) {
                    rawImage.texture = pic;
                }
            }
        }

        public static void SetPlayerRank(Text rank, PlayerEntryContext playerEntry) {
            if (rank != null) {
                if (BrisaTec.XDebug.Verify(playerEntry != null)) {
                    Color rankColor;
                    string rankText;
                    // Any RP of zero or more maps to a tier colour and a rank code. Negative RP
                    // clears the text and greys it.
                    if (playerEntry.RP >= 0) {
                        var tier = Ranking.GetRankTierFromRP(playerEntry.RP);
                        var level = Ranking.GetRankLevelFromRP(playerEntry.RP);
                        rankColor = Ranking.GetRankColor(tier);
                        rankText = Ranking.GetRankCode(tier, level);
                    } else {
                        rankColor = Color.gray;
                        rankText = "";
                    }
                    rank.text = rankText;
                    rank.color = rankColor;
                }
            }
        }

        void setResultAndAge(Text result, Text age, MatchEntryContext matchEntry) {
            if (BrisaTec.XDebug.Verify(Result != null && Age != null)) {
                // int.MinValue marks a match still in progress. It shows a yellow dash and the
                // "inprogress" text, and no age.
                if (matchEntry.Result == int.MinValue) {
                    result.text = "—";
                    result.color = Color.yellow;
                    age.text = Localization.Get("inprogress");
                    age.color = panel.GrayText;
                    return;
                }

                // 0 is a tie. Values of ±10000 or more show the plain win or lose text. Anything
                // between is shown in tenths with a sign: 123 → "+12.3", and -45 → "-4.5", since
                // -45/10 = -4 and -45%10 = -5, both made positive by Abs.
                if (matchEntry.Result == 0) {
                    result.text = "—";
                    result.color = panel.TieTextColor;
                } else if (matchEntry.Result <= -10000) {
                    result.text = Localization.Get("loseResult");
                    result.color = panel.LoseTextColor;
                } else if (matchEntry.Result >= 10000) {
                    result.text = Localization.Get("winResult");
                    result.color = panel.WinTextColor;
                } else {
                    result.text = string.Format("{0}{1}.{2}", matchEntry.Result > 0 ? "+" : "-", BrisaTec.Util.XMath.Abs(matchEntry.Result / 10), BrisaTec.Util.XMath.Abs(matchEntry.Result % 10));
                    Result.color = matchEntry.Result > 0 ? panel.WinTextColor : panel.LoseTextColor;
                }
                // The age is formatted by RankedPanel from the match time.
                age.text = RankedPanel.getAgeString(matchEntry.Time, null);
                age.color = panel.GrayText;
            }
        }

        void setWatch(Button watchButton, MatchEntryContext matchEntry, BrisaTec.DBID me) {
            if (BrisaTec.XDebug.Verify(watchButton != null)) {
                // Replay needs a valid game id and a running MainMenu2. If either is missing, the
                // button stays visible but greyed.
                bool show = (matchEntry.GameId != BrisaTec.DBID.Invalid) && MainMenu2.IsInstantiated;

                var colors = Watch.colors;
                colors.normalColor = Color.yellow;
                colors.disabledColor = Color.gray;

                Watch.colors = colors;
                Watch.interactable = show;

                // Rows are reused, so old listeners are removed first; otherwise one click would
                // fire once for each earlier SetData.
                Watch.onClick.RemoveAllListeners();
                Watch.onClick.AddListener(() => {
                    if (BrisaTec.XDebug.Verify(isActiveAndEnabled && panel != null)) {
                        // The button is disabled before the request, so repeated clicks do not
                        // start it twice. The row must still be active and bound to a panel.
                        Watch.interactable = false;
                        panel.OnClickContextWatch(matchEntry, me);
                    }
                });
            }
        }

        /// <summary>
        /// Short labels for the match type column. Types without a case show "?".
        /// </summary>
        string getMatchTypeText(MatchType matchType) {
            switch (matchType) {
                case Ccg.MatchType.Demo: return "D";
                case Ccg.MatchType.Story: return "S";
                case Ccg.MatchType.Practice: return "PR";
                case Ccg.MatchType.Brawl: return "BR";
                case Ccg.MatchType.Gauntlet: return "G";
                case Ccg.MatchType.Versus: return "Vs";
                case Ccg.MatchType.Ranked: return "RK";
                case Ccg.MatchType.Arena: return "A";
                case Ccg.MatchType.TwoHG: return "2v2";
                case Ccg.MatchType.Puzzle: return "PZ";
                case Ccg.MatchType.Trials: return "TR";
                case Ccg.MatchType.Tourney: return "T";
            }
            return "?";
        }

        /// <summary>
        /// Hover on the row is passed to the panel together with the row itself.
        /// </summary>
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) {
            if (BrisaTec.XDebug.Verify(panel != null)) {
                panel.OnPointerEnter(this, eventData);
            }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) {
            if (BrisaTec.XDebug.Verify(panel != null)) {
                panel.OnPointerExit(this, eventData);
            }
        }
    }

    /// <summary>
    /// Match data handed to the panel callbacks. Result uses the encoding read by setResultAndAge.
    /// </summary>
    public class MatchEntryContext {
        public MatchType MatchType;
        public BrisaTec.DBID GameId;
        public int Result;
        public DateTime Time;

        public MatchEntryContext(MatchType matchType, BrisaTec.DBID gameId, int result, DateTime time) {
            this.MatchType = matchType;
            this.GameId = gameId;
            this.Result = result;
            this.Time = time;
        }
    }

    /// <summary>
    /// One player in the context of a match or ladder, used for names, portraits, ranks and the
    /// context menu.
    /// </summary>
    public class PlayerEntryContext: MatchEntryContext {
        public string Name;
        public BrisaTec.DBID Id;
        public BrisaTec.GUID Pic;
        public int RP;

        public PlayerEntryContext(MatchType matchType, BrisaTec.DBID matchId, int matchResult, DateTime time, BaseMatchEntry.Player player): base(matchType, matchId, matchResult, time) {
            // Here a Versus match counts as Ranked when the player's RP is zero or more, while
            // SetData needs RP above zero.
            if (matchType == MatchType.Versus && player.RP >= 0) {
                this.MatchType = MatchType.Ranked;
            }
            this.Name = player.Name;
            this.Id = player.Id;
            this.Pic = player.Pic;
            this.RP = player.RP;
        }

        /// <summary>
        /// A ladder entry with no match: it is Ranked, with an invalid game id, a zero result and
        /// the entry's Last time.
        /// </summary>
        public PlayerEntryContext(LeagueInfo.LadderEntry player): base(Ccg.MatchType.Ranked, BrisaTec.DBID.Invalid, 0, player.Last) {
            this.Name = player.Name;
            this.Id = player.Id;
            this.Pic = player.Pic;
            this.RP = player.RP;
        }

        public PlayerEntryContext(MatchType matchType, BrisaTec.DBID matchId, int matchResult, DateTime time, LeagueInfo.LadderEntry player): base(matchType, matchId, matchResult, time) {
            if (matchType == MatchType.Versus && player.RP >= 0) {
                this.MatchType = MatchType.Ranked;
            }
            this.Name = player.Name;
            this.Id = player.Id;
            this.Pic = player.Pic;
            this.RP = player.RP;
        }

        /// <summary>
        /// A player outside any match: MatchType.None, an invalid game id and a zero result.
        /// </summary>
        public PlayerEntryContext(BrisaTec.DBID accountId, string name, BrisaTec.GUID pic, int rp, DateTime time): base(MatchType.None, BrisaTec.DBID.Invalid, 0, time) {
            this.Id = accountId;
            this.Name = name;
            this.Pic = pic;
            this.RP = rp;
        }

        public bool IsMob {
            get {
                return Id.IsMob;
            }
        }

        /// <summary>
        /// For a mob found in WorldDatabase, this is the mob's portrait. Otherwise, including a mob
        /// that is not found, it is Pic.
        /// </summary>
        public BrisaTec.GUID Portrait {
            get {
                if (IsMob) {
                    var mobData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
                    if (mobData != null) {
                        return mobData.portrait;
                    }
                }

                return Pic;
            }
        }

        /// <summary>
        /// For a mob, Pic is the mob's id. It is returned only when the lookup succeeds; otherwise
        /// GUID.Invalid.
        /// </summary>
        public BrisaTec.GUID MobGuid {
            get {
                if (IsMob) {
                    var mobData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
                    if (mobData != null) {
                        return Pic;
                    }
                }

                return BrisaTec.GUID.Invalid;
            }
        }

        /// <summary>
        /// Order: the localized mob name when the mob and its NameKey exist, then Name, then an
        /// empty string, so callers never get null.
        /// </summary>
        public string LocalizedName {
            get {
                if (IsMob) {
                    var mobData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
                    if (mobData != null) {
                        if (mobData.NameKey != null) {
                            return Localization.Get(mobData.NameKey);
                        }
                    }
                }
                if (Name != null) {
                    return Name;
                }
                return "";
            }
        }
    }
}
