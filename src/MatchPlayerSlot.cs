/*
 * Runs one player slot in a match lobby: it shows the slot's player name, deck name and status,
 * and configures its single action button. UpdateState picks the button's role: leave or kick for
 * an occupied slot, invite-ally or challenge for an empty one. It hides the button outright when
 * the slot is not interactable. Invite and challenge open a shared FindPlayerDialog that filters
 * candidates through ClientSocialManager checks. The selection handlers then look up the player's
 * handshake data, send the matching social action and disable the button until the next
 * UpdateState.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class MatchPlayerSlot : MonoBehaviour
    {
        public Text PlayerNameText;
        public Text DeckNameText;
        public ProxyButton Button0;
        public ProxyButton ButtonX;
        public Text StatusText;
        public FindPlayerDialog FindPlayerDialogPrefab;
        /// <summary>
        /// Created from FindPlayerDialogPrefab on the first invite or challenge click and reused
        /// for later opens.
        /// </summary>
        FindPlayerDialog findPlayerDialog;
        public Color LocalPlayerNameColor = Color.white;
        public Color OtherPlayerNameColor = Color.grey;

        string _PlayerName;
        /// <summary>
        /// Setting the name also writes it to PlayerNameText when that label is assigned.
        /// </summary>
        public string PlayerName
        {
            get { return _PlayerName; }
            set
            {
                _PlayerName = value;
                verifySetText(PlayerNameText, _PlayerName);
            }
        }

        string _DeckName;
        /// <summary>
        /// Null or empty names hide the deck label and non-empty ones show it, so an empty slot
        /// shows no deck line.
        /// </summary>
        public string DeckName
        {
            get { return _DeckName; }
            set
            {
                _DeckName = value;
                if (XDebug.Verify(DeckNameText  != null))
                {
                    DeckNameText.gameObject.SetActive(!string.IsNullOrEmpty(_DeckName));
                    DeckNameText.text = _DeckName;
                }
            }
        }

        void verifySetText(Text textUi, string text)
        {
            if (XDebug.Verify(textUi != null))
            {
                textUi.text = text;
            }
        }

        /// <summary>
        /// Clears any earlier FindPlayerDialog modal entry owned by this slot, shows the dialog on
        /// the overlay canvas, and registers a modal entry whose dismissal hides it. Init runs only
        /// when the dialog is first created, so later calls reuse the title, button text, callbacks
        /// and sources from that first call.
        /// </summary>
        private void showFindPlayerDialog(
            string titleText,
            string buttonText,
            Action<NameIdPair> onFindPlayerSelected, 
            IEnumerable<FindPlayerDialog.FindPlayerSource> availableSources,
            FindPlayerDialog.PlayerSelectDelegate selector)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
            
            if (XDebug.Verify(OverlayCamera.IsInstantiated)
                && XDebug.Verify(OverlayCamera.Instance.Canvas != null))
            {
                // Nothing is shown unless the overlay camera exists and has a canvas; both checks
                // go through XDebug.Verify.
                if (findPlayerDialog == null)
                {
                    var canvasParent = OverlayCamera.Instance.Canvas.transform;
                    findPlayerDialog = Instantiate(FindPlayerDialogPrefab, canvasParent, false);
                    findPlayerDialog.Init(titleText, buttonText, onFindPlayerSelected, availableSources, selector);
                }

                findPlayerDialog.Show();

                // Set after Show, so whoever clears ModalState.FindPlayerDialog for this slot,
                // including the selection handlers, hides the dialog.
                ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, () => findPlayerDialog.Hide());
            }
        }

        private void onClickSelectAlly()
        {
            showFindPlayerDialog(
                Localization.Get("FindPlayerDialog_Title"), 
                Localization.Get("MatchPlayerSlotInvite"), 
                onSelectedAlly, 
                new List<FindPlayerDialog.FindPlayerSource>()
                {
                    FindPlayerDialog.FindPlayerSource.Favorite,
                    FindPlayerDialog.FindPlayerSource.Following,
                    FindPlayerDialog.FindPlayerSource.Followers,
                    FindPlayerDialog.FindPlayerSource.Online
                }, 
                findPlayerSelectAlly);
        }

        /// <summary>
        /// Rejects the local account, any account ClientSocialManager cannot look up, any entry
        /// whose expiry is not DateTime.MaxValue, and blocked accounts. Each check returns false as
        /// soon as it fails.
        /// </summary>
        bool isValidOtherPlayer(NameIdPair nameIdPair)
        {
            if (ClientController.Instance.AccountId == nameIdPair.AccountId)
                return false;

            string playerInfo;
            DateTime expiryDate;
            if (!ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out playerInfo, out expiryDate))
                return false;

            if (expiryDate != DateTime.MaxValue)
                return false;

            // Don't list anyone I've blocked, blocks are 
            // async to Friend Requests on the server, so always double check here
            if (ClientSocialManager.Instance.IsBlocking(nameIdPair.AccountId))
                return false;

            return true;
        }

        /// <summary>
        /// Adds one rule on top of isValidOtherPlayer: accounts already being challenged are
        /// excluded.
        /// </summary>
        bool isValidAlly(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair))
                return false;

            // Don't allow challenging someone you've already challenged
            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId))
                return false;

            return true;
        }

        /// <summary>
        /// Selector passed to the dialog. Every listed player is reported interactable with no
        /// status text, and the return value alone decides whether the player is accepted.
        /// </summary>
        bool findPlayerSelectAlly(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidAlly(player);
        }

        /// <summary>
        /// Closes the dialog through its modal entry, fetches the handshake game id for the chosen
        /// account, and sends a Challenge2v2Ally action stamped with the current UTC time.
        /// </summary>
        void onSelectedAlly(NameIdPair nameIdPair)
        {
            // We should only ever get this button press event if isValidAlly just returned True in the LookUp call
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            string playerInfo;
            GUID gameId;
            long handshakeNumber;
            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out playerInfo, out gameId, out handshakeNumber);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2Ally, playerInfo, nameIdPair.AccountId, gameId, System.DateTime.UtcNow);

            // Disabled so the invite cannot be sent twice; UpdateState makes the button
            // interactable again.
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        private void onClickSelectChallenger()
        {
            showFindPlayerDialog(
                Localization.Get("FindPlayerDialog_Title"), 
                Localization.Get("MatchPlayerSlotChallenge"), 
                onSelectedChallenger, 
                new List<FindPlayerDialog.FindPlayerSource>()
                {
                    FindPlayerDialog.FindPlayerSource.Favorite,
                    FindPlayerDialog.FindPlayerSource.Following,
                    FindPlayerDialog.FindPlayerSource.Followers,
                    FindPlayerDialog.FindPlayerSource.Online,
                }, 
                findPlayerSelectChallenger);
        }

        /// <summary>
        /// Applies the same checks as isValidAlly, for the challenge flow.
        /// </summary>
        bool isValidChallenger(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair))
                return false;

            // Don't allow challenging someone you've already challenged
            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId))
                return false;

            return true;
        }

        /// <summary>
        /// Works like findPlayerSelectAlly but goes through isValidChallenger.
        /// </summary>
        bool findPlayerSelectChallenger(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidChallenger(player);
        }

        /// <summary>
        /// Same flow as onSelectedAlly, but sends Challenge2v2 instead of the ally action.
        /// </summary>
        void onSelectedChallenger(NameIdPair nameIdPair)
        {
            // We should only ever get this button press event if isValidChallenger just returned True in the LookUp call
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            string playerInfo;
            GUID gameId;
            long handshakeNumber;
            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out playerInfo, out gameId, out handshakeNumber);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2, playerInfo, nameIdPair.AccountId, gameId, System.DateTime.UtcNow);

            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// Handler for the local player's own occupied slot: it declines the challenge from
        /// challengerAccountId and disables the button until the next UpdateState.
        /// </summary>
        void onClickDeclineChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            ClientSocialManager.Instance.DeclineChallenge(challengerAccountId);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// Handler for another player's occupied slot: it looks up that slot account's handshake id
        /// and cancels the challenge with it and the game id.
        /// </summary>
        void onClickCancelChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            string playerInfo;
            GUID handshakeId;
            long handshakeNumber;
            ClientSocialManager.Instance.Lookup(slotAccountId, out playerInfo, out handshakeId, out handshakeNumber);
            ClientSocialManager.Instance.CancelChallenge(playerInfo, slotAccountId, handshakeId, gameId);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// Redraws the slot on every call and rebinds Button0's click handler each time, so
        /// handlers never carry state from an earlier call. A non-interactable slot still gets its
        /// status text and name color, but Button0 is hidden.
        /// </summary>
        public void UpdateState(
            bool isInteractable,
            bool isLocalPlayer,
            DBID challengerAccountId,
            DBID slotAccountId,
            DBID gameId,
            bool isAlly,
            string statusText)
        {
            // ButtonX is hidden on every call and nothing here shows it again.
            ProxyButton.VerifySetButtonActive(ButtonX, false);
            verifySetText(StatusText, statusText);
            PlayerNameText.color = isLocalPlayer ? LocalPlayerNameColor : OtherPlayerNameColor; 
            
            if (!isInteractable)
            {
                ProxyButton.VerifySetButtonActive(Button0, false);
                return;
            }

            // DBID.Invalid marks an empty slot. An occupied slot gets leave for the local player
            // or kick for anyone else, and an empty slot gets invite when isAlly is set, otherwise
            // challenge.
            if (slotAccountId != DBID.Invalid)
            {
                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, isLocalPlayer ? "MatchPlayerSlotLeave" : "MatchPlayerSlotKick");
                if (isLocalPlayer)
                {
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickDeclineChallenge(challengerAccountId, slotAccountId, gameId));
                }
                else
                {
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickCancelChallenge(challengerAccountId, slotAccountId, gameId));
                }
            }
            else
            {
                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, isAlly ? "MatchPlayerSlotInvite" : "MatchPlayerSlotChallenge");
                if (isAlly)
                {
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectAlly);
                }
                else
                {
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectChallenger);
                }
            }
        }
    }
}
