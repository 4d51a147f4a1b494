/*
 * Builds and drives one node of the crucible map. Initialize reads the layout, tile and mob
 * databases to place the node, fill its description text, give it a private copy of the portrait
 * material and spawn a chest when the state hints one, then pushes the stored completion flag to
 * the animators. After that, the node mostly turns calls and pointer events into animator booleans
 * for selection, reachability, occlusion and completion. Completion is either instant, or animated
 * in two steps: SetIsComplete(Action) stores a callback, and OnMobGlobeDefeated later animates
 * every connection outward and fires that callback once all of them report back.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public class CrucibleNode : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, IPointerDownHandler, IPointerExitHandler
    {
        /// <summary>
        /// Parameter names are hashed once per type, so every SetBool and SetTrigger call reuses
        /// the int ids instead of hashing strings again.
        /// </summary>
        private static readonly int animatorParamIsSelected = Animator.StringToHash("IsSelected");
        private static readonly int animatorParamIsReachable = Animator.StringToHash("IsReachable");
        private static readonly int animatorParamIsComplete = Animator.StringToHash("IsComplete");
        private static readonly int animatorParamAnimateIsComplete = Animator.StringToHash("AnimateIsComplete");
        private static readonly int animatorParamOcclude = Animator.StringToHash("Occlude");

        public Animator SelectionAnimator;
        public Animator HighlightAnimator;
        public Animator Animator;
        public Animator GlobeAnimator;
        public MeshRenderer BaseMesh;
        public MeshRenderer MobFace;
        public GameObject Pedestal;
        public TypogenicText NodeDescriptionText;

        /// <summary>
        /// Nothing in this class adds to the list. NonSerialized keeps Unity from saving it with
        /// the prefab or scene, so each instance starts with an empty list.
        /// </summary>
        [NonSerialized]
        public List<CrucibleNodeConnection> Connections = new List<CrucibleNodeConnection>();

        private CrucibleController crucibleController;

        private CrucibleNodeState state;
        /// <summary>
        /// Starts true, so an Occlude(true) before any Occlude(false) leaves the animators
        /// untouched.
        /// </summary>
        private bool isOccluding = true;

        private Material mobFaceMaterial;
        private CrucibleChest crucibleChest;

        private Action animateCompleteCallback;

        private bool isReachable;

        public int Id { get; private set; }

        public bool IsReachable
        {
            get => isReachable;
            set
            {
                isReachable = value;
                // The setter forwards to the highlight animator on every assignment, even when the
                // value does not change.
                HighlightAnimator.SetBool(animatorParamIsReachable, value);
            }
        }

        /// <summary>
        /// Reads through to the state object, so it reflects writes made by SetIsComplete(bool) and
        /// OnMobGlobeDefeated.
        /// </summary>
        public bool IsComplete => state.IsComplete;

        public bool IsExit { get; set; }

        public void Initialize(CrucibleController controller, int id, CrucibleNodeState state)
        {
            crucibleController = controller;
            Id = id;
            this.state = state;

            name = $"CrucibleNode({id})";

            // Initialize position and reachability from layout, store whether it is an exit node
            CrucibleLayoutData layoutData = MTSingleton<CrucibleLayoutDatabase>.Instance.Get(controller.CrucibleState.LayoutGuid);
            // Verify acts as a guard here: a missing layout or an out-of-range id skips placement,
            // leaving the node at its current position and not marked as an exit.
            if (XDebug.Verify(layoutData != null))
            {
                if (XDebug.Verify(layoutData.Nodes.IsValidIdx(id)))
                {
                    CrucibleLayoutNodeData layoutNodeData = layoutData.Nodes[id];
                    // Layout X maps to world X and layout Y to world Z, each scaled by the UI
                    // multiplier, while the height is kept. For example, PositionX 3 with
                    // multiplier x of 2 gives a world x of 6.
                    transform.position = new Vector3(layoutNodeData.PositionX * GlobalSingleton<GameDatabase>.Instance.uiData.CrucibleNodeOffsetMultiplier.x, transform.position.y, layoutNodeData.PositionY * GlobalSingleton<GameDatabase>.Instance.uiData.CrucibleNodeOffsetMultiplier.y);

                    // IsExit is only ever set to true here and never reset.
                    if (layoutData.ExitNode == id)
                    {
                        IsExit = true;
                    }
                }
            }

            // Obtain tile data
            CrucibleTileData tileData = MTSingleton<CrucibleTileDatabase>.Instance.Get(state.TileGuid);
            if (XDebug.Verify(tileData != null))
            {
                XDebug.LogError("NOT IMPLEMENTED");
            }

            // Pedestal and Mob Portrait
            if (state.MobGuid.IsValid)
            {
                // Setup Texts
                MobData mob = MTSingleton<WorldDatabase>.Instance.mobdb.Get(state.MobGuid);
                if (XDebug.Verify(mob != null))
                {
                    // A missing tile or an empty localized name falls back to the unknown-location
                    // text. The mob name gets the same kind of fallback below.
                    string location = tileData != null ? Localization.Get(tileData.Name) : null;
                    if (string.IsNullOrEmpty(location))
                    {
                        location = Localization.Get("Crucible_UnknownLocation");
                    }

                    string mobName = Localization.Get(mob.NameKey);
                    if (string.IsNullOrEmpty(mobName))
                    {
                        mobName = Localization.Get("Crucible_UnknownMob");
                    }

                    NodeDescriptionText.Text = Localization.GetFormatted("Crucible_NodeDescription", mob.Level, mobName, location);

                    // Portrait
                    CardData mobCard = null;
                    // Linear scan over every card for the first one whose name equals the mob's
                    // portrait name. With no match, the face keeps its prefab material.
                    foreach (CardData card in MTSingleton<CardDatabase>.Instance.byguid.Values)
                    {
                        if (card.name == mob.CruciblePortrait)
                        {
                            mobCard = card;
                            break;
                        }
                    }

                    if (XDebug.Verify(mobCard != null))
                    {
                        // Copying the renderer's material gives this node its own texture and
                        // offset without touching other nodes made from the same prefab. OnDestroy
                        // destroys this copy.
                        mobFaceMaterial = new Material(MobFace.material);
                        Texture2D texture = CardUtil.LoadTexture(mobCard.art, ArtTextureQuality.Default);
                        mobFaceMaterial.mainTexture = texture;
                        ArtDatabase.Instance.SetMaterialOffsetScale(mobFaceMaterial, texture, mobCard.square);
                        MobFace.material = mobFaceMaterial;
                    }
                }
            }
            else
            {
                // Nodes without a mob hide the pedestal, and neither the description text nor the
                // mob face is set.
                Pedestal.SetActive(false);
            }

            // Chest
            {
                CrucibleEventHint eventHint = state.EventHint;
                switch (eventHint)
                {
                    case CrucibleEventHint.None:
                        break;
                    case CrucibleEventHint.Chest:
                        // Only the Chest hint spawns anything. The chest is parented to this node
                        // without keeping its world position, so it sits at its prefab-relative
                        // offset.
                        crucibleChest = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CrucibleChest, transform, false);
                        crucibleChest.Initialize(crucibleController, this);
                        break;
                }
            }

            // Set isComplete status to update animator
            SetIsComplete(state.IsComplete);
        }

        private void OnDestroy()
        {
            if (mobFaceMaterial.ExistsInScene())
            {
                Destroy(mobFaceMaterial);
            }
        }

        public void Occlude(bool occlude)
        {
            // Only a change of value reaches the animators, and Animator and GlobeAnimator always
            // receive the same Occlude value.
            if (isOccluding != occlude)
            {
                isOccluding = occlude;

                if (occlude)
                {
                    Animator.SetBool(animatorParamOcclude, true);
                    GlobeAnimator.SetBool(animatorParamOcclude, true);
                }
                else
                {
                    Animator.SetBool(animatorParamOcclude, false);
                    GlobeAnimator.SetBool(animatorParamOcclude, false);
                }
            }
        }

        /// <summary>
        /// Instant path: writes the state and sets AnimateIsComplete to false, so the animators
        /// take the final look instead of playing the completion animation.
        /// </summary>
        public void SetIsComplete(bool isComplete)
        {
            state.IsComplete = isComplete;
            SetAnimateComplete(false, isComplete);
        }

        /// <summary>
        /// Animated path: does not write state.IsComplete itself. It stores the callback for
        /// OnMobGlobeDefeated, which writes the state and consumes the callback. A second call
        /// before that replaces the stored callback.
        /// </summary>
        public void SetIsComplete(Action callback)
        {
            animateCompleteCallback = callback;
            SetAnimateComplete(true, true);
        }

        private void SetAnimateComplete(bool animateIsComplete, bool isComplete)
        {
            // Globe parameters are skipped while its animator is not initialized, for example
            // while the object is inactive. The highlight animator is set regardless.
            if (GlobeAnimator.isInitialized)
            {
                GlobeAnimator.SetBool(animatorParamAnimateIsComplete, animateIsComplete);
                GlobeAnimator.SetBool(animatorParamIsComplete, isComplete);
            }

            HighlightAnimator.SetBool(animatorParamIsComplete, isComplete);
        }

        public void OnMobGlobeDefeated()
        {
            // The count and callback are captured before the loop because connectors that are
            // already reachable call back immediately, so the callback can fire inside this loop.
            // With three connections it fires when the third report brings the counter to 3, and
            // with none it is never invoked. The field is cleared afterwards so a later call
            // cannot fire it again.
            int connectionCount = Connections.Count;
            int connectionsAnimated = 0;
            Action completeCallback = animateCompleteCallback;
            foreach (CrucibleNodeConnection connection in Connections)
            {
                connection.Connector.AnimateReachable(connection.Other, () =>
                {
                    if (++connectionsAnimated >= connectionCount)
                    {
                        completeCallback?.Invoke();
                    }
                });
            }

            // Resets AnimateIsComplete to false while keeping IsComplete true, and records
            // completion in the state.
            SetIsComplete(true);
            animateCompleteCallback = null;
        }

        public void OpenChest(List<Item> items, Action callback)
        {
            if (XDebug.Verify(crucibleChest != null))
            {
                crucibleChest.Open(items, callback);
                // Clearing the hint records in the state that this chest has been opened. Without
                // a chest, Verify fails and nothing changes.
                state.EventHint = CrucibleEventHint.None;
            }
        }

        public void DestroyChest()
        {
            GameObjectUtil.SafeDestroy(ref crucibleChest);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            SelectionAnimator.SetBool(animatorParamIsSelected, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SelectionAnimator.SetBool(animatorParamIsSelected, false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Zoom goes through the scene singleton controller rather than the controller stored
            // in Initialize.
            SceneSingleton<CrucibleController>.Instance.Zoom(this);
        }
    }
}
