using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Configuration data for <see cref="TextInputDialog"/>.
  /// </summary>
  public class TextInputDialogConfig
  {
    /// <summary>
    /// Message to appear above input field.
    /// </summary>
    public string Prompt;

    /// <summary>
    /// Text to initialize the input field.
    /// </summary>
    public string InputInitialValue;

    /// <summary>
    /// Character limit of the input.
    /// </summary>
    public int InputCharacterLimit;

    /// <summary>
    /// Input character validation delegate.
    /// </summary>
    public InputField.OnValidateInput InputCharValidate;

    /// <summary>
    /// When true the input fields should be current at setup.
    /// </summary>
    public const bool IsInputSelectedInitiallyDefault = true;

    /// <summary>
    /// When true the input fields should be current at setup.
    /// </summary>
    public bool IsInputSelectedInitially = IsInputSelectedInitiallyDefault;

    /// <summary>
    /// List of button config.
    /// </summary>
    public List<ButtonConfig> ButtonConfigs = new List<ButtonConfig>();

    /// <summary>
    /// Dialog/modal token.
    /// </summary>
    public int Token;

    /// <summary>
    /// Add a cancel button that hides the dialog.
    /// </summary>
    public void AddCancelButton()
    {
      ButtonConfigs.Add(new ButtonConfig()
      {
        ButtonText = Localization.Get("Cancel"),
        OnClick = () => { TextInputDialog.Hide(Token); },
      });
    }
  }
  
  /// <summary>
  /// Configuration data for buttons for <see cref="TextInputDialog"/>.
  /// </summary>
  public class ButtonConfig
  {
    /// <summary>
    /// Button text.
    /// </summary>
    public string ButtonText;

    /// <summary>
    /// Button click callback.
    /// </summary>
    public Action OnClick;
  }

  /// <summary>
  /// Generic text input popup dialog.
  /// </summary>
  public class TextInputDialog : MonoBehaviour
  {
    /// <summary>
    /// Get the singleton instance.
    /// </summary>
    public static TextInputDialog Instance { get { return instance; } }

    /// <summary>
    /// Dialog panel.
    /// </summary>
    public XPanel Panel;

    /// <summary>
    /// Dialog message.
    /// </summary>
    public Text Text;

    /// <summary>
    /// Dialog's input UI component.
    /// </summary>
    public ProxyInputField Input;

    /// <summary>
    /// List of buttons.
    /// </summary>
    public ProxyButton[] Buttons;

    /// <summary>
    /// Dialog/modal token. Changing it will cause dismiss of this, and any other nested dialog.
    /// </summary>
    int token;

    /// <summary>
    /// Singleton instance.
    /// </summary>
    static TextInputDialog instance;

    /// <summary>
    /// Create singleton instance if necessary. Sanity test.
    /// The returning value of true doesn't guarantee instance, though
    /// it has pretty good chance.
    /// </summary>
    static bool tryCreateInstance()
    {
      // On first use, instantiate saved prefab.
      if (!instance.ExistsInScene())
      {
        // The dialog is created from the database prefab on first use and reused afterwards.
        var prefab = GameDatabase.Instance.prefabs.TextInputDialog;
        if (!XDebug.Verify(prefab != null))
          return false;

        instance = Instantiate(prefab);
        if (!XDebug.Verify(instance != null))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Show text input dialog.
    /// </summary>
    public static int Show(TextInputDialogConfig config)
    {
      if (!tryCreateInstance())
        return -1;

      // Returns -1 when no instance could be made, so callers can tell a failed show from a real
      // token.
      return instance.show(config);
    }

    /// <summary>
    /// Used by <see cref="Show(TextInputDialogConfig)"/>.
    /// </summary>
    int show(TextInputDialogConfig config)
    {
      // Prepare the dialog attributes.
      config.Token = ++token;
      // The object is turned on before the modal state is set, since onModalEnd is what turns it
      // off again.
      gameObject.SetActive(true);

      // Force modal state, but don't assert when state is already non-idle.
      if(!ModalStates.Instance.IsActive(ModalState.GameDialog))
        ModalStates.Instance.Set(ModalState.GameDialog, null, onModalEnd);

      // Message text.
      if (XDebug.Verify(Text != null))
        Text.text = config.Prompt;

      // Setup input field.
      UnityAction<string> inputOnEndEdit = null;
      
      if (XDebug.Verify(Input != null))
      {
        Input.Instance.text = config.InputInitialValue;
        Input.Instance.characterLimit = config.InputCharacterLimit;
        // Each show replaces limit and validator, so settings from an earlier config do not leak
        // in; a limit of 0 means no limit in Unity's input field.
        Input.Instance.onValidateInput = config.InputCharValidate;

        // Avoid multiple press clicks, due to input's end edit event, and single click/press.
        inputOnEndEdit = (value) =>
        {
          // For physical keyboard, ok/submit pressed, click first (generally confirm) button.
          bool isEnterPressed = UnityEngine.Input.GetKeyDown(KeyCode.Return);
          // End edit also fires when focus is lost, so the first button is pressed only when it
          // ended by Return or Submit.
          bool isButtonSubmited = UnityEngine.Input.GetButtonDown("Submit");
          if (isEnterPressed || isButtonSubmited)
          {
            var pointerData = new PointerEventData(EventSystem.current);
            // Assumes at least one button is configured; Buttons[0] is used even if the config has
            // none.
            Buttons[0].Instance.OnPointerClick(pointerData);
          }
        };

        // Clears listeners first so repeated shows don't stack handlers and click more than once.
        Input.Instance.onEndEdit.RemoveAllListeners();
        Input.Instance.onEndEdit.AddListener(inputOnEndEdit);

        // Make input field current controller selectable.
        if (config.IsInputSelectedInitially)
          UiNavigation.SetCurrent(Input.Instance);
      }

      // Setup buttons.
      XDebug.Verify(config.ButtonConfigs == null || config.ButtonConfigs.Count <= Buttons.Length);
      if (config.ButtonConfigs != null)
      {
        // Each button index must exist in Buttons; more configs than buttons runs past the array.
        for (int i=0; i<config.ButtonConfigs.Count; i++)
        {
          if (XDebug.Verify(Buttons[i] != null))
          {
            Buttons[i].gameObject.SetActive(true);
            Buttons[i].Text = config.ButtonConfigs[i].ButtonText;

            if (config.ButtonConfigs[i].OnClick != null)
            {
              var configClick = config.ButtonConfigs[i].OnClick;
              ProxyButton.VerifySetButtonClickHandler(Buttons[i], configClick.Invoke);
            }
            else
            {
              // Code compatibility reason, call default, in case OnClick not given.
              var tok = token;
              // Without an OnClick, the button just hides this dialog.
              ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => defaultButtonClick(tok));
            }
          }
        }
      }

      // Deactivate unused buttons.
      for (int i=(config.ButtonConfigs == null ? 0 : config.ButtonConfigs.Count); i<Buttons.Length; i++)
      {
        if (XDebug.Verify(Buttons[i] != null))
        {
          Buttons[i].gameObject.SetActive(false);
          ProxyButton.VerifySetButtonClickHandler(Buttons[i], null);
        }
      }

      // Animate up.
      if (XDebug.Verify(Panel != null))
        Panel.Show(false);

      // Each show gets a new token by pre-increment, so the first is 1 and never clashes with the
      // -1 failure value.
      return token;
    }

    /// <summary>
    /// Hide the dialog. Counterpart of <see cref="Show"/>.
    /// </summary>
    public static void Hide(int token)
    {
      if (instance != null)
        instance.hide(token);
    }

    /// <summary>
    /// Used by <see cref="Hide"/>.
    /// </summary>
    void hide(int token)
    {
      // The token is not compared, so any token hides the dialog currently shown.
      if (XDebug.Verify(Panel != null))
        Panel.Hide(false);

      // Exit modal state.
      ModalStates.Instance.Clear(ModalState.GameDialog, null);
    }

    /// <summary>
    /// Button handler.
    /// Used by <see cref="Show"/>.
    /// </summary>
    void defaultButtonClick(int tok)
    {
      Hide(tok);
    }

    /// <summary>
    /// Modal state cleanup, deactivates the dialog.
    /// </summary>
    void onModalEnd()
    {
      gameObject.SetActive(false);
    }
  }
}
