/*
 * Runs the turns of a local AI player. Each frame, Update checks that the player may act and then
 * builds a search object over a cloned, non-omniscient game state. The search runs either as a
 * coroutine or on one reused worker thread. When it is ready, the best action it found goes to
 * GamePerformer. Two fields carry state between frames: sai is null until a think has begun, and
 * thinkActionCount records the history length at that moment. Abort clears both pieces of work, so
 * the next Update starts a fresh think; per-move statistics are logged when the game ends.
 */
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using System.Threading;

namespace BrisaTec.Ccg
{
    public class AI : MonoBehaviour, IEndPlayPhaseHandler, IEndGameHandler
    {
        /// <summary>
        /// Picks the thinking mode; IsThinking checks the thread handle or the coroutine handle to
        /// match this flag.
        /// </summary>
        public bool useWorkerThread = false;
        /// <summary>
        /// Slice length passed to ThinkCoroutine; it is used only when thinking runs as a
        /// coroutine.
        /// </summary>
        const long thinkTimeSlice = 20;

        Player myPlayer;
        /// <summary>
        /// Uses AIData.Default when the setup has no AI data; myPlayer.SetupData itself must be
        /// set.
        /// </summary>
        AIData aiData { get { return myPlayer.SetupData.AIData ?? AIData.Default; } }

        AIConverser converser;

        Thread thinkThread;
        /// <summary>
        /// Auto-reset, so each Set wakes the worker for exactly one loop; if the worker is busy,
        /// the signal waits for its next WaitOne.
        /// </summary>
        System.Threading.AutoResetEvent thinkThreadEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Volatile so the worker thread sees the flag set by the main thread without a lock.
        /// </summary>
        volatile bool abortThinkThreadFlag;

        /// <summary>
        /// Handoff bundle from the main thread to the worker: beginThink writes it under
        /// lock(this), and thinkThreadFn copies it and then clears it under the same lock.
        /// </summary>
        struct ThinkParams
        {
            public SAIBase SAi;
            public long ThinkTime;
            public long MinCount;

            public CancellationToken CancellationToken;
        }

        ThinkParams thinkParams;
        CancellationTokenSource thinkCancellationTokenSource;

        IEnumerator thinkCoroutine;

        SAIBase sai;
        /// <summary>
        /// History count when the current think began; a different count later means the game moved
        /// on and the think is stale.
        /// </summary>
        int thinkActionCount;

        /// <summary>
        /// Runs only while a think is in progress; UpdatePlayPhase records the statistics below
        /// only when it finds this still running, so each finished think is counted once.
        /// </summary>
        Stopwatch turnThinkTimer = new Stopwatch();
        long movesTaken = 0;
        long maxMemoryUsedForMove = 0;
        long totalThinkTime = 0;
        long totalMovesConsidered = 0;
        long totalFirstMovesImproved = 0;

        /// <summary>
        /// Created on the first SAI2 or SAI3 build and reused for every later build, so what it
        /// learns from OnPerformedAction carries across turns.
        /// </summary>
        SAILongTermMemory longtermMemory;

        public void Awake()
        {
            myPlayer = GetComponent<Player>();
        }

        /// <summary>
        /// With false, only cancels the current Think through its token, and the worker thread
        /// stays parked for reuse; with true, it also ends the thread and waits for it.
        /// </summary>
        void stopThinkThread(bool abortThread)
        {
            if (thinkCancellationTokenSource != null)
            {
                thinkCancellationTokenSource.Cancel();
                // Cleared so that a later stop does not cancel again, and so that beginThink must
                // make a fresh source.
                thinkCancellationTokenSource = null;
            }

            if (abortThread)
            {
                abortThinkThreadFlag = true;
                // Wakes the worker if it is blocked in WaitOne, so it reads the flag and returns;
                // without this, Join would wait forever.
                thinkThreadEvent.Set();
                if (thinkThread != null)
                {
                    thinkThread.Join();
                    thinkThread = null;
                }
            }
        }

