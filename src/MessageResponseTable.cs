/*
 * Dispatches network messages to handlers registered per EMessage type, keeping one multicast
 * delegate per type.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using BrisaTec;


namespace BrisaTec.Ccg
{
	public class MessageResponseTable
	{
		public delegate void MessageHandler(NetMessage untypedMessage);

		private Dictionary<EMessage, MessageHandler> table = new Dictionary<EMessage, MessageHandler>();

		public void Register(EMessage emsg, MessageHandler handler)
		{
			if (!table.ContainsKey(emsg))
			{
				table.Add(emsg, handler);
			}
			else
			{
				// Removing before adding keeps a handler from being registered twice for the same
				// type.
				table[emsg] -= handler;
				table[emsg] += handler;
			}
		}
		public void Unregister(EMessage emsg, MessageHandler handler)
		{
			if (table.ContainsKey(emsg))
			{
				table[emsg] -= handler;
			}
		}

		public void Activate(NetMessage untypedMessage)
		{
			// Unregistering can leave a null delegate under the key, hence the null check;
			// unhandled types are ignored.
			if (table.ContainsKey(untypedMessage.EMessage) && table[untypedMessage.EMessage] != null)
			{
				table[untypedMessage.EMessage](untypedMessage);
			}
		}
	}
}
