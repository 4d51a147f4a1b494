/*
 * A band panel that hosts the store: showing it also instantiates and shows a StorePanel inside
 * Container, passing the show parameter along, and hiding it closes the StorePanel if one exists.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreBandPanel : XBandPanel<StoreBandPanel>
    {
        public Transform Container;

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            if( XDebug.Verify(Container != null ) )
            {
                StorePanel.InstantiateAndShow(Container, true, param);
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            if( StorePanel.IsInstantiated )
            {
                StorePanel.Instance.Close(true);
            }
        }
    }
}
