/*
 * Loads a login-notification prefab chosen by GUID, instantiates it under the main menu's load-in
 * parent tagged with that GUID, and asks the main menu to show it as the login-notification panel.
 * PanelStackShow stores the panel in a static field and sets its modal state. PanelStackHide
 * clears that field, releases the modal state, acknowledges the notification by its stored GUID
 * and hides the panel. The parameterless TryShow consumes the controller's pending GUID, resetting
 * it only when a panel was actually shown.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Added at runtime so that PanelStackHide can tell which notification to acknowledge.
    /// </summary>
    public class LoginNotificationPanelData : MonoBehaviour
    {
        public GUID Guid;
    }

    public class LoginNotificationPanel
    {
        /// <summary>
        /// Holds a single panel; a second PanelStackShow overwrites the first.
        /// </summary>
        static XPanel loginNotificationPanel;

        public static void TryShow()
        {
            if (TryShow(GlobalSingleton<ClientController>.Instance.LoginNotificationGuid))
            {
                // Reset only on success, so a notification that could not be shown, for instance
                // before the main menu exists, stays pending for a later call.
                GlobalSingleton<ClientController>.Instance.LoginNotificationGuid = GUID.Invalid; 
            }
        }

        public static bool TryShow(GUID notificationGuid)
        {
            bool shown = false;

            if (notificationGuid.IsValid && SceneSingleton<MainMenu2>.IsInstantiated)
            {
                LoginNotificationData guidData = MTSingleton<LoginNotificationDatabase>.Instance.Get(notificationGuid);
                if (guidData != null)
                {
                    // The resource path is the LoginNotifications folder followed by the data's
                    // Prefab name.
                    string prefabResourcePath = "LoginNotifications/" + guidData.Prefab;
                    GameObject prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(prefabResourcePath);
                    if (prefab != null)
                    {
                        var instance = GameObject.Instantiate<GameObject>(prefab, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent);

                        var data = instance.AddComponent<LoginNotificationPanelData>();
                        data.Guid = notificationGuid;

                        SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.LoginNotification, false, instance);
                        shown = true;
                    }
                    else
                    {
                        XDebug.LogWarning("Could not load login notification resource {0}", prefabResourcePath);
                    }
                }
            }

            return shown;
        }

        public static void PanelStackShow(bool pushed, bool immediate, object untypedPanel)
        {
            // Accepts either an XPanel or a GameObject carrying one, since TryShow passes the
            // instantiated GameObject.
            XPanel panel = untypedPanel as XPanel;
            if (panel == null)
            {
                GameObject go = untypedPanel as GameObject;
                if (go != null)
                {
                    panel = go.GetComponent<XPanel>();
                }
            }

            if (XDebug.Verify(panel != null))
            {
                loginNotificationPanel = panel;

                ClientController.SetModalStateForPanel(EPanel.LoginNotification, ModalState.LoginNotification, panel, pushed, null);

                panel.Show(immediate);
            }
        }

        public static void PanelStackHide(bool popped, bool immediate)
        {
            // The field is cleared before any work, so a repeated hide call finds nothing to do.
            XPanel panel = loginNotificationPanel;
            loginNotificationPanel = null;
            if (panel != null)
            {
                ClientController.ClearOrSuppressModalStateForPanel(ModalState.LoginNotification, panel, popped);

                var data = panel.GetComponent<LoginNotificationPanelData>();
                if(XDebug.Verify(data != null))
                {
                    GlobalSingleton<ClientController>.Instance.AcknowledgeLoginNotification(data.Guid);
                }

                // The sound and hide steps run only for an active panel, but the acknowledgement
                // above runs even when the panel is inactive.
                if (panel.IsActive())
                {
                    if (popped == true)
                    {
                        GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D();
                    }

                    panel.Hide(immediate);
                }
            }
        }
    }
}
