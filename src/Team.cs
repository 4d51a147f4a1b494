/*
 * Sets up one team's side of the board. Init stores the team index, turns on the 2v2 or 1v1 lane
 * zone from the game setup and turns off the other one. It then finds, activates and initializes
 * the Lanes under the chosen zone and records it in Links. In four-player games where both
 * teammates are local, it also shows both hand buttons. Creature, enchantment, lane and validation
 * queries all go to that Lanes instance, so they depend on Init having found one.
 */
using System.Collections.Generic;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class Team : MonoBehaviour, BrisaTec.Util.ILinkedChildren {
        public GameObject lanesZone1v1;
        public GameObject lanesZone2v2;

        public int TeamIndex {
            get { return teamIndex; }
        }

        public Lanes Lanes {
            get { return lanes; }
        }

        public List<GameObject> Links {
            get { return links; }
        }

        /// <summary>
        /// The team index is mapped to a player index using the game controller's four-player flag:
        /// team 1 gives player 2 in four-player games and player 1 otherwise.
        /// </summary>
        public int PrimaryPlayerIndex {
            get {
                return GameController.Instance.IsFourPlayer ? teamIndex * 2 : teamIndex;
            }
        }

        /// <summary>
        /// The secondary player is the primary index plus one (team 1 gives player 3). Without four
        /// players it returns -1, meaning there is no second player.
        /// </summary>
        public int SecondaryPlayerIndex {
            get {
                return GameController.Instance.IsFourPlayer ? teamIndex * 2 + 1 : -1;
            }
        }

        /// <summary>
        /// Child objects linked to this team; Init adds the active Lanes object.
        /// </summary>
        private List<GameObject> links = new List<GameObject>();
        private int teamIndex;
        private Lanes lanes;

        public void Init(GameSetup gameSetup, int teamIndex, int laneCount) {
            this.teamIndex = teamIndex;

            var isFourPlayer = gameSetup.IsFourPlayer;

            GameObject laneZone = null;

            if (isFourPlayer) {
                laneZone = lanesZone2v2;
                // The 1v1 zone is hidden only when it is assigned and is a different object from
                // the chosen zone, so one shared object stays active.
                if(XDebug.Verify(lanesZone1v1 != null && lanesZone1v1 != laneZone))
                {
                    lanesZone1v1.gameObject.SetActive(false);
                }
            } else {
                laneZone = lanesZone1v1;
                if(XDebug.Verify(lanesZone2v2 != null && lanesZone2v2 != laneZone))
                {
                    lanesZone2v2.gameObject.SetActive(false);
                }
            }

            // Turns the chosen zone on before searching it; the search below passes
            // includeInactive so a disabled Lanes is still found and then activated.
            if (XDebug.Verify(laneZone != null)) {
                laneZone.gameObject.SetActive(true);
                if (XDebug.Verify((lanes = laneZone.GetComponentInChildren<Lanes>(true)) != null)) {
                    lanes.gameObject.SetActive(true);
                    links.Add(lanes.gameObject);
                    // Lanes.Init runs after the team index is stored, so lanes can read this
                    // team's values.
                    lanes.Init(this, laneCount);
                }
            }

            if (isFourPlayer) {
                var primaryPlayer = GameController.GetPlayer(PrimaryPlayerIndex);
                var secondaryPlayer = GameController.GetPlayer(SecondaryPlayerIndex);

                // Hand buttons are shown only when both teammates are local players. A null button
                // is skipped.
                if (XDebug.Verify(primaryPlayer != null && secondaryPlayer != null) &&
                    primaryPlayer.IsLocal && secondaryPlayer.IsLocal) {
                    if (primaryPlayer.HandButton != null) {
                        primaryPlayer.HandButton.gameObject.SetActive(true);
                    }

                    if (secondaryPlayer.HandButton != null) {
                        secondaryPlayer.HandButton.gameObject.SetActive(true);
                    }
                }
            }
        }

        public override string ToString() {
            return string.Format("Team {0}", teamIndex);
        }

        /// <summary>
        /// Only lane index 6 counts as shared, and only in four-player games; in 1v1 this always
        /// returns false.
        /// </summary>
        public bool IsSharedLane(int laneIndex) {
            return GameController.Instance.IsFourPlayer && laneIndex == 6;
        }

        /// <summary>
        /// These lookups use lanes, which is set only by Init when a Lanes component was found.
        /// </summary>
        public Creature GetCreatureInLaneByIndex(int index) {
            return lanes.GetCreature(index);
        }

        public LaneEnchantment GetEnchantmentInLaneByIndex(int index) {
            return lanes.GetEnchantment(index);
        }

        public Lane GetLaneByIndex(int index) {
            return lanes.Get(index);
        }

        public void UpdateCreatureActionIndicators() {
            foreach (var creature in Lanes.Creatures) {
                creature.UpdateActionIndicators();
            }
        }

        public void ChangedShadowQuality() {
            foreach (var creature in Lanes.Creatures) {
                creature.ChangedShadowQuality();
            }
        }

        /// <summary>
        /// Validity is decided by comparing the lanes against the lanes of the given STeam.
        /// </summary>
        public bool Validate(STeam steam) {
            return lanes.Validate(steam.lanes);
        }
    }
}
