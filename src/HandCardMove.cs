/*
 * HandCardMove is a game event that moves a card to a new position in its owner's hand. On the
 * client, Perform reorders the displayed Hand. On the server, Validate checks that the sending
 * account controls PlayerIndex and that the destination is in range, and SPerform then reorders
 * the player's vishand list of card IIDs. When Prev is set, SPerform places the card right after
 * Prev instead of at the raw index.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Marked not reliable over the network and not replayable, with a throttle cost of 1 and
	/// broadcast to others.
	/// </summary>
	[Serializable]
	[Readable]
	internal class HandCardMove : IGameEvent
	{
		public int PlayerIndex;
		public IID CardIid;
		public int DestinationIndex;
		/// <summary>
		/// IID of the card the moved card should follow, or IID.Invalid to use DestinationIndex as
		/// given.
		/// </summary>
		public IID Prev;
		public HandCardMove()
		{
			this.PlayerIndex = -1;
			this.CardIid = IID.Invalid;
			this.DestinationIndex = -1;
			this.Prev = IID.Invalid;
		}

		public bool IsNetReliable()
		{
			return false;
		}

		public bool CanPerformDuringReplay
		{
			get { return false; }
		}

		public int ThrottleCost => 1;

		public bool Broadcast => true;

		public HandCardMove(Card card, int destinationIndex, IID prev)
		{
			this.PlayerIndex = card.Owner.Index;
			this.CardIid = card.Iid;
			this.DestinationIndex = destinationIndex;
			this.Prev = prev;
		}

		/// <summary>
		/// A missing player only logs a warning, and a card not found in the hand is ignored
		/// silently. The local player's idle-emote timer is reset before any move.
		/// </summary>
		public void Perform()
		{
			var player = this.GetPlayerOrLog(this.PlayerIndex);

			if (player != null)
			{
				if (SceneSingleton<GameController>.Instance.LocalPlayer == player)
					GamePerformer.Instance?.ResetIdleEmoteTimer();

				var card = player.Hand.GetCardInHand(this.CardIid);
				if (card != null)
				{
					if (this.DestinationIndex >= 0 && this.DestinationIndex < player.Hand.Count)
						player.Hand.MoveCard(card, this.DestinationIndex);					
					else
						XDebug.LogWarning<HandCardMove, int>("{0} - invalid destination. Max {1}", this, player.Hand.Count);
				}
			}
		}

		private Player GetPlayerOrLog(int playerIndex)
		{
			var player = GameController.GetPlayer(playerIndex);
			if (player == null)
				XDebug.LogWarning<HandCardMove, int>("{0} - Failed to get player index {1}", this, playerIndex);

			return player;
		}

		/// <summary>
		/// Returns true only when the reorder is applied and otherwise echoes isLocal. For example,
		/// vishand [A,B,C,D] with A moved to 3 after D: removing A gives [B,C,D], D is at 2, so A
		/// is inserted at 3, giving [B,C,D,A]. The range check runs before removal, so the insert
		/// index is at most the shortened count.
		/// </summary>
		public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal)
		{
			var splayer = sgame.GetPlayer(PlayerIndex);
			if (!XDebug.Verify(splayer != null && splayer.vishand != null))
				return isLocal;

			if (DestinationIndex >= 0 && DestinationIndex < splayer.vishand.Count)
			{
				var fromIndex = splayer.vishand.FindIndex(iid => iid == this.CardIid);
				if (fromIndex < 0)
					return isLocal;
					
				splayer.vishand.RemoveAt(fromIndex);
				var destinationIndex = this.DestinationIndex;
				if (this.Prev != IID.Invalid)
				{
					// Prev is looked up after the removal so that its index matches the shortened
					// list; if Prev is not found, DestinationIndex is used.
					var prevIndex = splayer.vishand.FindIndex(iid => iid == this.Prev);
					if (prevIndex >= 0)
						destinationIndex = prevIndex + 1;
				}

				splayer.vishand.Insert(destinationIndex, this.CardIid);								
				return true;
			}
			return isLocal;
		}

		/// <summary>
		/// Checks that the sending account maps to PlayerIndex and that the destination lies within
		/// the server hand. GetEntity only proves the card exists somewhere in the game; whether it
		/// is in this hand is left to SPerform's lookup.
		/// </summary>
		public bool Validate(SGame sgame, IServerPlayer serverPlayer)
		{
			if (sgame == null || serverPlayer == null)
				return false;

			var playerIdx = sgame.GetPlayer(serverPlayer.AccountId);
			if (playerIdx < 0 || playerIdx != PlayerIndex)
				return false;

			var player = sgame.GetPlayer(playerIdx);
			if (player == null || player.hand == null)
				return false;

			if (sgame.GetEntity<SCard>(this.CardIid) == null)
				return false;

			if (DestinationIndex < 0 || DestinationIndex >= player.hand.Count)
				return false;

			return true;
		}

		public override string ToString()
		{
			return $"HandCardMove(PlayerIndex: {PlayerIndex}, CardIid: {CardIid}, DestinationIndex: {DestinationIndex})";
		}

		public IGameEvent Clone()
		{
			return new HandCardMove()
			{
				PlayerIndex = this.PlayerIndex, 
				CardIid = this.CardIid, 
				DestinationIndex = this.DestinationIndex
			};
		}
	}
}
