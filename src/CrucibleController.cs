/*
 * Runs the crucible map scene. On start it loads the crucible state, either from the static cache
 * or from the client. It builds one node per state entry, links nodes by the layout's connections,
 * marks completed nodes and their neighbours reachable, and zooms straight to the current node
 * when a game is in progress. Each frame it reads crucible net messages and turns rewards and node
 * completions into queued actions. Update runs these one at a time, only while no other action or
 * zoom is running, and each action's completion callback frees the queue. Zooming moves the camera
 * to a node under a modal state whose end moves it back, and Engage starts a match and loads the
 * combat scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleController : SceneSingleton<CrucibleController>
    {
        private static readonly int animatorParamEngageInactive = Animator.StringToHash("Inactive");

        public CrucibleState CrucibleState
        {
            get
            {
                return crucibleState;
            }
        }

        public Transform MainCameraTarget;
        public Transform NodeZoomTarget;
        public Transform ConnectorsParent;
        public Transform NodeParent;
        public float NodeZoomTime;
        public float NodeUnzoomTime;
        public Button EngageButton;
        public Button BackButton;
        public Transform RewardTarget;
        public float NodeRewardToDisplayTime;
        public Transform ZoomOcclusionVolumeScalar;
        public BoxCollider ZoomOcclusionVolume;

        /// <summary>
        /// Being static, the loaded state outlives this scene instance, and Start reuses it instead
        /// of requesting it again.
        /// </summary>
        private static CrucibleState crucibleState = null;

        /// <summary>
        /// Keys are indices into state.Nodes, the same ids that layout connections, messages and
        /// CurrentNodeId are looked up by.
        /// </summary>
        private Dictionary<int, CrucibleNode> idToCrucibleNode = new Dictionary<int, CrucibleNode>();

        private CrucibleNode zoomedNode = null;
        private bool isPresenting;
        /// <summary>
        /// True from the start of Zoom until OnZoomed, which holds queued presentations back while
        /// the camera moves.
        /// </summary>
        private bool zooming;

        /// <summary>
        /// Presentation actions waiting their turn. Each must eventually call
        /// OnPresentationComplete, or later actions never run.
        /// </summary>
        private readonly Queue<System.Action> presentationQueue = new Queue<System.Action>();

        private void Start()
        {
            // Called before ClientController.Instance is used below.
            ClientController.ApplicationInitialize();

            if (crucibleState == null)
            {
                ClientController.Instance.GetCrucibleState(OnLoadedCrucibleState);
            }
            else
            {
                // The cached path passes null for decks, which this handler does not read.
                OnLoadedCrucibleState(crucibleState, null);
            }
        }

        private void OnLoadedCrucibleState(CrucibleState state, List<STuple<DBID, string>> decks)
        {
            crucibleState = state;

            // A node's id is its list index. For example, three state nodes get ids 0, 1 and 2.
            for (int i = 0; i < state.Nodes.Count; ++i)
            {
                CrucibleNode instance = Instantiate(
                    GameDatabase.Instance.prefabs.CrucibleNode, NodeParent, false);
                instance.Initialize(this, i, state.Nodes[i]);
                idToCrucibleNode.Add(i, instance);
            }

            CrucibleLayoutData layout = MTSingleton<CrucibleLayoutDatabase>.Instance.Get(state.LayoutGuid);
            // If no layout is found for the guid, the nodes are built without connectors or
            // connections.
            if (XDebug.Verify(layout != null))
            {
                foreach (CrucibleNodeConnectionData connectionData in layout.Connections)
                {
                    CrucibleNode node1 = GetNodeOrVerify(connectionData.Id1);
                    CrucibleNode node2 = GetNodeOrVerify(connectionData.Id2);
                    // A connection naming an unknown id is skipped after the warning from
                    // GetNodeOrVerify.
                    if (node1 != null && node2 != null)
                    {
                        CrucibleNodeConnector nodeConnector = Instantiate(
                            GameDatabase.Instance.prefabs.CrucibleNodeConnector, ConnectorsParent);
                        nodeConnector.Initialize(node1, node2);

                        // Each link is recorded on both ends, so the reachability pass below
                        // spreads to neighbours on either side.
                        node1.Connections.Add(new CrucibleNodeConnection(node2, nodeConnector));
                        node2.Connections.Add(new CrucibleNodeConnection(node1, nodeConnector));
                    }
                }
            }

            // Complete nodes, their neighbours and the connectors between them become reachable.
            // In a chain 0-1-2 with only 0 complete, nodes 0 and 1 are set reachable but 2 is not.
            foreach (CrucibleNode node in idToCrucibleNode.Values)
            {
                if (node.IsComplete)
                {
                    node.IsReachable = true;

                    foreach (CrucibleNodeConnection connection in node.Connections)
                    {
                        connection.Connector.IsReachable = true;
                        connection.Other.IsReachable = true;
                    }
                }
            }

            // With a game in progress, the camera jumps to the current node with an animation
            // length of 0 rather than animating.
            if (state.CurrentSGameId.IsValid)
            {
                if (XDebug.Verify(idToCrucibleNode.TryGetValue(state.CurrentNodeId, out CrucibleNode currentCrucibleNode)))
                {
                    Zoom(currentCrucibleNode, 0.0f);
                }
            }
        }

        /// <summary>
        /// Returns null when the id is missing, so callers must check the result.
        /// </summary>
        private CrucibleNode GetNodeOrVerify(int id)
        {
            CrucibleNode node = null;
            if (!XDebug.Verify(idToCrucibleNode.TryGetValue(id, out node)))
            {
                XDebug.LogWarning("Failed to get crucible node with id: {0}", id);
            }

            return node;
        }

        private void Update()
        {
            // Messages are polled only once state has loaded, since their handlers read the node
            // dictionary and CrucibleState.Id.
            if (crucibleState != null)
            {
                HandleNetMessages();
            }

            if (presentationQueue.Count > 0 && !isPresenting && !zooming)
            {
                // The flag is set before the action runs, so an action that completes
                // synchronously still leaves it cleared.
                isPresenting = true;
                presentationQueue.Dequeue()();
            }
        }

        private void HandleNetMessages()
        {
            var messages = ClientController.Instance.GetCrucibleMessages();
            foreach (NetMessage message in messages)
            {
                // Message types other than these three are ignored.
                switch (message.EMessage)
                {
                    case EMessage.CrucibleEventRewardGold:
                        HandleTypedMessage<CrucibleEventRewardGold_FeCl>(message, HandleCrucibleEventRewardGold);
                        break;
                    case EMessage.CrucibleEventRewardChest:
                        HandleTypedMessage<CrucibleEventRewardChest_FeCl>(message, HandleCrucibleEventRewardChest);
                        break;
                    case EMessage.CrucibleNodeComplete:
                        HandleTypedMessage<CrucibleNodeComplete_FeCl>(message, HandleCrucibleNodeComplete);
                        break;
                }
            }
        }

        /// <summary>
        /// Casts the message to the handler's type; a null message or a failed cast is reported and
        /// the handler is not called.
        /// </summary>
        private static void HandleTypedMessage<T>(NetMessage message, System.Action<T> handler) where T : NetMessage
        {
            if (XDebug.Verify(message != null))
            {
                T typed = message as T;
                if (XDebug.Verify(typed != null))
                {
                    handler(typed);
                }
                else
                {
                    XDebug.LogWarning("Failed to cast message of type: {0} to {1}", message.GetType(), typeof(T));
                }
            }
        }

        private void HandleCrucibleEventRewardGold(CrucibleEventRewardGold_FeCl message)
        {
            // The reward object is instantiated as soon as the message arrives, but is only
            // initialized when its queued action runs.
            CrucibleReward crucibleReward = Instantiate(GameDatabase.Instance.prefabs.CrucibleRewardGoldPieces);

            string text = Localization.Get("Crucible_RewardGold");
            // The amount is appended only when a localized string exists. For example, an amount
            // of 50 gives "text×50".
            if (!string.IsNullOrEmpty(text))
            {
                text = $"{text}×{message.Amount}";
            }

            presentationQueue.Enqueue(()
                => crucibleReward.Initialize(message.Amount, text, OnPresentationComplete));
        }

        private void HandleCrucibleEventRewardChest(CrucibleEventRewardChest_FeCl message)
        {
            // Chest messages for another crucible id or an unknown node are dropped without
            // queueing anything.
            if (XDebug.Verify(message.CrucibleId == CrucibleState.Id)
                && XDebug.Verify(idToCrucibleNode.TryGetValue(message.NodeId, out CrucibleNode node)))
            {
                presentationQueue.Enqueue(()
                    => node.OpenChest(message.Items, OnPresentationComplete));
            }
        }

        private void HandleCrucibleNodeComplete(CrucibleNodeComplete_FeCl message)
        {
            if (XDebug.Verify(idToCrucibleNode.TryGetValue(message.NodeId, out CrucibleNode node)))
            {
                presentationQueue.Enqueue(()
                    =>
                {
                    // For an exit node, the MainMenu load is requested and the node is still
                    // marked complete.
                    if (node.IsExit)
                    {
                        ClientController.Instance.LoadScene("MainMenu");
                    }

                    node.SetIsComplete(OnPresentationComplete);
                });
            }
        }

        private void OnPresentationComplete()
        {
            isPresenting = false;
        }

        public void Zoom(CrucibleNode node)
        {
            Zoom(node, NodeZoomTime);
        }

        /// <summary>
        /// An animLength of 0 gives the immediate jump used when resuming a game.
        /// </summary>
        private void Zoom(CrucibleNode node, float animLength)
        {
            zoomedNode = node;
            zooming = true;

            ModalStates.Instance.Set(ModalState.CrucibleNodeZoom, node, OnNodeZoomModalStateEnd);

            Camera camera = Camera.main;
            GameObject cameraRoot = camera.gameObject;

            // create the target pose...
            Vector3 cameraToNodeVector = node.transform.position - cameraRoot.transform.position;
            // The y component is dropped, so the rotation only yaws toward the node and ignores
            // any height difference.
            Quaternion rotation = Quaternion.LookRotation(new Vector3(cameraToNodeVector.x, 0.0f, cameraToNodeVector.z));
            // NodeZoomTarget's local offset is applied in that yaw frame, so the camera ends at
            // the same relative spot whichever side it approaches from.
            Vector3 position = node.transform.position +
                rotation * NodeZoomTarget.localPosition;
            Quaternion targetRotation = rotation * NodeZoomTarget.rotation;

            // animate...
            cameraRoot.transform.SetParent(null);
            // The camera was just detached from its parent so the path runs in world space;
            // OnNodeZoomEnd reparents it to MainCameraTarget.
            AnimPath.Animate(cameraRoot, new AnimPath.Node(position, targetRotation, animLength), OnZoomed);

            // The description text keeps the prefab's default offset, turned by the same yaw so it
            // sits the same way relative to the camera.
            node.NodeDescriptionText.transform.localPosition =
                rotation * GameDatabase.Instance.prefabs.CrucibleNode.NodeDescriptionText.transform.localPosition;

            // The occlusion box is rotated toward the node, centred on the ground midway between
            // camera and node, and stretched along z to their distance. For example, at a distance
            // of 10 its z scale is 10. The camera position used is its position before the zoom
            // animation.
            ZoomOcclusionVolumeScalar.rotation = rotation;
            Vector3 centerPos = (cameraRoot.transform.position + node.transform.position) * 0.5f;
            centerPos.y = 0.0f;
            ZoomOcclusionVolumeScalar.position = centerPos;
            ZoomOcclusionVolumeScalar.localScale = new Vector3(1.0f, 1.0f, cameraToNodeVector.magnitude);

            foreach (CrucibleNode otherNode in idToCrucibleNode.Values)
            {
                // Every other node inside the box gets Occlude(false); OnNodeZoomEnd later calls
                // Occlude(true) on all nodes.
                if (otherNode != node
                    && ZoomOcclusionVolume.bounds.Contains(otherNode.transform.position))
                {
                    otherNode.Occlude(false);
                }
            }
        }

        private void OnZoomed()
        {
            zooming = false;

            EngageButton.gameObject.SetActive(true);
            BackButton.gameObject.SetActive(true);

            EngageButton.gameObject.GetComponent<Animator>().SetBool(animatorParamEngageInactive, false);
            // Engage is enabled only for a node that is reachable and not yet complete.
            EngageButton.interactable = zoomedNode.IsReachable
                && !zoomedNode.IsComplete;
        }

        /// <summary>
        /// Clearing the modal state is what triggers OnNodeZoomModalStateEnd, which runs the unzoom
        /// animation.
        /// </summary>
        public void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CrucibleNodeZoom);
        }

        private void OnNodeZoomModalStateEnd()
        {
            EngageButton.gameObject.GetComponent<Animator>().SetBool(animatorParamEngageInactive, true);
            AnimPath.Animate(Camera.main.gameObject, new AnimPath.Node(
                MainCameraTarget.position, MainCameraTarget.rotation, NodeUnzoomTime), OnNodeZoomEnd);
            // Cleared when unzooming starts, so Back does nothing from here on and Engage fails
            // its check.
            zoomedNode = null;
        }

        private void OnNodeZoomEnd()
        {
            Camera.main.transform.SetParent(MainCameraTarget);
            EngageButton.gameObject.SetActive(false);
            BackButton.gameObject.SetActive(false);

            foreach (CrucibleNode node in idToCrucibleNode.Values)
            {
                node.Occlude(true);
            }
        }

        public void OnEngageButtonClicked()
        {
            if (XDebug.Verify(zoomedNode != null))
            {
                // The match uses the zoomed node's id, and the result arrives in
                // OnCrucibleMatchStarted.
                ClientController.Instance.StartCrucibleMatch(
                    crucibleState.Id,
                    zoomedNode.Id,
                    OnCrucibleMatchStarted);
            }
        }

        public void OnBackeButtonClicked()
        {
            if (zoomedNode != null)
            {
                Unzoom();
            }
        }

        private void OnCrucibleMatchStarted(GameSetup gameSetup, string error)
        {
            // Any non-empty error string keeps the player on this scene with a warning.
            if (XDebug.Verify(string.IsNullOrEmpty(error)))
            {
                CombatSceneParameters.Instance.GameSetup = gameSetup;
                SceneManager.LoadScene("combat");
            }
            else
            {
                XDebug.LogWarning("Failed to start match: {0}", error);
            }
        }
    }
}
