/*
 * Shows a registration form during play, posts its fields as JSON to the website's game
 * registration endpoint, and then either logs the player in with the returned token or spreads the
 * server's validation messages across the form. The panel is created once from a prefab and kept
 * in a static field. InstantiateAndShow creates it or reuses it, then shows it and records a modal
 * state whose close callback hides it again. Clicking register starts a coroutine hosted on the
 * client controller. That coroutine first makes sure site config is loaded and then sends the
 * request, and a cancel modal can end either wait early. A 200 body and a 400 body both go through
 * the same JSON handler, which tells success from validation failure by the key the body holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RegisterInGamePanel : XPanel
    {
        /// <summary>
        /// The single live panel. It is set on the first InstantiateAndShow, and Show,
        /// HideIfVisible and hide act on it rather than on this.
        /// </summary>
        private static RegisterInGamePanel instance;
        public static RegisterInGamePanel Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        /// <summary>
        /// An extra key added to the server's error dictionary so that year, month and day errors
        /// share one label. The request never sends a field by this name.
        /// </summary>
        private const string DobErrors = "dobErrors";

        public ProxyInputField EmailInputField;
        public ProxyInputField PlayerNameInputField;
        public ProxyInputField PasswordInputField;
        public ProxyInputField PasswordConfirmInputField;
        public GameObject BirthdayGroup;
        public ProxyDropdown BirthdayMonthDropdown;
        public ProxyInputField BirthdayDayInputField;
        public ProxyInputField BirthdayYearInputField;
        public ProxyToggle TermsOfServicePrivacyPolicyToggle;
        public ProxyToggle IsSignedUpForEmailMarketing;
        public ProxyButton RegisterButton;
        public ProxyButton TermsOfServiceButton;
        public ProxyButton PrivacyPolicyButton;
        public Text OverallErrors;
        public Text EmailErrors;
        public Text PlayerNameErrors;
        public Text PasswordErrors;
        public Text PasswordConfirmErrors;
        public Text BirthdayErrors;
        public Text TermsOfServicePrivacyPolicyErrors;

        /// <summary>
        /// Guards Initialize so that button handlers are attached only once for this panel object,
        /// even if Initialize is called again.
        /// </summary>
        bool initialized = false;

        /// <summary>
        /// Creates the panel under parent only on the first call, then shows it on every call and
        /// always returns true. The pushed flag passes through to the modal-state bookkeeping in
        /// Show.
        /// </summary>
        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = Instantiate<RegisterInGamePanel>(GameDatabase.Instance.prefabs.RegisterInGamePanel, parent, false);
                instance.Initialize();
            }
            Instance.Show(immediate, pushed);
            return true;
        }

        void Initialize()
        {
            if (!initialized)
            {
                ProxyButton.VerifySetButtonClickHandler(RegisterButton, OnRegisterClicked);

                // Each legal button gets a lambda that calls WebsiteUrlOrNetworkErrorDialog with
                // its own site path.
                ProxyButton.VerifySetOpenUrl(TermsOfServiceButton, () => WebsiteUrlOrNetworkErrorDialog("/Legal/TermsOfService"));
                ProxyButton.VerifySetOpenUrl(PrivacyPolicyButton, () => WebsiteUrlOrNetworkErrorDialog("/Legal/PrivacyPolicy"));

                initialized = true;
            }
        }

        /// <summary>
        /// Returns the full website URL for path when the server site config is present. Otherwise
        /// it shows the connect-failed dialog and returns null.
        /// </summary>
        string WebsiteUrlOrNetworkErrorDialog(string path)
        {
            if (SiteConfig.ServerInstance != null)
            {
                return SiteConfig.Instance.GetWebsiteUrl(path);
            }
            else
            {
                GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                return null;
            }
        }

        public override void Show(bool immediate = false)
        {
            // Use show(immediate, pushed) instead.
        }

        /// <summary>
        /// Activates the object after the base show and registers the panel's modal state. The
        /// callback it passes hides the panel with popped set to true, so closing through the modal
        /// stack plays the close sound.
        /// </summary>
        public void Show(bool immediate, bool pushed)
        {
            base.Show(immediate);
            SetActive(true);

            ClientController.SetModalStateForPanel(EPanel.RegisterInGamePanel, ModalState.RegisterInGamePanel, instance, pushed,
                () => { instance.HideIfVisible(true); });
        }

        /// <summary>
        /// Acts on the static instance, not on this. It does nothing when there is no instance or
        /// the panel is already inactive, so repeated calls are harmless.
        /// </summary>
        public void HideIfVisible(bool popped)
        {
            if (instance != null && instance.IsActive())
            {
                instance.hide(popped);
            }
        }

        /// <summary>
        /// Clears or suppresses the modal state before hiding. Only a popped hide plays the close
        /// sound, and the null-conditional call skips the sound when no clip is set.
        /// </summary>
        void hide(bool popped)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.RegisterInGamePanel, instance, popped);

            if (popped)
            {
                BrisaTec.Util.GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
            }

            Hide(false);
        }

        void OnRegisterClicked()
        {
            // The coroutine runs on ClientController rather than on this panel, and its handle is
            // tracked in DoRegisterCoroutine, which is passed by ref.
            MonoBehaviourUtil.SafeStartSingleCoroutine(ClientController.Instance, ref DoRegisterCoroutine, DoRegister());
        }

        Coroutine DoRegisterCoroutine;

        /// <summary>
        /// Runs in three stages: it shows the cancel modal and hooks its Closed event, waits for
        /// site config, then POSTs the form and dispatches on the outcome. Each wait is an
        /// AnyYieldInstruction that also resumes when the cancel modal closes, so the player can
        /// leave at either point.
        /// </summary>
        IEnumerator DoRegister()
        {
            // Show the "registering..." modal. Allow the player to navigate away from registration with the cancel button.

            MainMenu2.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_Registering"), true);
            // Keeps waiting until the cancel modal closes. Later, a keepWaiting value of true
            // serves as the sign that the player has not cancelled.
            YieldInstructionBasic cancelYieldInstruction = new YieldInstructionBasic(true);
            EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
            // The handler unsubscribes itself on its first call, so it runs once. Declaring
            // onClosed as null first lets the lambda refer to itself.
            onClosed = (object sender, CancelModalPanelClosedEventArgs args) =>
            {
                CancelModalPanel.Instance.Closed -= onClosed;
                cancelYieldInstruction.keepWaiting = false;
            };
            CancelModalPanel.Instance.Closed += onClosed;

            // Ensure the client has config for its environment.

            YieldInstructionBasic getSiteConfigYieldInstruction = new YieldInstructionBasic(true);

            string siteConfigError = null;
            ClientController.Instance.GetSiteConfig((siteConfig, error) => { siteConfigError = error; getSiteConfigYieldInstruction.keepWaiting = false; });

            yield return new AnyYieldInstruction(getSiteConfigYieldInstruction, cancelYieldInstruction);

            // Execution reaches here either when config arrives or when the player cancels. With
            // no config, the cancel modal state is cleared, and the error dialog appears only if
            // the player did not cancel, so a cancel exits silently.
            if (SiteConfig.ServerInstance == null)
            {
                ModalStates.Instance.Clear(ModalState.CancelModalPanel);
                if (cancelYieldInstruction.keepWaiting)
                {
                    GameDialog.ShowOk(Localization.TryLocalize(siteConfigError));
                }
                yield break;
            }

            // Prepare and send registration request.

            var url = SiteConfig.Instance.GetWebsiteUrl("/Account/RegisterJsonGame");
            // The using block disposes the request when the coroutine leaves the block.
            using (UnityWebRequest webRequest = new UnityWebRequest(url))
            {
                var requestData = new Dictionary<string, object>();
                requestData["email"] = EmailInputField.Text;
                requestData["userName"] = PlayerNameInputField.Text;
                requestData["password"] = PasswordInputField.Text;
                requestData["passwordConfirm"] = PasswordConfirmInputField.Text;
                // A blank day or year is left out of the request entirely. Numeric text is sent as
                // a number and any other text as the raw string.
                FormatBirthdayRequestField(requestData, "dobYear", BirthdayYearInputField.Text);
                FormatBirthdayRequestField(requestData, "dobDay", BirthdayDayInputField.Text);
                if (BirthdayMonthDropdown.Value > 0) {  // Month index 0 is unselected "". Send the absence of the value instead.
                    requestData["dobMonth"] = BirthdayMonthDropdown.Value;
                }
                requestData["agreeTosEula"] = TermsOfServicePrivacyPolicyToggle.isOn;
                requestData["isSignedUpForEmailMarketing"] = IsSignedUpForEmailMarketing.isOn;
                // The request body is this dictionary written as JSON and uploaded as UTF-8 bytes.
                var jsonString = Json.Write(requestData);

                webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonString));
                webRequest.uploadHandler.contentType = "application/json";
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.method = "POST";

                AsyncOperation asyncOperation = webRequest.SendWebRequest();
                // Resumes either when the request completes or when the player cancels. After a
                // cancel the request may not be done, so isDone is checked before the body is
                // read.
                yield return new AnyYieldInstruction(YieldInstructionAdapter.Create(asyncOperation), cancelYieldInstruction);

                if (!webRequest.isNetworkError)
                {
                    if (!webRequest.isHttpError)
                    {
                        // When the wait ended by cancel and the request has not finished, nothing
                        // more happens here.
                        if (webRequest.isDone)
                        {
                            HandleRegisterResponse(webRequest.downloadHandler.text);
                        }
                        // Keep showing the "registering..." dialog until we hear a success or failure.
                    }
                    else
                    {
                        // Every HTTP error path closes the cancel modal first. A 400 carries a
                        // validation body that goes to the same handler as a success, a 404 asks
                        // the player to retry later, and any other code reports an internal error.
                        MainMenu2.Instance.PopPanel(EPanel.CancelModalPanel);

                        // These response codes are from AccountApiController.RegisterJsonGame.
                        if (webRequest.responseCode == 404)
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
                }
                else
                {
                    // Close the modal and show failure immediately, as PopPanel waits a beat before the modal fades.
                    MainMenu2.Instance.PopPanel(EPanel.CancelModalPanel, true);
                    GameDialog.ShowOk(Localization.Get("MainMenu_ConnectFailed"));
                }
            }
        }

        /// <summary>
        /// Example: "1990" stores dobYear as the int 1990, "19x0" stores the string "19x0", and ""
        /// or null stores nothing, so the key stays absent.
        /// </summary>
        private static void FormatBirthdayRequestField(Dictionary<string, object> requestData, string fieldName, string valueStr) {
            int valueInt;
            if (int.TryParse(valueStr, out valueInt)) {
                requestData[fieldName] = valueInt;
            }
            else if (!string.IsNullOrEmpty(valueStr)) {
                requestData[fieldName] = valueStr;
            }
        }

        /// <summary>
        /// Parses the body and branches on its keys. userDataBasic means an account was created,
        /// and errors means validation failed. Any other shape, or JSON that will not parse, logs a
        /// warning and shows an internal-error dialog.
        /// </summary>
        void HandleRegisterResponse(string responseBody)
        {
            Dictionary<string, object> responseData;
            string errorMessage;

            // Determine whether the server had validation errors when processing the registration form.
            // Passing info includes a dictionary of user data; failures include a dictionary of lists of strings.
            if (Json.Parse(responseBody, out responseData, out errorMessage))
            {
                Dictionary<string, object> userDataData;
                Dictionary<string, object> errorsData;
                if (Json.TryGetValue(responseData, "userDataBasic", out userDataData, out errorMessage))
                {
                    string accountIdStr;
                    string gameLoginToken;
                    DBID accountId;
                    // All three checks must pass: id and gameLoginToken must be present as
                    // strings, and the id must parse as a DBID.
                    if (Json.TryGetValue(userDataData, "id", out accountIdStr, out errorMessage) &&
                        Json.TryGetValue(userDataData, "gameLoginToken", out gameLoginToken, out errorMessage) &&
                        DBID.TryParse(accountIdStr, out accountId))
                    {
                        // The server has created an account and logged the player into it.
                        // Close the cancel dialog.
                        MainMenu2.Instance.PopPanel(EPanel.CancelModalPanel);
                        // Hide this panel, no need to show it again.
                        MainMenu2.Instance.PopPanel(EPanel.RegisterInGamePanel);
                        // Pretend this client had logged in before on this machine.
                        ClientController.Instance.RememberMe = true;
                        // Login with the userdata result fields.
                        ClientController.Instance.LoginInfo.AccountId = accountId;
                        // Both login fields are filled in before loginWithToken is called.
                        ClientController.Instance.LoginInfo.Token = gameLoginToken;
                        MainMenu2.Instance.loginWithToken();
                        return;
                    }
                    else
                    {
                        XDebug.LogWarning("Register response failed to parse user data: {0}", errorMessage);
                        GameDialog.ShowOk(Localization.Get("InternalError"));
                    }
                }
                else if (Json.TryGetValue(responseData, "errors", out errorsData, out errorMessage))
                {
                    XDebug.Log("Register response: {0}", responseBody);

                    // Year, month and day errors are merged under DobErrors before any label is
                    // updated, because the form has only one birthday error label.
                    aggregateDobErrors(errorsData, "dobYear");
                    aggregateDobErrors(errorsData, "dobMonth");
                    aggregateDobErrors(errorsData, "dobDay");

                    // Every label is updated, including those with no errors, so messages from an
                    // earlier attempt are cleared.
                    UpdateFieldErrors(errorsData, "", OverallErrors);
                    UpdateFieldErrors(errorsData, "email", EmailErrors);
                    UpdateFieldErrors(errorsData, "userName", PlayerNameErrors);
                    UpdateFieldErrors(errorsData, "password", PasswordErrors);
                    UpdateFieldErrors(errorsData, "passwordConfirm", PasswordConfirmErrors);
                    UpdateFieldErrors(errorsData, DobErrors, BirthdayErrors);
                    UpdateFieldErrors(errorsData, "agreeTosEula", TermsOfServicePrivacyPolicyErrors);
                }
                else
                {
                    XDebug.LogWarning("Register response not user data or validation errors: {0}, response body: {1}", errorMessage, responseBody);
                    GameDialog.ShowOk(Localization.Get("InternalError"));
                }
            }
            else
            {
                XDebug.LogWarning("Register response json parser error: {0}", errorMessage);
                GameDialog.ShowOk(Localization.Get("InternalError"));
            }
        }

        /// <summary>
        /// Joins the list stored under fieldName with newlines into errorText, or empties the text
        /// when the key is missing. The label is then shown only when it has text, and a null label
        /// is skipped.
        /// </summary>
        static void UpdateFieldErrors(Dictionary<string, object> fieldToErrorLists, string fieldName, Text errorText)
        {
            if (XDebug.Verify(errorText != null)) {
                List<object> errors_List;
                string error;
                if (Json.TryGetValue(fieldToErrorLists, fieldName, out errors_List, out error)) {
                    errorText.text = string.Join(Environment.NewLine, errors_List.Select(e => e.ToString()).ToArray());
                }
                else {
                    errorText.text = string.Empty;
                }
                errorText.gameObject.SetActive(!string.IsNullOrEmpty(errorText.text));
            }
        }

        /// <summary>
        /// Appends the list under errorKey to the DobErrors list, creating and storing that list on
        /// first use. Keys with no errors change nothing. Example: dobYear [a] and dobDay [b] leave
        /// DobErrors as [a, b], because year is merged before day.
        /// </summary>
        static void aggregateDobErrors(Dictionary<string, object> fieldToErrorLists, string errorKey) {
            List<object> otherErrors;
            string error;
            if (Json.TryGetValue(fieldToErrorLists, errorKey, out otherErrors, out error)) {
                List<object> dobErrors;
                if (!Json.TryGetValue(fieldToErrorLists, DobErrors, out dobErrors, out error)) {
                    dobErrors = new List<object>();
                    fieldToErrorLists[DobErrors] = dobErrors;
                }
                dobErrors.AddRange(otherErrors);
            }
        }

        /// <summary>
        /// Toggles the whole GameObject. Show calls it to make the panel visible.
        /// </summary>
        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
