/*
 * Speaks for an AI opponent through emotes taken from its mob data. After Init it waits until a
 * live game has started on turn 0, then greets once. At game end it emotes Lose or Win depending
 * on its relation to the winner. When OnEmote is called it answers in the same emote class after
 * the mob's reaction delay, but not more than once a second and never while another reply is
 * pending. emote chooses a weighted line index and sends it as an EmoteEvent, and PerformEmote
 * turns a class and index back into text shown on the player.
 */
using UnityEngine;
using System;
using System.Collections;

namespace BrisaTec.Ccg
{
    public class AIConverser : MonoBehaviour, IEndGameHandler
    {
        Player player;
        MobData mobData;

        // Make sure we don't emote too much.
        float lastResponse;
        /// <summary>
        /// Non-null while a delayed reply is waiting, and blocks further replies until it fires.
        /// </summary>
        Coroutine pendingResponse;

        public void Init(Player player, GUID mobGuid)
        {
            if (XDebug.Verify(player != null))
            {
                this.player = player;

                mobData = Util.MTSingleton<WorldDatabase>.Instance.GetMob(mobGuid);

                XDebug.Verify(mobData != null);

                // Set even if the mob lookup failed; isValid then keeps every handler idle.
                state = State.Initialized;
            }
        }

        private bool isValid => player != null && mobData != null;

        private enum State { Initialized, Idle };
        private State state;

        public void Update()
        {
            if (!isValid) { return; }

            switch (state)
            {
                case State.Initialized:
                    // The greeting fires once: Idle has no case, so Update does nothing
                    // afterwards.
                    if (Util.SceneSingleton<GameController>.IsInstantiated
                        && Util.SceneSingleton<GameController>.Instance.IsGameStarted
                        && Util.SceneSingleton<GameController>.Instance.SGame.Turn == 0
                        && Util.SceneSingleton<GameController>.Instance.IsLive)
                    {
                        state = State.Idle;
                        emote(EmoteClass.Greeting);
                    }
                    break;
            }
        }

        private void emote(EmoteClass emoteClass)
        {
            // Emotes are indexed by EmoteClass; an empty entry means the mob has no lines for that
            // class, and nothing is sent.
            string str = mobData.Emotes[(int)emoteClass];
            if (!string.IsNullOrEmpty(str))
            {
                // A negative index means no line could be chosen, so no event is sent.
                int index = Localization.GetWeightedIndex(str);
                if (XDebug.Verify(index >= 0))
                {
                    GamePerformer.Instance.Perform(new EmoteEvent(player.Index, (int)emoteClass, index), true);
                }
            }
        }

        private IEnumerator emoteWithDelayCoroutine(EmoteClass emoteClass, float delay)
        {
            yield return new WaitForSeconds(delay);
            emote(emoteClass);
            // Cleared only after the emote, so OnEmote stays blocked for the whole delay.
            pendingResponse = null;
        }

        void emoteWithDelay(EmoteClass emoteClass, float delay)
        {
            if (pendingResponse == null)
            {
                pendingResponse = StartCoroutine(emoteWithDelayCoroutine(emoteClass, delay));
            }
        }

        public void OnEndGame(int winnerIndex)
        {
            if (!isValid) { return; }

            var relation = Util.SceneSingleton<GameController>.Instance.GetRelation(player.Index, winnerIndex);
            // Hostile to the winner means this player lost; a relation that is neither hostile nor
            // friendly gives no emote.
            if (relation.IsRelationHostile())
                emote(EmoteClass.Lose);
            else if (relation.IsRelationFriendly())
                emote(EmoteClass.Win);
        }

        public void PerformEmote(int emoteClass, int index)
        {
            if (!isValid) { return; }

            // Checks the class against EmoteClass.Count before it is used as an index into Emotes.
            if (!XDebug.Verify(emoteClass >= 0 && emoteClass < (int)EmoteClass.Count)) { return; }

            if (XDebug.VerifyWarn(mobData.Emotes != null))
            {
                var emoteText = mobData?.Emotes[emoteClass];
                if (!string.IsNullOrEmpty(emoteText))
                {
                    var text = Localization.GetWeighted(mobData.Emotes[emoteClass], index);
                    if (XDebug.Verify(!string.IsNullOrEmpty(text)))
                    {
                        Color32 color = Util.XColor.FromRgba(mobData.EmoteColor);

                        player.Emote(text, mobData.EmoteDisplayTime, mobData.EmoteDisplayIncrement, color,
                            mobData.EmoteFont, mobData.EmoteFontSize);
                    }
                }
            }
        }

        public void OnEmote(Player emotingPlayer, EmoteClass emoteClass)
        {
            if (!isValid) { return; }

            // Reacts only if at least one second has passed since the last reaction: a last
            // reaction at 10.0 blocks a call at 10.6 but allows one at 11.0. The reply uses the
            // same class as the emote it answers.
            if (!(Time.time - lastResponse < 1.0f) && pendingResponse == null)
            {
                this.emoteWithDelay(emoteClass, mobData.EmoteReactionDelay);
                lastResponse = Time.time;
            }
        }
    }
}
