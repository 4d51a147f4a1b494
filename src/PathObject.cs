/*
 * Manages a path relic's prefab in the world and the text on its portrait icon. Init, or the
 * deferred sequence from CreateDefault, loads the relic's front or back prefab under
 * PathTargetTransform. It then caches the prefab's Animator and which of two hashed parameters it
 * has, and may add a seasonal extra prefab. The phase and game-end callbacks then drive
 * IsOwnerTurn, and UpdateEnergy drives Energy and writes a label for each path to the controller
 * portrait's path icon. A tracked world object is destroyed before each new one is made and on
 * OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    public class PathObject : RelicObject, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, IEndGameHandler
    {
        /// <summary>
        /// The prefab instance parented to PathTargetTransform; null whenever nothing is
        /// instantiated.
        /// </summary>
        private GameObject worldObject;
        private Animator worldObjectAnimator;
        public Transform PathTargetTransform;
        public bool InstantiateInWorld = false;
        public BoxCollider Collider;
        /// <summary>
        /// Set from the animator's parameter list so the update methods only write parameters the
        /// prefab defines.
        /// </summary>
        private bool hasIsOwnerTurnParam;
        private bool hasEnergyParam;
        private readonly static int ParamIsOwnerTurn = Animator.StringToHash("IsOwnerTurn");
        private readonly static int ParamEnergy = Animator.StringToHash("Energy");
        /// <summary>
        /// Indexed by energy clamped to 0..4, so all five entries are reachable.
        /// </summary>
        private readonly static string[] TurnOfSeasonsLookup = new[] { "F", "Sp", "Su", "F", "W" };
        protected override void Start()
        {
            base.Start();
        }
        /// <summary>
        /// Only the player index is captured, and the player is looked up again when the sequenced
        /// callback runs. The default path's world object is created only if that player's Path
        /// asks for world instantiation.
        /// </summary>
        public static void CreateDefault(Presentation presentation, SPlayer splayer)
        {
            if (XDebug.Verify(presentation.IsActive)) {
                var playerIndex = splayer.Index;
                presentation.Sequence(splayer.Iid, 0.0f, () =>
                                      {
                                          var player = GameController.GetPlayer(playerIndex);
                                          if (XDebug.Verify(player.Path != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPath != null) && player.Path.InstantiateInWorld) {
                                              player.Path.instanceWorldObject(player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPath.guid);
                                          }
                                      });
            }
        }
        public override void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
        {
            base.Init(player, iid, card, tooltipTarget);
            // worldObject
            destroyWorldObject();
            // The previous world object is already gone, so a path without world instantiation
            // ends with no world object.
            if (InstantiateInWorld) {
                if (XDebug.Verify(Owner != null && PathTargetTransform != null)) {
                    instanceWorldObject(Owner, card.CardGuid);
                    if (worldObject == null) {
                        XDebug.LogWarning("Path card {0} missing world asset.", card.Name);
                    }
                }
            }
            if (XDebug.Verify(player != null && player.Portrait != null) && player.Portrait.PathIcon != null) {
                player.Portrait.PathIcon.InitTooltipCard(card);
            }
        }
        /// <summary>
        /// Picks the back or front asset from the relic data by the player's side. It quietly does
        /// nothing if the card has no relic entry, or if the prefab fails to load.
        /// </summary>
        private void instanceWorldObject(Player player, GUID cardGuid)
        {
            destroyWorldObject();
            RelicData relicData;

            if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(cardGuid, out relicData)) {
                var bundle = player.IsBackPlayer ? relicData.assetback : relicData.assetfront;
                var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(bundle);
                if (prefab != null) {
                    worldObject = Instantiate(prefab, PathTargetTransform);
                    if (worldObject != null) {
                        worldObjectAnimator = worldObject.GetComponentInChildren<Animator>();
                        // The flags are left unchanged when no animator or no parameters exist.
                        if (worldObjectAnimator != null && worldObjectAnimator.parameterCount > 0) {
                            hasEnergyParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamEnergy);
                            hasIsOwnerTurnParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamIsOwnerTurn);
                        }
                        // Runs only when an instance was created, so seasonal extras appear only
                        // alongside a world object.
                        initSpecialEvents(player, cardGuid);
                    }
                }
            }
        }

        private void destroyWorldObject()
        {
            if (worldObject != null) {
                Destroy(worldObject);
                worldObject = null;
                // Clearing the animator stops UpdatePhase and UpdateEnergy from touching a
                // destroyed object.
                worldObjectAnimator = null;
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            destroyWorldObject();
        }

        /// <summary>
        /// Fills the four XZ corners of the collider footprint at the transform's height, using
        /// position, lossyScale and Collider.size. The order is (-x,-z), (-x,+z), (+x,+z), (+x,-z).
        /// For example, with position (0,0,0), scale 1 and size (2,_,4), the result is (-1,0,-2),
        /// (-1,0,2), (1,0,2), (1,0,-2). It returns false for a null array, a length other than 4,
        /// or no collider.
        /// </summary>
        public bool GetGetWorldCorners(Vector3[] corners, Camera camera)
        {
            if (XDebug.Verify(corners != null)) {
                if (XDebug.Verify(corners.Length == 4)) {
                    if (Collider != null) {
                        corners[0] = new Vector3(transform.position.x - transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z - transform.lossyScale.z * Collider.size.z * 0.5f);
                        corners[1] = new Vector3(transform.position.x - transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z + transform.lossyScale.z * Collider.size.z * 0.5f);
                        corners[2] = new Vector3(transform.position.x + transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z + transform.lossyScale.z * Collider.size.z * 0.5f);
                        corners[3] = new Vector3(transform.position.x + transform.lossyScale.x * Collider.size.x * 0.5f, transform.position.y, transform.position.z - transform.lossyScale.z * Collider.size.z * 0.5f);
                        return true;
                    }
                }
            }
            return false;
        }

        public void OnBeginPlayPhase(bool resume)
        {
            UpdatePhase();
        }

        public void OnEndPlayPhase()
        {
            UpdatePhase();
        }

        public void OnEndGame(int winnerIndex)
        {
            UpdatePhase();
        }

        private void UpdatePhase()
        {
            if (worldObjectAnimator != null && hasIsOwnerTurnParam) {
                // The value is true only while it is the owner's turn and the game is running, so
                // after OnEndGame it turns false.
                var trigger = Owner.IsCurrentTurn && SceneSingleton<GameController>.Instance.SGame.IsGameOn;
                worldObjectAnimator.SetBool(ParamIsOwnerTurn, trigger);
            }
        }

        public override void UpdateEnergy(int energy)
        {
            base.UpdateEnergy(energy);
            if (worldObjectAnimator != null && hasEnergyParam) {
                worldObjectAnimator.SetInteger(ParamEnergy, energy);
            }
            if (Controller != null && Controller.Portrait != null && Controller.Portrait.PathIcon != null) {
                if (XDebug.Verify(Controller.Portrait.PathIcon.Text != null)) {
                    // Two paths show the raw energy number. Two others leave the text untouched.
                    // Any unknown path only logs an error.
                    switch (CardData.guid.value) {
                        case 772182121413973265ul:
                            Controller.Portrait.PathIcon.Text.text = energy.ToString();
                            break;
                        case 831228504288151294ul: // Turn of Seasons
                            // For example, energy 7 clamps to index 4, and -2 clamps to 0.
                            Controller.Portrait.PathIcon.Text.text = TurnOfSeasonsLookup[XMath.Clamp(energy, 0, 4)];
                            break;
                        case 744025280027763960ul: // Night Day
                            // Even energy gives "N". An odd value, including a negative one such
                            // as -1 whose remainder is -1, gives "D".
                            Controller.Portrait.PathIcon.Text.text = energy % 2 == 0 ? "N" : "D";
                            break;
                        case 283432959796209129ul:
                            Controller.Portrait.PathIcon.Text.text = energy.ToString();
                            break;
                        case 969589472071753652ul:
                        case 1022784975247314530ul:
                            break;
                        default:
                            XDebug.LogError(string.Format("Unrecognized path: {0}", CardData.guid));
                            break;
                    }
                }
            }
        }
        private void initSpecialEvents(Player player, GUID cardGuid)
        {
            // The extra prefab appears only for one specific path card, within the month and day
            // window checked against server time, and not in TwoHG matches.
            var serverTimeUtc = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
            const int stPatricksEventMonth = 3;
            if (serverTimeUtc.Month == stPatricksEventMonth && serverTimeUtc.Day >= 12 && serverTimeUtc.Day <= 18 && cardGuid == new GUID(1022784975247314530ul)) {
                if (SceneSingleton<GameController>.Instance.MatchType != MatchType.TwoHG) {
                    var bundle = "SpecialEvents/StPatricks/" + (player.IsFrontPlayer ? "LeprechaunFrontPlayer" : "LeprechaunBackPlayer");
                    var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(bundle);
                    if (XDebug.Verify(prefab != null)) {
                        // This instance is not stored in worldObject, so destroyWorldObject does
                        // not remove it directly.
                        XDebug.Verify(Instantiate(prefab, PathTargetTransform) != null);
                    }
                }
            }
        }
    }
}
