using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
/// <summary>
/// Menu screen handler; most public methods are targets for UI events wired up in the scene.
/// </summary>
public class MainMenuSceneUi : MonoBehaviour
{
   public Camera myCamera;
   public GameObject gameSetupPanel;
   public GameObject editorPanel;
   public Dropdown playerDropdownField;
   public Dropdown deckDropdownField;
   public Button collectionButton;
   public InputField rngSeedField;
   /// <summary>
   /// This is a prefab reference, so it must be instantiated before use rather than shown in place.
   /// </summary>
   public InputFieldDialog inputDialog; // prefab

   string editPlayerOrMobName;
   const string NewPlayerKey = "New Player";

   [Serializable]
   public class PlayerSetupUi
   {
      public Dropdown nameDropdown;
      public Dropdown deckDropdown;
      public Dropdown handSizeDropdown;
      public InputField HandSizeMax;
      public InputField lifeField;
      public InputField initiativeField;
      public InputField TurnTimeField;
      public Toggle aiToggle;
   }

   [Serializable]
   public class PlayerList
   {
      public List<string> names = new List<string>();
   }

   /// <summary>
   /// Four slots, one per seat; the Player1..Player4 name handlers index this array with 0 to 3.
   /// </summary>
   public PlayerSetupUi[] playerSetup = new PlayerSetupUi[4];

   PlayerList playerList = new PlayerList();

   // Called from Unity events.
   public void OnValueChangedGameSetupTab(bool value)
   {
   }

   // Called from Unity events.
   public void OnValueChangedClickEditorTab(bool value)
   {
   }

   // Called from Unity Events.
   public void OnPlayerNamesSelectOption()
   {
   }

   /// <summary>
   /// Shared body for the four per-seat name handlers; playerIndex is 0-based and valueIndex is the
   /// dropdown option index.
   /// </summary>
   void onPlayerSetupName(int playerIndex, int valueIndex)
   {
   }

   // Called from Unity events.
   public void OnPlayerSetupPlayer1Name(int value)
   {
      onPlayerSetupName(0, value);
   }

   // Called from Unity events.
   public void OnPlayerSetupPlayer2Name(int value)
   {
      onPlayerSetupName(1, value);
   }

   // Called from Unity events.
   public void OnPlayerSetupPlayer3Name(int value)
   {
      onPlayerSetupName(2, value);
   }

   // Called from Unity events.
   public void OnPlayerSetupPlayer4Name(int value)
   {
      onPlayerSetupName(3, value);
   }

   // Called from Unity events.
   public void OnDeckSelectOption()
   {
   }

   // Called from Unity events.
   public void OnClickSinglePlayerButton()
   {
   }

   // Called from Unity events.
   public void OnClickDeckEditorButton()
   {
   }

   // Called from Unity events.
   public void OnClickCardCollectionButton()
   {
   }

   // Called from Unity events.
   public void OnClickDraftButton()
   {
   }

   // Called from Unity events.
   public void OnClickLoadMainMenu()
   {
      // Menu navigation goes through the client controller singleton so scene loading stays in one
      // place.
      ClientController controller = ClientController.Instance;
      controller.LoadMainMenu();
   }

   // Called form Unity events.
   public void OnClickQuitButton()
   {
      Application.Quit();
   }
}
}
