/*
 * Asks the QuickDock above this item to rearrange whenever the item is enabled or disabled; an
 * XPanel is required alongside it.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;

    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    [RequireComponent(typeof(XPanel))]
    public class DockItem : UIBehaviour
    {
        protected override void OnEnable()
        {
            this.rearrangeDock();
        }

        protected override void OnDisable()
        {
            this.rearrangeDock();
        }

        private void rearrangeDock()
        {
            // When no QuickDock is found, enabling or disabling has no effect on layout.
            var quickDock = this.GetComponentInParent<QuickDock>();

            if (quickDock != null)
            {
                quickDock.Rearrange();
            }
        }
    }
}
