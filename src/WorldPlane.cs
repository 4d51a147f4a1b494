/*
 * Shows a world map for one area: a terrain, a marker for each of the area's nodes, the area name
 * and a live clock, with a camera the player drags across the map. Update polls a pending resource
 * load. When the load finishes, InitArea replaces the terrain, reads the area record for the GUID
 * in asyncArea and rebuilds the node markers. Drag callbacks move the camera within fixed bounds
 * and keep IsDragging set while a drag is under way. Nodes act through ExecuteNodeFunc, which
 * dispatches on the node's function.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class WorldPlane : SceneSingleton<WorldPlane>, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public Camera myCamera;
        public Image portrait;
        public Text nameText;
        public Text areaText;
        public Text timeText;
        public Transform nodes;
        public Terrain terrain;
        public GameObject markerPrefab;
        public Button exitButton;
        public DialogueUi dialogueUi;

        DateTime curTime;
        AreaData areaData;
        /// <summary>
        /// The area node at (0, 0). It gets no marker and instead backs the exit button.
        /// </summary>
        NodeData exitNode;

        bool dragging;

        /// <summary>
        /// GUID of the area whose asset is loading. InitArea reads the area record by this GUID, so
        /// it has to match the asset the request returns.
        /// </summary>
        BrisaTec.GUID asyncArea;
        ResourceRequest areaLoadRequest;

        public bool IsDragging
        {
            get { return dragging; }
        }

        public void Start()
        {
            dialogueUi.Hide();
            InitPlayer();
            InitArea();
            UpdateTime();
        }

        public void Update()
        {
            UpdateTime();
            UpdateAsyncLoadRequest();
        }

        /// <summary>
        /// Checked every frame. The request is dropped once its asset is applied, so each load
        /// initializes the area only once.
        /// </summary>
        void UpdateAsyncLoadRequest()
        {
            if (areaLoadRequest != null)
            {
                if (areaLoadRequest.isDone)
                {
                    InitArea(areaLoadRequest.asset as GameObject);
                    areaLoadRequest = null;
                }
            }
        }

        void InitPlayer()
        {

        }

        void InitArea() { }

        void AsyncLoadArea( BrisaTec.GUID areaguid)
        {
            asyncArea = areaguid;
            MTSingleton<WorldDatabase>.Instance.GetArea(areaguid);
            XDebug.LogError("NOT IMPLEMENTED");
        }

        /// <summary>
        /// Swaps in a loaded area. The old terrain object is destroyed first, then the asset is
        /// instantiated, its Terrain component is placed at the local origin and the markers are
        /// rebuilt on it. The asset has to carry a Terrain component, because the markers sample
        /// its height.
        /// </summary>
        void InitArea(GameObject areaAsset)
        {
            if (terrain != null)
            {
                GameObject.Destroy(terrain.gameObject);
            }

            areaData = MTSingleton<WorldDatabase>.Instance.GetArea(asyncArea);

            GameObject g = GameObject.Instantiate(areaAsset);
            terrain = g.GetComponent<Terrain>();
            terrain.transform.localPosition = Vector3.zero;

            areaText.text = Localization.Get(areaData.name);

            InitNodes();
        }

        /// <summary>
        /// Rebuilds the markers from scratch. The exit button is hidden and old markers are
        /// destroyed before the node database is scanned, so nodes from a previous area do not
        /// remain. Every node is checked, and only nodes whose area matches the current one are
        /// used.
        /// </summary>
        void InitNodes()
        {
            exitButton.gameObject.SetActive(false);
            exitNode = null;

            nodes.gameObject.DestroyChildren();
            var nodedb = MTSingleton<WorldDatabase>.Instance.nodedb;
            foreach (var v in nodedb.byguid)
            {
                if (v.Value.area == areaData.guid)
                {
                    // A node at exactly (0, 0) becomes the exit instead of a marker; if several
                    // nodes sit there, the last one visited wins.
                    if (v.Value.x == 0.0f && v.Value.y == 0.0f)
                    {
                        exitNode = v.Value;
                        exitButton.gameObject.SetActive(true);
                        continue;
                    }

                    InitNode(v.Value);
                }
            }
        }

        /// <summary>
        /// Node x and y are map coordinates on the terrain's x and z axes, clamped to the terrain
        /// size. For example, on a 500 by 300 terrain a node at (520, -10) lands at x 500, z 0. The
        /// height is sampled from the top of the terrain's height range and then raised by the
        /// node's zoffs.
        /// </summary>
        void InitNode(NodeData nodeData)
        {
            GameObject md = GameObject.Instantiate(markerPrefab);
            MapNode map = md.GetComponent<MapNode>();
            float x = XMath.Clamp(nodeData.x, 0.0f, terrain.terrainData.size.x);
            float z = XMath.Clamp(nodeData.y, 0.0f, terrain.terrainData.size.z);
            Vector3 pickSample = new Vector3(x, terrain.terrainData.size.y, z);
            float y = terrain.SampleHeight(pickSample) + nodeData.zoffs;
            Vector3 map_xyz = new Vector3(x, y, z);
            map.Init(nodes, nodeData, map_xyz);
        }

        /// <summary>
        /// Skipped when no clock text is assigned. Otherwise it shows the local time as two-digit
        /// fields, so 9:05:03 is shown as 09:05:03.
        /// </summary>
        void UpdateTime()
        {
            if (timeText == null)
                return;

            curTime = System.DateTime.Now.ToLocalTime();
            timeText.text = String.Format("{0:00}:{1:00}:{2:00}", curTime.Hour, curTime.Minute, curTime.Second);
        }

        #region Drag
        public void OnBeginDrag(PointerEventData eventData)
        {
            dragging = true;
        }

        /// <summary>
        /// The pointer delta is negated so the map follows the finger, clamped per axis to the
        /// configured maximum speed, then scaled by sensitivity and frame time. For example,
        /// delta.x 50 with a maximum of 30, sensitivity 2 and a 0.02 s frame moves the camera x by
        /// -1.2. The result is clamped to x 200 to 360 and z 20 to 160; screen y drives world z,
        /// and the camera height stays unchanged.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            float maxSpeedX = GlobalSingleton<GameDatabase>.Instance.worldData.MaxWorldScrollSpeedX;
            float maxSpeedZ = GlobalSingleton<GameDatabase>.Instance.worldData.MaxWorldScrollSpeedZ;


            float cameraSpeed_x = XMath.Clamp(-eventData.delta.x, -maxSpeedX, maxSpeedX);
            float cameraSpeed_z = XMath.Clamp(-eventData.delta.y, -maxSpeedZ, maxSpeedZ);

            float vx = myCamera.transform.position.x + cameraSpeed_x * GlobalSingleton<GameDatabase>.Instance.worldData.WorldScrollSenstivityX * Time.deltaTime;
            vx = XMath.Clamp(vx, 200f, 360f);

            float vz = myCamera.transform.position.z + cameraSpeed_z * GlobalSingleton<GameDatabase>.Instance.worldData.WorldScrollSenstivityZ * Time.deltaTime;
            vz = XMath.Clamp(vz, 20f, 160f);

            myCamera.transform.position = new Vector3(vx, myCamera.transform.position.y, vz);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
        }
        #endregion

        #region Node Functions
        public void GoArea(NodeData nodedata)
        {
        }
        #endregion

        /// <summary>
        /// Only GoArea has an action; None and every other value do nothing.
        /// </summary>
        public void ExecuteNodeFunc(NodeData nodeData)
        {
            NodeFunc nf = nodeData.nodefunc;
            switch (nf)
            {
                case NodeFunc.GoArea:
                    WorldPlane.Instance.GoArea(nodeData);
                    break;
                case NodeFunc.None:
                default:
                    break;
            }
        }

        /// <summary>
        /// InitNodes activates the exit button only when it finds an exit node, and it sets
        /// exitNode at the same time.
        /// </summary>
        public void OnExitButtonClick()
        {
            ExecuteNodeFunc(exitNode);
        }

    }
}
