/*
 * Registers message handlers with the client controller's message table and records each pair.
 * Every pair still recorded is unregistered when this scene object is destroyed.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A helper to handle registration and unregistration of scene-level message handlers.
	/// </summary>
	public class SceneMessageHandlers : SceneSingleton<SceneMessageHandlers>
	{
		readonly List<RegisteredMessageHandler> RegisteredHandlers = new List<RegisteredMessageHandler>();

		public void RegisterMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
		{
			RegisteredHandlers.Add(new RegisteredMessageHandler(emessage, handler));
			ClientController.Instance.MessageHandler.Register(emessage, handler);
		}

		public void UnregisterMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
		{
			// Removes every matching record, duplicates included. The index advances only when
			// nothing was removed, so the shifted element is not skipped.
			for (int i = 0; i < RegisteredHandlers.Count;)
			{
				RegisteredMessageHandler registeredHandler = RegisteredHandlers[i];
				if (registeredHandler.EMessage == emessage && registeredHandler.Handler == handler)
					RegisteredHandlers.RemoveAt(i);
				else
					++i;
			}
			// Runs once whether or not a matching record was found.
			ClientController.Instance.MessageHandler.Unregister(emessage, handler);
		}

		/// <summary>
		/// Each remaining pair is unregistered in registration order before the base singleton
		/// teardown runs.
		/// </summary>
		public override void OnDestroy()
		{
			foreach (var pair in RegisteredHandlers)
			{
				ClientController.Instance.MessageHandler.Unregister(pair.EMessage, pair.Handler);
			}
			RegisteredHandlers.Clear();

			base.OnDestroy();
		}

		class RegisteredMessageHandler
		{
			public EMessage EMessage;
			public MessageResponseTable.MessageHandler Handler;

			public RegisteredMessageHandler(EMessage emessage, MessageResponseTable.MessageHandler handler)
			{
				EMessage = emessage;
				Handler = handler;
			}
		}
	}
}
