/*
 * Drives one reward cell in a level row of the player profile panel. Each of the three setters
 * shows one visual, hides the others, sets the cell's minimum width and stores the owning slug and
 * reward index. The visuals are an icon with a number socket, a second icon without a count, or a
 * portrait texture. On hover, that stored pair is used to fetch the reward from the slug's
 * LevelRewards list, and a tooltip prefab matching the reward type is shown under the panel's
 * tooltip parent. Leaving the cell hides that parent's tooltip, so a setter must run before
 * pointer events can find anything.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{

    public class PlayerLevelSlugReward : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Icon, CountSocket and Count form the counted layout, Icon2 the uncounted layout and
        /// Portrait the portrait layout; the setters switch between them by toggling their
        /// GameObjects.
        /// </summary>
        public RawImage Portrait;
        public Image Icon2;

        public Image Icon;

        public Image CountSocket;

        public Text Count;

        /// <summary>
        /// Reads through the stored slug, so reading it before a setter has stored a non-null slug
        /// throws a NullReferenceException.
        /// </summary>
        public PlayerProfileDetailsPanel Panel
        {
            get
            {
                return slug.Panel;
            }
        }

        /// <summary>
        /// Counted layout: shows the icon plus value in a socket tinted rewardSocketColor. Returns
        /// false and deactivates the whole cell if Icon, Count, CountSocket or the sprite is
        /// missing. A missing Portrait or Icon2 only skips hiding them, and the cell is still
        /// filled.
        /// </summary>
        public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon, int value, Color rewardSocketColor, bool gray)
        {
            bool valid = Icon != null && Count != null && CountSocket != null && icon != null;
            if (!XDebug.Verify(valid))
            {
                gameObject.SetActive(false);
                return false;
            }

            this.slug = slug;
            this.rewardIndex = rewardIndex;

            // Portrait and Icon2 are hidden together, and only when both references are set.
            valid = Portrait != null && Icon2 != null;
            if (XDebug.Verify(valid))
            {
                Portrait.gameObject.SetActive(false);
                Icon2.gameObject.SetActive(false);
            }

            gameObject.SetActive(true);
            CountSocket.gameObject.SetActive(true);
            CountSocket.color = rewardSocketColor;
            Count.text = Localization.GetFormattedNumber(value);

            Icon.gameObject.SetActive(true);
            Icon.sprite = icon;
            // Image.color multiplies the sprite, so gray dims it while white shows it unchanged.
            Icon.color = (gray) ? Color.gray : Color.white;

            // Panel is read only after slug was stored above, so it reflects the slug passed in
            // this call.
            valid = Panel != null;
            if (XDebug.Verify(valid))
            {
                LayoutElement layout = GetComponent<LayoutElement>();
                valid = layout != null;
                if (XDebug.Verify(valid))
                {
                    // The counted layout gets the panel's wider RewardWidthCount; the two other
                    // setters use RewardWidthNoCount.
                    layout.minWidth = Panel.RewardWidthCount;
                }
            }

            return true;
        }

        /// <summary>
        /// Uncounted layout: only Icon2 and the sprite are required. On failure the cell is
        /// deactivated and false is returned, without storing slug or index.
        /// </summary>
        public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon, bool gray)
        {
            bool valid = Icon2 != null && icon != null;
            if (!XDebug.Verify(valid))
            {
                gameObject.SetActive(false);
                return false;
            }

            this.slug = slug;
            this.rewardIndex = rewardIndex;

            valid = Portrait != null && CountSocket != null && Icon != null;
            if (XDebug.Verify(valid))
            {
                Icon.gameObject.SetActive(false);
                Portrait.gameObject.SetActive(false);
                CountSocket.gameObject.SetActive(false);
            }

            gameObject.SetActive(true);
            Icon2.gameObject.SetActive(true);
            Icon2.sprite = icon;
            Icon2.color = (gray) ? Color.gray : Color.white;

            valid = Panel != null;
            if (XDebug.Verify(valid))
            {
                LayoutElement layout = GetComponent<LayoutElement>();
                valid = layout != null;
                if (XDebug.Verify(valid))
                {
                    // No socket is shown here, so the narrower width without a count applies.
                    layout.minWidth = Panel.RewardWidthNoCount;
                }
            }

            return true;
        }

        /// <summary>
        /// Portrait layout: unlike the other setters, a missing Portrait or an invalid GUID returns
        /// false without deactivating the cell, so its previous active state stays.
        /// </summary>
        public bool SetPortraitReward(BaseRewardSlug slug, int rewardIndex, GUID guid, bool gray)
        {
            bool valid = Portrait != null && guid != GUID.Invalid;
            if (!XDebug.Verify(valid))
            {
                return false;
            }

            this.slug = slug;
            this.rewardIndex = rewardIndex;

            valid = CountSocket != null && Icon != null && Icon2 != null;
            if (XDebug.Verify(valid))
            {
                CountSocket.gameObject.SetActive(false);
                Icon.gameObject.SetActive(false);
                Icon2.gameObject.SetActive(false);
            }

            // The other visuals are already hidden at this point. A failed texture load therefore
            // also hides Portrait, leaving the cell with no visible content while returning false.
            var portrait = CardUtil.LoadTexture(guid);
            if (!XDebug.Verify(portrait != null))
            {
                Portrait.gameObject.SetActive(false);
                return false;
            }

            gameObject.SetActive(true);
            Portrait.gameObject.SetActive(true);
            Portrait.texture = portrait;
            Portrait.color = (gray) ? Color.gray : Color.white;

            valid = Panel != null;
            if (XDebug.Verify(valid))
            {
                LayoutElement layout = GetComponent<LayoutElement>();
                valid = layout != null;
                if (XDebug.Verify(valid))
                {
                    layout.minWidth = Panel.RewardWidthNoCount;
                }
            }

            return true;
        }

        /// <summary>
        /// Each check that fails returns without showing anything. The reward comes from
        /// slug.LevelRewards at the stored index, so what is shown depends on the last setter call.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            PlayerProfileDetailsPanel panel = Panel;
            if (!XDebug.Verify(panel != null && panel.TooltipParent != null))
            {
                return;
            }

            Rewards.Reward reward = getReward();
            if (!XDebug.Verify(reward != null))
            {
                return;
            }

            RectTransform rectTrans = transform.GetComponent<RectTransform>();
            if (!XDebug.Verify(rectTrans != null))
            {
                return;
            }

            // Every shown case passes the same 150-unit horizontal offset, the cell's
            // RectTransform, the main camera and TooltipParent to compute the position, plus its
            // own string tag and a callback that fills the tooltip instance.
            switch (reward.type)
            {
                case Rewards.Type.Gold:
                    if (!XDebug.Verify(panel.prefabRewardCoinTooltip != null))
                    {
                        return;
                    }

                    int amount = reward.value.iValue;
                    Vector2 offset = new Vector2(150.0f, 0.0f);
                    Vector2 pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    // amount is captured by the callback, which formats it into the coin text with
                    // centred alignment.
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardCoinTooltip, "coin", tooltip =>
                    {
                        return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_coins", amount), TextAnchor.MiddleCenter);
                    });
                    break;

                case Rewards.Type.Essence:
                    if (!XDebug.Verify(panel.prefabRewardEssenceTooltip != null))
                    {
                        return;
                    }

                    amount = reward.value.iValue;
                    offset = new Vector2(150.0f, 0.0f);
                    pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardEssenceTooltip, "essence", tooltip =>
                    {
                        return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_essence", amount), TextAnchor.MiddleCenter);
                    });
                    break;

                case Rewards.Type.Item:
                    var id = new GUID(reward.value.ulValue);
                    int count = reward.value.iValue;
                    // Items with a count of zero or less show no tooltip and skip the log in the
                    // default branch.
                    if (count <= 0)
                    {
                        break;
                    }

                    // Only booster items get a tooltip; any other item id falls through to break
                    // silently.
                    if (Item.IsBooster(id))
                    {
                        if (!XDebug.Verify(panel.prefabRewardPackTooltip != null))
                        {
                            return;
                        }

                        offset = new Vector2(150.0f, 0.0f);
                        pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                        TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardPackTooltip, "pack", tooltip =>
                        {
                            // A count of 1 picks the singular key, for example one pack; 3 picks
                            // the plural key with 3 formatted in.
                            string fmtKey = (count == 1) ? "reward_tooltip_pack" : "reward_tooltip_packs";
                            return tooltip.SetValues(Localization.GetFormatted(fmtKey, count), TextAnchor.MiddleCenter);
                        });
                    }
                    break;

                case Rewards.Type.PlayerModifier:
                    if (!XDebug.Verify(panel.prefabRewardRelicTooltip != null))
                    {
                        return;
                    }

                    var relicId = new GUID(reward.value.ulValue);
                    if (!XDebug.Verify(relicId != GUID.Invalid))
                    {
                        return;
                    }

                    // The id must resolve to card data of type Path or Power, because the text key
                    // below is chosen between only those two.
                    var relicData = Util.MTSingleton<CardDatabase>.Instance.GetCardData(relicId);
                    if (!XDebug.Verify(relicData != null && (relicData.type == CardType.Path || relicData.type == CardType.Power)))
                    {
                        return;
                    }

                    // The icon is loaded before showing, so a missing icon stops the tooltip
                    // entirely instead of showing it without a picture.
                    var icon = PathIcon.LoadIcon(relicId, PathIcon.NormalSuffix);
                    if (!XDebug.Verify(icon != null))
                    {
                        return;
                    }

                    offset = new Vector2(150.0f, 0.0f);
                    pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardRelicTooltip, "relic", tooltip =>
                    {
                        // This prefab must produce a RewardTooltip, since only that type takes an
                        // icon and text; any other type makes the callback return false.
                        var trTooltip = tooltip as RewardTooltip;
                        if (!XDebug.Verify(trTooltip != null))
                        {
                            return false;
                        }

                        string fmtKey = (relicData.type == CardType.Path) ? "reward_tooltip_path" : "reward_tooltip_power";
                        string name = Localization.Get(relicData.name);
                        return trTooltip.SetValues(icon, Localization.GetFormatted(fmtKey, name));
                    });
                    break;

                case Rewards.Type.Portrait:
                    // Requires the portrait visual to be active, which only SetPortraitReward
                    // leaves on, because the tooltip reuses the texture already shown in this
                    // cell.
                    if (!XDebug.Verify(Portrait.gameObject.activeSelf && panel.prefabRewardPortraitTooltip != null))
                    {
                        return;
                    }

                    var portraitId = new GUID(reward.value.ulValue);
                    var portraitData = Util.MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portraitId);
                    // A portrait with no name is treated as unusable, since the name feeds the
                    // tooltip text.
                    if (!XDebug.Verify(portraitData != null && !string.IsNullOrEmpty(portraitData.Name)))
                    {
                        return;
                    }

                    offset = new Vector2(150.0f, 0.0f);
                    pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardPortraitTooltip, "portrait", tooltip =>
                    {
                        var trTooltip = tooltip as RewardTooltipRaw;
                        if (!XDebug.Verify(trTooltip != null))
                        {
                            return false;
                        }

                        return trTooltip.SetValues(Portrait.texture, Localization.GetFormatted("reward_tooltip_portrait", Localization.Get(portraitData.Name)));
                    });
                    break;

                case Rewards.Type.Cardback:
                    if (!XDebug.Verify(panel.prefabRewardCardbackTooltip != null))
                    {
                        return;
                    }

                    var cardbackId = new GUID(reward.value.ulValue);
                    var cardbackData = Util.MTSingleton<WorldDatabase>.Instance.GetCardback(cardbackId);
                    // Both Name and File must be present: File supplies the texture and Name the
                    // label.
                    if (!XDebug.Verify(cardbackData != null && !string.IsNullOrEmpty(cardbackData.Name) && !string.IsNullOrEmpty(cardbackData.File)))
                    {
                        return;
                    }

                    offset = new Vector2(150.0f, 0.0f);
                    pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardCardbackTooltip, "cardback", tooltip =>
                    {
                        var trTooltip = tooltip as RewardTooltipRaw;
                        if (!XDebug.Verify(trTooltip != null))
                        {
                            return false;
                        }

                        // Unlike the portrait case, the cardback texture is loaded from its file
                        // inside the callback instead of being taken from the cell.
                        var texture = CardUtil.LoadTexture(cardbackData.File);
                        // Any CardbackType other than Background is shown with the trim wording.
                        var fmtKey = (cardbackData.Type == CardbackType.Background) ? "reward_tooltip_material" : "reward_tooltip_trim";
                        return trTooltip.SetValues(texture, Localization.GetFormatted(fmtKey, Localization.Get(cardbackData.Name)));
                    });
                    break;

                case Rewards.Type.ScheduledWildCard:
                    if (!XDebug.Verify(panel.prefabRewardWildTooltip != null))
                    {
                        return;
                    }

                    CardSet set;
                    CardRarity rarity;
                    count = reward.value.iValue;
                    // UnpackScheduledWildCard supplies the set and rarity. The count taken from
                    // the reward value must lie between 0 and 4, inclusive, or no tooltip is
                    // shown.
                    if (!XDebug.Verify(Rewards.UnpackScheduledWildCard(reward, out set, out rarity, out int statTrack) && count >= 0 && count <= 4))
                    {
                        return;
                    }

                    offset = new Vector2(150.0f, 0.0f);
                    pos = Util.Geometry.TransformPoint(rectTrans, Camera.main, offset, panel.TooltipParent);
                    TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, pos, panel.prefabRewardWildTooltip, "wild", tooltip =>
                    {
                        var trTooltip = tooltip as RewardTooltip;
                        if (!XDebug.Verify(trTooltip != null))
                        {
                            return false;
                        }

                        // The wild card icon is requested with ManaType.Clear for the unpacked set
                        // and rarity.
                        Sprite wildIcon = Util.GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(set, rarity, ManaType.Clear);
                        // Only a count of exactly 1 uses the singular key; 0, 2, 3 and 4 all use
                        // the plural wording.
                        string fmtKey = (count == 1) ? "reward_tooltip_wild" : "reward_tooltip_wilds";
                        // The rarity label key is built from the enum's integer value, so a rarity
                        // whose value is 2 looks up "Rarity2".
                        string rarityName = Localization.Get("Rarity" + (int)rarity);
                        return trTooltip.SetValues(wildIcon, Localization.GetFormatted(fmtKey, rarityName, count));
                    });
                    break;

                default:
                    // Reward types without a case are only logged by name, and no tooltip appears.
                    XDebug.Log(string.Format("OnPointerEnter: {0}", reward.type));
                    break;
            }
        }

        /// <summary>
        /// Hides whichever tooltip TooltipParent is currently showing, regardless of which case
        /// displayed it.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!XDebug.Verify(Panel != null && Panel.TooltipParent != null))
            {
                return;
            }

            TooltipManager<UITooltip>.HideTooltip(Panel.TooltipParent.gameObject);
        }

        /// <summary>
        /// Returns null when no setter has stored a slug yet or the index is out of range. For
        /// example, with three level rewards, indices 0 to 2 are valid and 3 returns null.
        /// </summary>
        private Rewards.Reward getReward()
        {
            if (!XDebug.Verify(slug != null))
            {
                return null;
            }

            var rewards = slug.LevelRewards;
            if (!XDebug.Verify(rewards != null && rewardIndex >= 0 && rewardIndex < rewards.Count))
            {
                return null;
            }

            return rewards[rewardIndex];
        }

        /// <summary>
        /// Set together by every setter once its first check passes, and read only by getReward;
        /// rewardIndex defaults to 0 until then.
        /// </summary>
        private BaseRewardSlug slug;
        private int rewardIndex = 0;
    }


} // namespace BrisaTec.Ccg
