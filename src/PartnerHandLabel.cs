/*
 * Shows a player's localized hand label, starting hidden, and hides or shows itself as a minimized
 * flag changes.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class PartnerHandLabel : XPanel {
        public Text Text = null;

        public void Init(Player player) {
            if (XDebug.Verify(Text != null)) {
                Text.text = Localization.GetFormatted("PlayerHandLabel", player.Name);
            }

            // Deactivated even when Text is missing, so only UpdateMinimized brings it back.
            gameObject.SetActive(false);
        }

        public void UpdateMinimized(bool minimized) {
            if (minimized) {
                Hide();
            } else {
                Show();
            }
        }
    }
}
