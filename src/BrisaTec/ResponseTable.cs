using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec
{
    /// <summary>
    /// Pairs replies with requests by token. A handler registered under a token is called once, for
    /// the first message that carries the token, and is then removed; a handler that wants further
    /// replies registers again under the same token. The handler of an owner that has been
    /// destroyed is not called.
    /// </summary>
    public class ResponseTable
    {
        /// <summary>
        /// What a handler gets with the reply: the token, the time the handler was registered, and a
        /// way to mark the message handled so that the default handlers skip it.
        /// </summary>
        public class CallbackContext
        {
            public readonly ulong Token;
            public readonly long IssueTimeMs;

            public bool IsMessageHandled { get; private set; }

            public CallbackContext(ulong token, long issueTimeMs)
            {
                Token = token;
                IssueTimeMs = issueTimeMs;
            }

            public void MarkMessageHandled()
            {
                IsMessageHandled = true;
            }
        }

        private class Entry
        {
            public MonoBehaviour Owner;
            public bool HasOwner;
            public Action<NetMessage, CallbackContext> Callback;
            public long IssueTimeMs;
        }

        private readonly Dictionary<ulong, Entry> table = new Dictionary<ulong, Entry>();
        private ulong lastToken;

        /// <summary>
        /// A new token, never 0.
        /// </summary>
        public ulong GetToken()
        {
            return ++lastToken;
        }

        public ulong Register(MonoBehaviour owner, Action<NetMessage, CallbackContext> callback)
        {
            ulong token = GetToken();
            Register(owner, token, callback);
            return token;
        }

        public void Register(MonoBehaviour owner, ulong token, Action<NetMessage, CallbackContext> callback)
        {
            table[token] = new Entry { Owner = owner, HasOwner = !ReferenceEquals(owner, null), Callback = callback, IssueTimeMs = XTime.Milliseconds };
        }

        public void Unregister(ulong token)
        {
            table.Remove(token);
        }

        /// <summary>
        /// Calls the handler registered under the message's token. Returns an error text when no
        /// handler waits for that token, otherwise null; handledResponse tells whether the handler
        /// marked the message handled.
        /// </summary>
        public string Activate(NetMessage message, out bool handledResponse)
        {
            handledResponse = false;
            Entry entry;
            if (!table.TryGetValue(message.Token, out entry))
            {
                return string.Format("No response handler for token {0}: {1}", message.Token, message);
            }
            // Removed before the call, so the handler may register again under the same token.
            table.Remove(message.Token);
            if (entry.HasOwner && entry.Owner == null)
            {
                return null;
            }
            var context = new CallbackContext(message.Token, entry.IssueTimeMs);
            entry.Callback(message, context);
            handledResponse = context.IsMessageHandled;
            return null;
        }
    }
}
