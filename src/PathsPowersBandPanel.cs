/*
 * Each time the panel is shown, it builds two lists of relic ids, one for paths and one for
 * powers, and hands each list with the owned set to its scroll view. Hidden relics and default
 * relics are dropped from both lists, and owned relics are sorted first when the player has any.
 * While filtering, it tracks whether every listed relic is owned. The caption panel is turned on
 * only when at least one listed relic is still missing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PathsPowersBandPanel : XBandPanel<PathsPowersBandPanel>
	{        
        public RelicScrollView PathsScroll;        
        public RelicScrollView PowersScroll;
        public RectTransform CaptionPanel;
        public TMP_Text Caption;

        protected override void Start()
        {
            base.Start();
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

			bool hasRelics = ClientController.Instance.HasRelics;
            // This stays null when the player has no relics, and the scrolls receive that null as
            // well; the hasRelics checks below keep Contains from being called on it.
            HashSet<GUID> ownedRelics = hasRelics ? ClientController.Instance.UnlockedRelics : null;

			// set if all relics are owned; if no relics are owned at all, the caption is not shown
            bool allOwned = true;

            // filter out hidden relics and default relics
            List<CardData> pathsData = new List<CardData>(CardDatabase.Instance.Relics.Paths);
            // Sorting acts on the local copy made above, so the database's own Paths collection
            // keeps its order.
            if (hasRelics)
			{
				RelicSelectionScroll.SortOwnedRelics(pathsData, ownedRelics);
			}

            List<GUID> plist = new List<GUID>();
            foreach (CardData cardData in pathsData)
            {
                if (!cardData.Hide
                    && !CardDatabase.Instance.Relics.IsDefaultRelic(cardData.guid))
                {
                    plist.Add(cardData.guid);
					// Only relics that pass the filter count toward allOwned, so a missing hidden
					// or default relic never brings up the caption.
					if (hasRelics && !ownedRelics.Contains(cardData.guid))
						allOwned = false;
                }
            }

            if (XDebug.Verify(PathsScroll != null))
            {
                PathsScroll.Init(plist, ownedRelics);
            }

            List<CardData> powersData = new List<CardData>(CardDatabase.Instance.Relics.Powers);
			// Same sort-then-filter pass as for paths; both passes clear the one shared allOwned
			// flag.
			if (hasRelics)
			{
				RelicSelectionScroll.SortOwnedRelics(powersData, ownedRelics);
			}

			List<GUID> olist = new List<GUID>();
            foreach (CardData cardData in powersData)
            {
                if (!cardData.Hide 
                    && !CardDatabase.Instance.Relics.IsDefaultRelic(cardData.guid))
                {
                    olist.Add(cardData.guid);
					if (hasRelics && !ownedRelics.Contains(cardData.guid))
						allOwned = false;
                }
            }
                
            if (XDebug.Verify(PowersScroll != null))
            {
                PowersScroll.Init(olist, ownedRelics);
            }

            if (XDebug.Verify(CaptionPanel != null))
            {                                
                // The panel is active exactly when some listed path or power is not owned.
                MonoBehaviourUtil.SetGameObjectActive(CaptionPanel, !allOwned);

				if (!allOwned && XDebug.Verify(Caption != null))
				{					
					Caption.text = Localization.Get("PathsPowersBandPanelCaption");
				}
			}
        }
	}
}
