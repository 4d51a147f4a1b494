/*
 * Carries one emote from a player across the network and plays it on each client. On the server,
 * Validate accepts the event only when the sender's account maps to the event's PlayerIndex, that
 * player exists, and Class lies within EmoteClass; SPerform then records it in the history. On
 * clients, Perform plays the emote in one of two ways. For an ordinary player it goes through
 * EmoteControl, and local AI players are told about the resulting emote class. For a mob, or an AI
 * whose portrait maps to a gauntlet mob, it goes through an AIConverser.
 */
namespace BrisaTec.Ccg
{
    using System;
    using BrisaTec.Util;

    [Serializable]
    [Readable]
    public class EmoteEvent : IGameEvent
    {
        public int Class;
        public int Index;
        public int PlayerIndex = -1;

        /// <summary>
        /// Used by Clone; PlayerIndex stays at -1 until it is set.
        /// </summary>
        private EmoteEvent() { }

        public bool Broadcast
        {
            get
            {
                return true;
            }
        }

        public bool IsNetReliable()
        {
            return true;
        }

        public bool CanPerformDuringReplay
        {
            get
            {
                return true;
            }
        }

        public int ThrottleCost
        {
            get
            {
                return 1; // Just broadcast it.
            }
        }

        public EmoteEvent(int playerIndex, int emoteClass, int emoteIndex)
        {
            this.PlayerIndex = playerIndex;
            this.Class = emoteClass;
            this.Index = emoteIndex;
        }

        public void Perform()
        {
            Player emotingPlayer = GameController.GetPlayer(this.PlayerIndex);
            if (!XDebug.Verify((emotingPlayer != null),
                             "{0} - Failed to get player index {1}", this, this.PlayerIndex))
            {
                return;
            }

            if (GameController.Instance.LocalPlayer == emotingPlayer)
                GamePerformer.Instance?.ResetIdleEmoteTimer();

            // A mob GUID, or for an AI without one the mob found by its portrait, sends the emote
            // to the AIConverser instead of EmoteControl.
            var emoteLike = emotingPlayer.SetupData.mobGuid;
            if (emoteLike == GUID.Invalid && emotingPlayer.SetupData.isAi)
            {
                GauntletMobData mob = null;
                if (MTSingleton<WorldDatabase>.Instance.GetGauntletMobs().ByPortraitGuid.TryGetValue(emotingPlayer.SetupData.portrait, out mob))
                    emoteLike = mob.EmoteLike;
            }

            if (emoteLike == GUID.Invalid)
            {
                // No AI player involved
                if (XDebug.Verify(emotingPlayer.EmoteControl != null)
                    && this.Index >= 0)
                {
                    var emoteClass = emotingPlayer.EmoteControl.Perform(this.Class, this.Index);
                    // Count means no emote class resulted, and in that case no AI is told.
                    if (emoteClass != EmoteClass.Count)
                        triggerAIEmoteHandling(emotingPlayer, emoteClass);
                }

                switch ((EmoteClass)this.Class)
                {
                    case EmoteClass.GoodGame:
                        break;
                    case EmoteClass.PlayAgain:
                        if (GameController.IsInstantiated)
                            GameController.Instance.PlayAgain(this.PlayerIndex, this.Index >= 0);
                        break;
                }
            }
            else
            {
                AIConverser converser = emotingPlayer.transform.GetComponent<AIConverser>();
                if (XDebug.Verify(converser != null))
                {
                    converser.PerformEmote(this.Class, this.Index);
                }
            }
        }

        /// <summary>
        /// Tells every other player that is AI, local and has an AIConverser; players without one
        /// are skipped.
        /// </summary>
        private void triggerAIEmoteHandling(Player player, EmoteClass emoteClass)
        {
            foreach (Player aiPlayer in GameController.Instance.Players)
            {
                if (aiPlayer != player && aiPlayer.IsAi && aiPlayer.IsLocal)
                {
                    AIConverser conversor = aiPlayer.transform.GetComponent<AIConverser>();
                    if (conversor != null)
                        conversor.OnEmote(player, emoteClass);
                }
            }
        }

        public bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history,
                             bool isLive, bool isLocal)
        {
            history.Add(this);
            return true;
        }

        /// <summary>
        /// Check to see if this event is valid. For server side validation BEFORE acting on the event.
        /// This is how we tell if a player is cheating during the game or not.
        /// </summary>
        /// <returns>true - this is a valid event. false - this is an invalid event.</returns>
        public bool Validate(SGame sgame, IServerPlayer serverPlayer)
        {
            if (sgame == null || serverPlayer == null)
                return false;

            int playerIndex = sgame.GetPlayer(serverPlayer.AccountId);

            // The event's PlayerIndex must be the sender's own slot, so one player's account can't
            // emote for another.
            if (playerIndex < 0 || playerIndex != this.PlayerIndex)
                return false;

            if (sgame.GetPlayer(playerIndex) == null)
                return false;

            // Class must be a real EmoteClass value, from 0 up to but not including Count.
            if (this.Class < 0 || this.Class >= (int)EmoteClass.Count)
                return false;

            return true;
        }

        public override string ToString()
        {
            return string.Format("EmoteEvent(PlayerIndex:{0}; EmoteClass:{1}; Index:{2})",
                                 PlayerIndex, Class, Index);
        }

        /// <summary>
        /// Copies the three fields into a new event.
        /// </summary>
        public IGameEvent Clone()
        {
            var evt = new EmoteEvent();
            evt.PlayerIndex = this.PlayerIndex;
            evt.Class = this.Class;
            evt.Index = this.Index;
            return evt;
        }
    }
}
