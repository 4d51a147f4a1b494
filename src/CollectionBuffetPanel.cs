/*
 * Builds the collection menu in Awake from five buttons, each with art and highlight textures,
 * that open sections of MainMenu2. Pointer hover is turned into UI selection, and selecting a
 * button puts its title and tooltip text in the info area. Show calls Refresh, which resets the
 * info area to the collection title and description and updates each button's cue from MainMenu2's
 * HasCue queries.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Panel for displaying the different panels the player can view in their inventory.
	/// </summary>
	public class CollectionBuffetPanel : MainMenuBuffetPanel<CollectionBuffetPanel>
	{
        //
        // References
        //
        public Texture2D CardsArt;
        public Texture2D CardsHighlightArt;
        public Texture2D PacksArt;
        public Texture2D PacksHighlightArt;
        public Texture2D PortraitsArt;
        public Texture2D PortraitsHighlightArt;
        public Texture2D PathsPowersArt;
        public Texture2D PathsPowersHighlightArt;
        public Texture2D GalleryArt;
        public Texture2D GalleryHighlightArt;
        public TextMeshProUGUI InfoTitle;
        public TextMeshProUGUI InfoText;

        //
        // State
        //
        private MainMenuProxyButton CardsButton;
        /// <summary>
        /// Kept so Refresh can update each button's cue.
        /// </summary>
        private MainMenuProxyButton PacksButton;
        private MainMenuProxyButton PortraitsButton;
        private MainMenuProxyButton PathsPowersButton;
        private MainMenuProxyButton GalleryButton;

        protected override void Awake()
        {
            base.Awake();

            CardsButton = addButton(() =>
            {
                MainMenu2.Instance.CardsMenuClick();
            }, "Menu_Cards", CardsArt, CardsHighlightArt, "MenuTooltip_Collection");

            PacksButton = addButton(() =>
            {
                MainMenu2.Instance.PacksMenuClick();
            }, "Menu_Packs", PacksArt, PacksHighlightArt, "MenuTooltip_Packs");

            // The packs button's interactable state is set only here, once in Awake; Show and
            // Refresh do not check it again.
            ProxyButton.VerifySetButtonInteractable(PacksButton, MainMenu2.PacksMenuValidateEnabled());

            PortraitsButton = addButton(() =>
            {
                MainMenu2.Instance.ShowPanel(EPanel.PortraitSelect);
            }, "Menu_Portraits", PortraitsArt, PortraitsHighlightArt, "MenuTooltip_Portraits");

            PathsPowersButton = addButton(() =>
            {
                MainMenu2.Instance.PathsPowersClick();
            }, "Menu_PathsPowers", PathsPowersArt, PathsPowersHighlightArt, "MenuTooltip_PathsPowers");

            GalleryButton = addButton(() =>
            {
                MainMenu2.Instance.GalleryMenuClick();
            }, "Menu_Gallery", GalleryArt, GalleryHighlightArt, "MenuTooltip_Gallery");
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            Refresh();
        }

        private MainMenuProxyButton addButton(UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string infoKey)
        {
            MainMenuProxyButton button = AddItem(onClick, label, artTexture, highlightTexture);

            // Hovering selects the enclosing XButton in the EventSystem, so mouse and navigation
            // input both reach the select action below, the only place that changes the info text.
            button.Instance.SetPointerEnterAction(args =>
            {
                var xButton = args.pointerEnter.GetComponentInParent<XButton>();

                if (xButton != null)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(xButton.gameObject);
                }
            });

            button.Instance.SetSelectAction(args =>
            {
                // The button's label key also serves as the info title key.
                setInfoText(label, infoKey);
            });

            return button;
        }

        private void setInfoText(string titleKey, string infoKey)
        {
            InfoTitle.VerifySetText(Localization.Get(titleKey));
            InfoText.VerifySetText(Localization.Get(infoKey));
        }

        /// <summary>
        /// A null button fails the Verify and gets no cue.
        /// </summary>
        private void updateCue(MainMenuProxyButton button, bool enableCue)
        {
            if (XDebug.Verify(button != null))
            {
                button.SetCueEnabled(enableCue);
            }
        }

        public void Refresh()
        {
            // Replaces any title and description left over from the last selected button.
            if (XDebug.Verify(InfoTitle != null))
            {
                InfoTitle.text = Localization.Get("Menu_CollectionTitle");
            }

            if (XDebug.Verify(InfoText != null))
            {
                InfoText.text = Localization.Get("Menu_CollectionDescription");
            }

            updateCue(CardsButton, MainMenu2.Instance.CardsHasCue());
            updateCue(PacksButton, MainMenu2.Instance.PacksHasCue());
            updateCue(PortraitsButton, MainMenu2.Instance.PortraitsHasCue());
            updateCue(PathsPowersButton, MainMenu2.Instance.PathsPowersHasCue());
            updateCue(GalleryButton, MainMenu2.Instance.GalleryHasCue());
        }
    }
}