        public void OnDestroy()
        {
            // The worker loop never ends by itself, so destruction must stop the thread and join
            // it.
            stopThinkThread(true);
        }

        /// <summary>
        /// Resolves which mob drives emotes: it uses SetupData.mobGuid, and for AI players without
        /// one it uses the EmoteLike of the gauntlet mob that matches the portrait. A converser is
        /// attached and initialised only once.
        /// </summary>
        public void Init()
        {
            var portraitGuid = myPlayer.SetupData != null ?
                myPlayer.SetupData.mobGuid : GUID.Invalid;
            if (portraitGuid == GUID.Invalid && myPlayer.SetupData != null && myPlayer.SetupData.isAi)
            {
                if (Util.MTSingleton<WorldDatabase>.Instance.GetGauntletMobs().ByPortraitGuid.TryGetValue(myPlayer.SetupData.portrait, out var mobData))
                {
                    portraitGuid = mobData.EmoteLike;
                }
            }

            // Only add converser component if it isn't there and we're checking this on an AI player
            if (myPlayer.SetupData != null && portraitGuid != GUID.Invalid && converser == null)
            {
                converser = GetComponent<AIConverser>();
                if (converser == null)
                {
                    converser = gameObject.AddComponent<AIConverser>();
                }

                if (XDebug.Verify(converser != null))
                {
                    converser.Init(myPlayer, portraitGuid);
                }
            }
        }

        public void Update()
        {
            if (GameRecorder.IsLive)
            {
                UpdatePlayPhase();
            }
        }

        public void OnDisable()
        {
            Abort();
        }

        void UpdatePlayPhase()
        {
            // When any precondition fails, the pending think is discarded, so nothing stale is
            // performed after a scene change, the game ending, or the turn passing.
            if (!GameRecorder.IsLive || !myPlayer.IsAi || !myPlayer.IsLocal ||
                !GameController.IsGameValid || !Util.SceneSingleton<GameController>.Instance.SGame.IsGameOn ||
                !Util.SceneSingleton<GameController>.Instance.HasTurnBegun ||
                !Util.SceneSingleton<GameController>.Instance.SGame.CanPerformAnyAction(myPlayer.Index) ||
                !TutorialController.CanThinkAI() ||
                Util.GlobalSingleton<ClientController>.Instance.IsSceneChanging)
            {
                Abort();
                return;
            }

            if (IsThinking)
            {
                // History changed, need to restart think
                if (thinkActionCount != Util.SceneSingleton<GameController>.Instance.History.Count)
                {
                    Abort();
                }
            }
            else
            {
                // If we haven't started thinking
                if (sai == null)
                {
                    // If we've started thinking, and haven't changed the history and haven't ended our turn, we're presuming we're done
                    if (thinkActionCount == Util.SceneSingleton<GameController>.Instance.History.Count && myPlayer.EndTurnReady)
                    {
                        return;
                    }

                    thinkActionCount = Util.SceneSingleton<GameController>.Instance.History.Count;
                    // We'll come back next frame after some thinking has occurred...
                    beginThink();
                }
                else
                {
                    // Think thread has completed
                    if (turnThinkTimer.IsRunning)
                    {
                        turnThinkTimer.Stop();
                        ++movesTaken;
                        maxMemoryUsedForMove = Math.Max(maxMemoryUsedForMove, sai.MaxMemory);
                        totalThinkTime += sai.TimeSpent;
                        totalMovesConsidered += sai.MovesConsidered;
                        totalFirstMovesImproved += sai.FirstMovesImproved;
                    }

                    if (sai != null && sai.ThinkError != null)
                    {
                        XDebug.LogWarning<Exception>("AI ending turn prematurely due to think error: {0}", sai.ThinkError);
                    }
                    // GameAction.Invalid stands in when the search produced no best action,
                    // including after a think error.
                    GameAction bestAction = sai != null && sai.HasBestAction ? sai.BestAction : GameAction.Invalid;
                    // Generally, we shouldn't get here without the game being over/no best action
                    if (bestAction.type == ActionType.GAME_OVER)
                    {
                        Abort();
                        return;
                    }

                    // Get the best action and perform it, based on the think
                    if (!Util.GlobalSingleton<ClientController>.Instance.IsStandAlone && !Util.GlobalSingleton<ClientController>.Instance.IsConnected)
                    {
                        // We may have had an action cancelled due to the opponent disconnecting, but, we can't think ahead since we're not connected
                        // Just don't do anything until the opponent reconnects. When we reconnect, we'll recalc what actions we have available
                        return;
                    }
                    GamePerformer.Instance.Perform(myPlayer, bestAction, true, false, 0, 0, false, (int)sai.MovesConsidered);

                    // Game Over can happen after performing the action.
                    if (!Util.SceneSingleton<GameController>.Instance.SGame.IsGameOn)
                    {
                        Abort();
                        return;
                    }

                    // If we're about to not get sufficient time to think, just end the turn.   We'll re-evaluate once the game continues
                    if ((long)(Util.SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() * 1000f) <= aiData.AIThinkThreshold)
                    {
                        XDebug.Log("AI ending turn prematurely due to running out of time.");
                        Abort();
                        return;
                    }
                    Abort();
                }
            }
        }

