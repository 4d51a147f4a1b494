/*
 * Context menu type whose items are keyed by DBID values.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Ccg;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class SocialContextMenu : ContextMenu<DBID>
    {
    }
}
