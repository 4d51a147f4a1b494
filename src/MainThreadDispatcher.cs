/*
 * Runs actions on the Unity main thread. Dispatch calls an action at once when already on the
 * thread recorded in Awake; otherwise it queues the action in a lock-guarded queue, and Update
 * drains that queue each frame within a time budget. The namespace declares its own
 * ConcurrentQueue, CancellationToken and CancellationTokenSource, so those names resolve here to
 * these local types rather than the System ones. The token types are a minimal cancel flag: a
 * source sets a bool, and any token built from that source reads it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class MainThreadDispatcher : GlobalSingleton<MainThreadDispatcher>
    {
        /// <summary>
        /// Seconds of real time Update may spend draining per frame. The check comes after each
        /// call, so at least one queued action, if any, runs every frame even when it alone exceeds
        /// the budget.
        /// </summary>
        public float DispatchPerFrameSec = 0.3f;
        public Thread MainThread
        {
            get;
            private set;
        }
        public static bool IsMainThread
        {
            get { return GlobalSingleton<MainThreadDispatcher>.Instance.MainThread == Thread.CurrentThread; }
        }

        ConcurrentQueue<Action> PendingTasks
            = new ConcurrentQueue<Action>();

        /// <summary>
        /// Records the calling thread as the main one. Until this runs MainThread is null, so
        /// Dispatch queues every action instead of running it.
        /// </summary>
        public override  bool Awake()
        {
            if (!base.Awake())
            {
                return false;
            }
            MainThread = Thread.CurrentThread;
            return true;
        }

        public void Dispatch(Action action)
        {
            if (Thread.CurrentThread == MainThread)
            {
                action();
            }
            else
            {
                PendingTasks.Enqueue(action);
            }
        }

        void Update()
        {
            // Time.realtimeSinceStartup advances within the frame, so this check measures the time
            // actually spent draining.
            float StartTime = Time.realtimeSinceStartup;
            Action action;
            // Queued actions run in first-in, first-out order. Any still waiting when the budget
            // is spent run on a later frame.
            while (PendingTasks.TryDequeue(out action))
            {
                action();
                if (Time.realtimeSinceStartup > StartTime + DispatchPerFrameSec)
                {
                    break;
                }
            }
        }
    }

    public struct CancellationToken
    {
        /// <summary>
        /// Default token with no source: CanBeCanceled and IsCancellationRequested are both false.
        /// </summary>
        static public CancellationToken None;

        readonly CancellationTokenSource Source;

        public bool CanBeCanceled
        {
            get { return Source != null; }
        }

        public bool IsCancellationRequested
        {
            get { return Source == null ? false : Source.IsCancellationRequested; }
        }

        public CancellationToken(CancellationTokenSource source)
        { Source = source; }
    }

    public class CancellationTokenSource
    {
        public bool IsCancellationRequested { get; private set; }
        public CancellationToken Token { get { return new CancellationToken(this); } }
        public void Cancel()
        {
            IsCancellationRequested = true;
        }
    }

    class ConcurrentQueue<T>
    {
        private readonly System.Collections.Generic.Queue<T> queue
            = new System.Collections.Generic.Queue<T>();
        public int Count { get { return queue.Count; } }

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }
        public bool TryDequeue(out T item)
        {
            bool ret = false;
            item = default(T);
            lock (queue)
            {
                if (queue.Count > 0)
                {
                    item = queue.Dequeue();
                    ret = true;
                }
            }
            return ret;
        }
    }
}
