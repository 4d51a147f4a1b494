/*
 * Carries one player's choice to select or deselect a card in a hand, identified by player indices
 * and a card IID rather than object references. On the server, Validate accepts the event only
 * when the sending account maps to SelectingPlayerIndex and the IID names an existing SCard.
 * SPerform changes no server state. On clients, Perform resolves both players and the card, then
 * hands it to the selecting player's SelectionController. The event is broadcast, is not sent
 * reliably, may run during replay and costs 1 throttle unit.
 */
using BrisaTec;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    [Serializable, Readable]
    class HandCardSelect : IGameEvent
    {
        public int SelectingPlayerIndex;
        public int CardOwnerIndex;
        public IID CardIid;
        public bool Selected;

        /// <summary>
        /// Starts with -1 indices and IID.Invalid, sentinel values meaning no player and no card,
        /// until the fields are filled.
        /// </summary>
        public HandCardSelect()
        {
            SelectingPlayerIndex = -1;
            CardOwnerIndex = -1;
            CardIid = IID.Invalid;
            Selected = false;
        }

        public bool Broadcast { get { return true; } }
        public bool IsNetReliable()
        {
            return false;
        }
        public bool CanPerformDuringReplay { get { return true; } }
        public int ThrottleCost { get { return 1; } }

        /// <summary>
        /// Keeps only indices and the IID, so the event holds plain values that each client
        /// resolves again in Perform.
        /// </summary>
        public HandCardSelect(Player selectingPlayer, Card card, bool selected)
        {
            SelectingPlayerIndex = selectingPlayer.Index;
            CardOwnerIndex = card.Owner.Index;
            CardIid = card.Iid;
            Selected = selected;
        }

        /// <summary>
        /// Any failed lookup ends the call quietly, apart from the warning from GetPlayerOrLog. The
        /// card is looked up only in the owner's hand, so a card that has left the hand is ignored.
        /// </summary>
        public void Perform()
        {
            Player selectingPlayer = GetPlayerOrLog(SelectingPlayerIndex);
            if (selectingPlayer != null && selectingPlayer.SelectionController != null)
            {
                Player cardOwner = GetPlayerOrLog(CardOwnerIndex);
                if (cardOwner != null && cardOwner.Hand != null)
                {
                    Card card = cardOwner.Hand.GetCardInHand(CardIid);
                    if (card != null)
                    {
                        if (Selected)
                            selectingPlayer.SelectionController.TrySelect(card);
                        else
                            selectingPlayer.SelectionController.Unselect(card);
                    }
                }
            }
        }

        private Player GetPlayerOrLog(int playerIndex)
        {
            Player player = GameController.GetPlayer(playerIndex);
            if (player == null)
                XDebug.LogWarning("{0} - Failed to get player index {1}", this, playerIndex);
            return player;
        }

        /// <summary>
        /// Reports success without touching the server game, so the selection only reaches clients
        /// through Perform.
        /// </summary>
        public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal)
        {
            return true;
        }

        /// <summary>
        /// Rejects the event when the sender's player index differs from SelectingPlayerIndex, so a
        /// client can only send selections for itself. The card test only checks that CardIid names
        /// an existing SCard entity.
        /// </summary>
        public bool Validate(SGame sgame, IServerPlayer serverPlayer)
        {
            if (sgame == null || serverPlayer == null)
                return false;
            int spidx = sgame.GetPlayer(serverPlayer.AccountId);
            if (spidx < 0 || spidx != SelectingPlayerIndex)
                return false;
            if (sgame.GetEntity<SCard>(CardIid) == null)
                return false;
            return true;
        }

        public override string ToString()
        {
            return string.Format("HandCardSelect(SelectingPlayer: {0}, CardOwner: {1}, CardIid: {2})", SelectingPlayerIndex, CardOwnerIndex, CardIid);
        }

        /// <summary>
        /// Copies all four fields, Selected included, into a new event.
        /// </summary>
        public IGameEvent Clone()
        {
            return new HandCardSelect { SelectingPlayerIndex = SelectingPlayerIndex, CardOwnerIndex = CardOwnerIndex, CardIid = CardIid, Selected = Selected };
        }
    }
}
