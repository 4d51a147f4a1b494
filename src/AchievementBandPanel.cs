/*
 * Band panel that fills its Container with the achievement list when shown, hides that list when
 * it is hidden itself, and wires a button that takes the main menu to the daily missions panel.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AchievementBandPanel : XBandPanel<AchievementBandPanel>
    {
        public Transform Container;
        public ProxyButton GoToMissionsButton;

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            // A missing Container only skips filling the list; the missions button is still wired
            // below.
            if (XDebug.Verify(Container != null, new ParamGuard()))
            {
                AchievementPanel.Show(Container);
            }

            ProxyButton.VerifySetButtonClickHandler(GoToMissionsButton, onClickGoToMissions);
        }

        void onClickGoToMissions()
        {
            // The achievements panel is popped first, then the daily missions panel is shown in
            // its place.
            MainMenu2.Instance.PopPanel(EPanel.Achievements, false, false);
            MainMenu2.Instance.ShowPanel(EPanel.DailyMissions, false);
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            if (AchievementPanel.Instance != null)
            {
                AchievementPanel.Instance.Hide(immediate);
            }
        }
    }
}
