/*
 * Holds one rectangular overlay hotspot: its hotspot type, IID and GUID, position and size, with
 * optional tooltip and subentity lists that stay null until filled. AddTooltip passes the tooltips
 * field by ref to XList.GetAndCreateIfNull before appending to it.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    class TwitchOverlayEntity
    {
        public TwitchOverlayHotspotType type;
        public IID iid;
        public GUID guid;
        public float x, y, width, height;

        public System.Collections.Generic.List<TwitchOverlayTooltip> tooltips;
        public System.Collections.Generic.List<TwitchOverlayContainedEntity> subentities;

        private TwitchOverlayEntity() { }
        public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, float x, float y, float width, float height)
        {
            this.type = type;
            this.iid = iid; this.guid = guid;
            this.x = x; this.y = y;
            this.width = width; this.height = height;
        }

        /// <summary>
        /// Only the x and y components are kept. For example, pos (1,2,5) and size (3,4,0) give
        /// x=1, y=2, width=3, height=4.
        /// </summary>
        public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, Vector3 pos, Vector3 size)
            : this(type, iid, guid, pos.x, pos.y, size.x, size.y) { }

        public void AddTooltip(string title, string description, params string[] values)
        {
            XList.GetAndCreateIfNull(ref tooltips).Add(new TwitchOverlayTooltip(title, description, values));
        }
    }
}
