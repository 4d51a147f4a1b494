/*
 * Band panel that also shows DailyMissionsPanel inside its Container when shown. When hidden, it
 * hides the current DailyMissionsPanel instance, if there is one, and passes along the same
 * immediate flag.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DailyMissionsBandPanel : XBandPanel<DailyMissionsBandPanel>
    {
        public Transform Container;

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);
            if (XDebug.Verify(null != Container))
                DailyMissionsPanel.Show(Container);
        }
        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
            if (null != DailyMissionsPanel.Instance)
                DailyMissionsPanel.Instance.Hide(immediate);
        }
    }
}