        /// <summary>
        /// Does not end the worker thread; it only cancels its token, so the thread can take the
        /// next think. Clearing sai is what makes UpdatePlayPhase build a new search.
        /// </summary>
        public void Abort()
        {
            sai = null;
            stopThinkThread(false);
            if (thinkCoroutine != null)
            {
                StopCoroutine(thinkCoroutine);
                thinkCoroutine = null;
            }
            // A think that is aborted stops the timer before it completes, so its statistics are
            // never added.
            turnThinkTimer.Stop();
        }

        public void OnEndPlayPhase()
        {
            Abort();
        }

        public void OnEndGame(int winnerIndex)
        {
            Abort();
            // if we've ever moved, report average think time per move
            if (totalThinkTime > 0)
            {
                // Think time is divided by 1000 for seconds and memory by 1024*1024 for MB; for
                // example, 12500 over 5 moves gives 12.50 s in total and 2.50 s per move.
                double totalTimeSeconds = (double)totalThinkTime / 1000.0;
                XDebug.Log<int, double, long, long, double, long, long>("Player {0} TotalThinkTime: {1:F2} s, MaxMemoryUseForMove {2} MB\n" +
                    "MovesTaken: {3}, Time/Move: {4:F2} s, MovesConsidered/Sec: {5}, FirstMovesImproved: {6}\n",
                    myPlayer.Index, totalTimeSeconds, maxMemoryUsedForMove / 1024 / 1024, movesTaken, totalTimeSeconds / movesTaken, (long)(totalMovesConsidered / totalTimeSeconds), totalFirstMovesImproved);
            }
        }

        SAIBase buildAi()
        {
            // The search works on its own clone, with IsNonOmniscient set, so it cannot change the
            // live game.
            var gs = Util.SceneSingleton<GameController>.Instance.SGame.Clone(true, true, myPlayer.Index);
            gs.IsPreview = false;
            gs.IsNonOmniscient = true;
            // Default and MonteCarlo both build SAI2. Each build increments rngseed first, so
            // every search gets a new seed, the first one being 2. An unknown type logs an error
            // and returns null.
            switch (aiData.aiType)
            {
                case AIType.Default:
                case AIType.MonteCarlo:
                    return new SAI2(aiData, gs, myPlayer.Index, ++rngseed, longtermMemory ?? (longtermMemory = new SAILongTermMemory()));
                case AIType.MonteCarloExperimental:
                    return new SAI3(aiData, gs, myPlayer.Index, ++rngseed, longtermMemory ?? (longtermMemory = new SAILongTermMemory()));
                case AIType.Tutorial01:
                    return new AITutorial01(aiData, gs, myPlayer.Index, ++rngseed);
                case AIType.StoryTutorial01:
                    return new AIStoryTutorial01(aiData, gs, myPlayer.Index, ++rngseed);
                case AIType.StoryTutorial02:
                    return new AIStoryTutorial02(aiData, gs, myPlayer.Index, ++rngseed);
                case AIType.StoryTutorial03:
                    return new AIStoryTutorial03(aiData, gs, myPlayer.Index, ++rngseed);
                case AIType.StoryTutorial04:
                    return new AIStoryTutorial04(aiData, gs, myPlayer.Index, ++rngseed);

            }
            XDebug.LogError("Invalid AIType: {0}.", aiData.aiType);
            return null;
        }

