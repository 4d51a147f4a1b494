/*
 * Shows a panel, created once and then reused, for registering an email and password account to
 * link to the current player. Each field is validated as it is edited: the first localized error
 * goes into that field's error text, and the text is shown only when it is non-empty. Pressing
 * register opens a cancellable modal and passes a cancellation token to the client controller's
 * link request. The completion callback closes the modal, then either pops this panel and shows a
 * confirmation dialog or shows the returned error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class LinkRegisterRhinoAccount : XPanel
    {
        public ProxyInputField EmailInputField;
        public ProxyInputField PasswordInputField;
        public ProxyInputField PasswordConfirmInputField;
        public ProxyButton RegisterButton;
        public Text EmailErrorText;
        public Text PasswordErrorText;
        public Text PasswordConfirmErrorText;

        /// <summary>
        /// Assigned only on the first InstantiateAndShow call; later calls reuse it for as long as
        /// IsInstantiated holds.
        /// </summary>
        private static LinkRegisterRhinoAccount instance = null;

        //Done at instantiation since this panel may load in early (Banners) or wait till later (menu)
        private bool initialized = false;

        public static LinkRegisterRhinoAccount Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        #region Life Cycle

        /// <summary>
        /// On first use, creates the panel from the game database prefab under the given parent and
        /// wires its handlers, then shows it; the method returns true in every case.
        /// </summary>
        public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate)
        {
            if (!IsInstantiated)
            {
                instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.LinkRegisterRhinoAccount, parent, false);
                instance.Initialize();

            }

            Instance.Show(immediate, pushed);
            return true;
        }

        /// <summary>
        /// The initialized flag keeps the handlers from being registered a second time if this runs
        /// again.
        /// </summary>
        private void Initialize()
        {
            if (!initialized)
            {
                ProxyButton.VerifySetButtonClickHandler(RegisterButton, OnRegisterClicked);

                ProxyInputField.VerifySetEndEditHandler(EmailInputField, OnEmailEndEdit);

                // The password is checked on every change as well as when editing ends, while the
                // email and the confirmation are checked only when editing ends.
                ProxyInputField.VerifySetValueChangedHandler(PasswordInputField, OnPasswordValueChanged);
                ProxyInputField.VerifySetEndEditHandler(PasswordInputField, OnPasswordEndEdit);

                ProxyInputField.VerifySetEndEditHandler(PasswordConfirmInputField, OnPasswordConfirmEndEdit);

                initialized = true;
            }
        }

        public override void Show(bool immediate = false)
        {
        }

        /// <summary>
        /// Registers the panel with the modal state after showing it, handing over hideAction so
        /// the controller can hide it as popped and not immediate.
        /// </summary>
        public void Show(bool immediate, bool pushed)
        {
            base.Show(immediate);

            SetActive(true);

            Action hideAction = () => {
                HideIfVisible(true, false);
            };

            ClientController.SetModalStateForPanel(EPanel.LinkRegisterRhinoAccountPanel, ModalState.LinkRegisterRhinoAccountPanel, instance, pushed, hideAction);
        }

        /// <summary>
        /// Does nothing when no instance exists or the instance is inactive.
        /// </summary>
        public void HideIfVisible(bool popped, bool immediate)
        {
            if (instance != null && instance.IsActive())
            {
                instance.Hide(popped, immediate);
            }
        }
        /// <summary>
        /// Releases the modal state before hiding, and plays the close sound only when the panel is
        /// popped.
        /// </summary>
        private void Hide(bool popped, bool immediate)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.LinkRegisterRhinoAccountPanel, instance, popped);

            if (popped == true)
            {
                GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
            }

            Hide(false);
        }

        #endregion

        #region Callbacks

        void OnRegisterClicked()
        {
            SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_Registering"), true);

            // The token is canceled only when the modal closes with Canceled set. The handler
            // removes itself on the first Closed event, so later modal closes do not reach this
            // request.
            var cancellationSource = new CancellationTokenSource();
            EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
            onClosed = (sender, args) =>
            {
                CancelModalPanel.Instance.Closed -= onClosed;
                if (args.Canceled == true)
                {
                    cancellationSource.Cancel();
                }
            };
            CancelModalPanel.Instance.Closed += onClosed;

            // Sends the raw field text. OnRegistered treats a null or empty error string as
            // success.
            GlobalSingleton<ClientController>.Instance.LinkRegisterRhinoAccount(EmailInputField.Text, PasswordInputField.Text, cancellationSource.Token, OnRegistered);
        }

        void OnPasswordValueChanged(string text)
        {
            ValidatePassword();
        }

        void OnEmailEndEdit(string text)
        {
            ValidateEmail();
        }

        void OnPasswordEndEdit(string text)
        {
            ValidatePassword();
        }

        void OnPasswordConfirmEndEdit(string text)
        {
            ValidatePasswordConfirm();
        }

        #endregion

        #region Validation

        bool ValidateEmail()
        {
            return ValidateField(EmailInputField, AccountDataShared.ValidateEmail, EmailErrorText);
        }

        bool ValidatePassword()
        {
            return ValidateField(PasswordInputField, AccountDataShared.ValidatePassword, PasswordErrorText);
        }

        bool ValidatePasswordConfirm()
        {
            // Returns false and changes nothing when any referenced component is missing.
            if (PasswordConfirmErrorText == null || PasswordInputField == null || PasswordConfirmInputField == null)
                return false;

            PasswordConfirmErrorText.text = string.Empty;
            if (PasswordInputField.Text != PasswordConfirmInputField.Text)
                PasswordConfirmErrorText.text = Localization.Get("MainMenu_PasswordMismatch");

            // hasErrors is true when no mismatch message was written. For example, with passwords
            // "abc" and "abd" the message is set, so hasErrors is false, the error text is shown
            // and the method returns false.
            bool hasErrors = string.IsNullOrEmpty(PasswordConfirmErrorText.text);
            PasswordConfirmErrorText.gameObject.SetActive(!hasErrors);

            return hasErrors;
        }

        /// <summary>
        /// The validator yields error keys, but only the first is localized and shown. A validator
        /// that yields nothing leaves the text empty and hidden, and the method returns true.
        /// </summary>
        bool ValidateField(ProxyInputField field, Func<string, IEnumerable<string>> validate, Text errorText)
        {
            if (field == null || errorText == null)
                return false;

            errorText.text = string.Empty;

            var errors = validate(field.Text);
            foreach (string error in errors)
            {
                errorText.text = Localization.Get(error);
                break;
            }

            bool hasErrors = string.IsNullOrEmpty(errorText.text);
            errorText.gameObject.SetActive(!hasErrors);

            return hasErrors;
        }
        #endregion

        /// <summary>
        /// Closes the cancel modal first in both outcomes, so the result dialog is not left behind
        /// it.
        /// </summary>
        void OnRegistered(string error)
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true, false);

            if (string.IsNullOrEmpty(error))
            {
                SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.LinkRegisterRhinoAccountPanel, true, false);
                GameDialog.ShowOk(Localization.Get("MainMenu_UnverifiedDesc"), null);
                // Refreshes the linked providers only when the profile details panel already
                // exists; the panel is never created here.
                if(PlayerProfileDetailsPanel.IsInstantiated)
                {
                    PlayerProfileDetailsPanel.Instance.UpdateLinkedOAuthProviders();
                }
            }
            else
            {
                GameDialog.ShowOk(Localization.TryLocalize(error), null);
            }
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
