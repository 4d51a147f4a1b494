/*
 * Runs a Unity panel where a player asks for a password reset email. The panel is built once from
 * a prefab held by the game database and kept in a static field. Each time it is shown, it
 * registers its modal state with the client controller. The button starts a coroutine on the
 * client controller that shows a cancellable waiting panel, loads the site config and posts the
 * email as JSON to the website. The HTTP result then picks the outcome: a success dialog that
 * clears this panel's modal state, an error dialog, or per-field error labels filled from a 400
 * response body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Environment = System.Environment;

namespace BrisaTec.Ccg
{
    public class ResetPasswordPanel : BrisaTec.Util.XPanel
    {
        public ProxyInputField EmailInputField;
        public ProxyButton ResetPasswordButton;
        public Text OverallErrors;
        public Text EmailErrors;

        /// <summary>
        /// Guards Initialize so the click handler is registered only once per instance.
        /// </summary>
        private bool initialized;

        private static ResetPasswordPanel instance;

        /// <summary>
        /// Handle for the reset coroutine, passed by reference to the start helper on each click.
        /// </summary>
        private Coroutine DoPasswordResetCoroutine;

        public static ResetPasswordPanel Instance
        {
            get
            {
                return instance;
            }
        }

        public static bool IsInstantiated
        {
            get
            {
                return instance != null;
            }
        }

        /// <summary>
        /// Only the first call instantiates and initializes; later calls reuse the stored instance
        /// and just show it. The result is true on every path.
        /// </summary>
        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = UnityEngine.Object.Instantiate(
                    BrisaTec.Util.GlobalSingleton<Ccg.GameDatabase>.Instance.prefabs.ResetPasswordPanel, parent, false);
                instance.Initialize();
            }
            // The arguments are swapped to match the Show(immediate, pushed) overload's order.
            Instance.Show(immediate, pushed);
            return true;
        }

        private void Initialize()
        {
            if (initialized)
                return;
            ProxyButton.VerifySetButtonClickHandler(ResetPasswordButton, OnResetPasswordButtonClicked);
            initialized = true;
        }

        /// <summary>
        /// Returns the website URL for the path only when a server site config is loaded. Otherwise
        /// it shows a connect-failed dialog and returns null, so callers must check for null.
        /// </summary>
        private string WebsiteUrlOrNetworkErrorDialog(string path)
        {
            if (SiteConfig.ServerInstance != null)
            {
                return SiteConfig.Instance.GetWebsiteUrl(path);
            }
            GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"), null);
            return null;
        }

        /// <summary>
        /// This override is empty, so calling Show(bool) through the base type does nothing; the
        /// panel must be shown with Show(immediate, pushed).
        /// </summary>
        public override void Show(bool immediate = false)
        {
        }

        public void Show(bool immediate, bool pushed)
        {
            base.Show(immediate);
            SetActive(true);
            // The callback handed to the modal state hides this panel as popped.
            ClientController.SetModalStateForPanel(EPanel.ResetPasswordPanel, ModalState.ResetPasswordPanel, instance, pushed,
                () => { HideIfVisible(true); });
        }

        /// <summary>
        /// Acts on the static instance and does nothing when none exists or it is already inactive.
        /// </summary>
        public void HideIfVisible(bool popped)
        {
            if (instance != null && instance.IsActive())
            {
                instance.hide(popped);
            }
        }

        /// <summary>
        /// Releases the modal state before hiding. The close sound plays only for popped hides, and
        /// only when the sound asset is set.
        /// </summary>
        private void hide(bool popped)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.ResetPasswordPanel, instance, popped);
            if (popped)
            {
                var moonaAudio = Util.GlobalSingleton<AudioData>.Instance.UiOptionsClose;
                if (moonaAudio != null)
                {
                    moonaAudio.Play2D();
                }
            }
            Hide(false);

        }

        void OnResetPasswordButtonClicked()
        {
            Util.MonoBehaviourUtil.SafeStartSingleCoroutine(Util.GlobalSingleton<ClientController>.Instance, ref DoPasswordResetCoroutine, DoPasswordReset());
        }

        IEnumerator DoPasswordReset()
        {
            Util.SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_ResettingPassword"), true);
            // Waits while the cancel panel is open. The handler below sets keepWaiting to false
            // only when the close was a cancel, so a normal close leaves it true.
            var cancelYieldInstruction = new YieldInstructionBasic(true);
            EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
            // The handler unsubscribes itself, so it runs at most once. It is declared as null
            // first so the lambda can refer to itself.
            onClosed = (sender, args) =>
            {
                CancelModalPanel.Instance.Closed -= onClosed;
                cancelYieldInstruction.keepWaiting = !args.Canceled;
            };
            CancelModalPanel.Instance.Closed += onClosed;


            var getSiteConfigYieldInstruction = new YieldInstructionBasic(true);
            string siteConfigError = null;
            Util.GlobalSingleton<ClientController>.Instance.GetSiteConfig((siteConfig, error) =>
            {
                siteConfigError = error;
                getSiteConfigYieldInstruction.keepWaiting = false;
            });
            // Resumes on whichever comes first: the site config callback or a cancel.
            yield return new AnyYieldInstruction(new IYieldInstruction[] { getSiteConfigYieldInstruction, cancelYieldInstruction });

            // Success is judged by the loaded config, not by the error string. When the user
            // cancelled, keepWaiting is false and no error dialog is shown.
            if (SiteConfig.ServerInstance == null)
            {
                ModalStates.Instance.Clear(ModalState.CancelModalPanel);

                if (cancelYieldInstruction.keepWaiting)
                {
                    GameDialog.ShowOk(Localization.TryLocalize(siteConfigError));
                }

                yield break;
            }

            var url = SiteConfig.Instance.GetWebsiteUrl("/Account/PasswordResetRequestEmailGame");
            using (var webRequest = new UnityWebRequest(url))
            {
                // The request body is a single-key JSON object, {"email": ...}, holding the field
                // text.
                var emailDict = new Dictionary<string, object> {["email"] = EmailInputField.Text};

                string json = Util.Json.Write(emailDict, Util.Json.OptionFlags.None);
                webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                webRequest.uploadHandler.contentType = "application/json";
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.method = UnityWebRequest.kHttpVerbPOST;

                var callInstruction = webRequest.SendWebRequest();
                // A cancel can resume this wait before the request finishes.
                yield return new AnyYieldInstruction(new IYieldInstruction[] {
                    YieldInstructionAdapter.Create(callInstruction), cancelYieldInstruction });

                // Pops the cancel panel whatever the result.
                Util.SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, false, false);

                // Without an error flag, the success dialog still needs isDone, so a cancelled,
                // unfinished request shows nothing. HTTP 404 shows try-again, 400 shows validation
                // errors, and any other HTTP error shows an internal error.
                if (!webRequest.isNetworkError)
                {
                    if (!webRequest.isHttpError)
                    {
                        if (webRequest.isDone)
                        {
                            ModalStates.Instance.Clear(ModalState.ResetPasswordPanel);
                            GameDialog.ShowOk(Localization.Get("MainMenu_CheckEmailToResetPassword"));
                        }
                    }
                    else if (webRequest.responseCode == 404)
                    {
                        GameDialog.ShowOk(Localization.Get("MainMenu_TryAgainLater"));
                    }
                    else if (webRequest.responseCode == 400)
                    {
                        HandleRegisterResponse(webRequest.downloadHandler.text);
                    }
                    else
                    {
                        GameDialog.ShowOk(Localization.Get("InternalError"));
                    }
                }
                else
                {
                    // Network failures pop the cancel panel again, this time with the first flag
                    // true, before showing connect-failed.
                    Util.SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true, false);

                    GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                }
            }
        }

        /// <summary>
        /// Expects a top-level "errors" object that maps field names to lists. The key "" feeds the
        /// overall label and "email" feeds the email label. For example,
        /// {"errors":{"email":["Required"]}} shows "Required" under the email field and clears and
        /// hides the overall label. A parse failure or a missing "errors" key logs a warning and
        /// shows an internal error.
        /// </summary>
        void HandleRegisterResponse(string responseBody)
        {
            string error;
            if (Util.Json.Parse(responseBody, out Dictionary<string, object> responseDict, out error, Util.Json.OptionFlags.None))
            {
                if (Util.Json.TryGetValue(responseDict, "errors", out Dictionary<string, object> errors, out error))
                {
                    XDebug.Log("Register response: {0}", responseBody);

                    UpdateFieldErrors(errors, "", OverallErrors);
                    UpdateFieldErrors(errors, "email", EmailErrors);
                }
                else
                {
                    XDebug.LogWarning("Register response not user data or validation errors: {0}, response body: {1}", error, responseBody);
                    GameDialog.ShowOk(Localization.Get("InternalError"));
                }
            }
            else
            {
                XDebug.LogWarning("Register response json parser error: {0}", error);
                GameDialog.ShowOk(Localization.Get("InternalError"));
            }
        }

        /// <summary>
        /// Joins each entry's ToString with newlines. A missing or non-list field clears the text,
        /// and the label is shown only when the text is non-empty. A null label returns early after
        /// the failed Verify.
        /// </summary>
        static void UpdateFieldErrors(Dictionary<string, object> fieldToErrorLists, string fieldName, Text errorText)
        {
            if (!XDebug.Verify(errorText != null))
                return;

            if (Util.Json.TryGetValue<List<object>>(fieldToErrorLists, fieldName, out var errorsList, out var error))
            {
                errorText.text = string.Join(Environment.NewLine,
                    errorsList.Select(e => e.ToString()).ToArray());
            }
            else
            {
                errorText.text = String.Empty;
            }
            errorText.gameObject.SetActive(!String.IsNullOrEmpty(errorText.text));
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