        public bool IsThinking
        {
            // In thread mode the thread handle survives between thinks, so the test comes down to
            // sai existing and not yet being ready.
            get { return useWorkerThread ? (thinkThread != null && sai != null && !sai.IsReady) : (thinkCoroutine != null && sai != null && !sai.IsReady); }
        }

        public void OnPerformedAction(GameAction action, SGame gs)
        {
            if (longtermMemory != null)
            {
                longtermMemory.OnPerformedAction(myPlayer.Index, action, gs);
            }
        }

        /// <summary>
        /// When fixedCount is 0, the time left minus the end-turn buffer caps thinking at
        /// AIThinkTime, and AIThinkMin applies only if the full AIThinkTime fits. For example, 30 s
        /// remaining, a 2000 ms buffer and AIThinkTime 5000 give 5000 ms with AIThinkMin; 4 s
        /// remaining gives 2000 ms with a minimum of 0. A nonzero fixedCount removes the time limit
        /// and uses it as the minimum.
        /// </summary>
        void beginThink(long fixedCount = 0)
        {
            if (!XDebug.Verify(!IsThinking))
            {
                return;
            }
            sai = buildAi();
            long remainingMs = (long)(Util.SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() * 1000f);
            remainingMs -= this.aiData.AIThinkTimeEndTurnBuffer;
            long thinkMs = fixedCount == 0 ? Math.Min(remainingMs, this.aiData.AIThinkTime) : long.MaxValue;
            long minCount = fixedCount == 0 ? (remainingMs >= this.aiData.AIThinkTime ? this.aiData.AIThinkMin : 0) : fixedCount;
            // Offload thinking to the thread...
            if (useWorkerThread)
            {
                turnThinkTimer.Start();
                // Cancels any earlier think still running on the worker before its parameters are
                // replaced.
                stopThinkThread(false);
                thinkCancellationTokenSource = new CancellationTokenSource();
                // Set thinkParams
                lock (this)
                {
                    thinkParams.SAi = sai;
                    thinkParams.ThinkTime = thinkMs;
                    thinkParams.MinCount = minCount;
                    thinkParams.CancellationToken = thinkCancellationTokenSource.Token;
                }
                System.Threading.Thread.MemoryBarrier();
                thinkThreadEvent.Set();
                // The thread is created on the first threaded think and reused afterwards; the
                // event set above is already waiting for it.
                if (thinkThread == null)
                {
                    thinkThread = new System.Threading.Thread(thinkThreadFn);
                    thinkThread.Start();
                }
            }
            else
            {
                turnThinkTimer.Start();
                thinkCoroutine = sai.ThinkCoroutine(thinkMs, minCount, thinkTimeSlice);
                StartCoroutine(thinkCoroutine);
            }
        }

        void thinkThreadFn()
        {
            while (true)
            {
                thinkThreadEvent.WaitOne();
                // Checked right after every wake, so the Set from stopThinkThread(true) ends the
                // loop before any new work is taken.
                if (abortThinkThreadFlag)
                {
                    return;
                }
                ThinkParams think;
                lock (this)
                {
                    think = thinkParams;
                    // Clearing after the copy means each parameter set runs at most once; a wake
                    // with nothing new finds SAi null and goes back to waiting.
                    thinkParams = new ThinkParams();
                }
                if (think.SAi != null)
                {
                    think.SAi.Think(think.ThinkTime, think.MinCount, think.CancellationToken);
                }
            }
        }

        /// <summary>
        /// Incremented before every build, so no two searches from this component share a seed.
        /// </summary>
        ulong rngseed = 1;
    }
}
