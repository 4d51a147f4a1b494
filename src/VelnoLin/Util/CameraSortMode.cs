/*
 * Copies the opaque and transparency sort modes chosen in the Inspector onto the attached Camera.
 * This happens at Start and again whenever the values are validated in the editor.
 */
using UnityEngine;
using BrisaTec;

/// This script lets you customize the camera sorting
/// mode.
namespace VelnoLin.Util {
    [RequireComponent(typeof(Camera))]
    public class CameraSortMode : MonoBehaviour {
        
        public UnityEngine.Rendering.OpaqueSortMode OpaqueSortMode;
        public TransparencySortMode TransparencySortMode;

        private Camera _myCamera;

        /// <summary>
        /// Looks up the Camera on first use and caches it in _myCamera for later calls.
        /// </summary>
        private Camera myCamera {
            get {
                if (null == _myCamera) {
                    _myCamera = GetComponent<Camera>();
                    XDebug.Verify(myCamera != null);
                }
                return _myCamera;
            }
        }

        public void Start() {
            myCamera.opaqueSortMode = OpaqueSortMode;
            myCamera.transparencySortMode = TransparencySortMode;
        }

        /// <summary>
        /// Unity calls OnValidate when Inspector values change, so edits show on the camera without
        /// entering play mode.
        /// </summary>
        public void OnValidate() {
            myCamera.opaqueSortMode = OpaqueSortMode;
            myCamera.transparencySortMode = TransparencySortMode;
        }

    }
}
