/*
 * Scene singleton that holds a Camera and a Canvas set in the inspector.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class OverlayCamera : SceneSingleton<OverlayCamera>
    {
        public Camera Camera;
        public Canvas Canvas;
    }
}
