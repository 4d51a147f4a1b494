/*
 * Notifies handlers when an integer Property changes and remembers the last value for each
 * property. A handler registered later is called at once with that value.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using BrisaTec;


namespace BrisaTec.Ccg
{
	public class PropertyChangeResponseTable
	{
		public delegate void MessageHandler<T>(Property property, T value);

		private Dictionary<Property, MessageHandler<int>> tableInt = new Dictionary<Property, MessageHandler<int>>();
		private Dictionary<Property, int> lastValueInt = new Dictionary<Property, int>();

		private void register<T>(Dictionary<Property, MessageHandler<T>> table, Dictionary<Property, T> lastValueTable, Property property, MessageHandler<T> handler)
		{
			T value;
			// The new handler gets the last value before it joins the table, so only that handler
			// is called here, and only once.
			if (lastValueTable.TryGetValue(property, out value))
			{
				handler(property, value);
			}

			if (!table.ContainsKey(property))
			{
				table.Add(property, handler);
			}
			else
			{
				// Removing first keeps the handler from being added twice.
				table[property] -= handler;
				table[property] += handler;
			}
		}

		public void Register(Property property, MessageHandler<int> handler) { register(tableInt, lastValueInt, property, handler); }

		private void unregister<T>(Dictionary<Property, MessageHandler<T>> table, Property property, MessageHandler<T> handler)
		{
			if (table.ContainsKey(property))
			{
				table[property] -= handler;
			}
		}

		public void Unregister(Property property, MessageHandler<int> handler) { unregister(tableInt, property, handler); }

		private void activate<T>(Dictionary<Property, MessageHandler<T>> table, Dictionary<Property, T> lastValueTable, Property property, T value)
		{
			if (table.ContainsKey(property) && table[property] != null)
			{
				table[property](property, value);
			}
			// The value is stored even when no handler is registered, so later Register calls
			// still replay it.
			lastValueTable[property] = value;
		}

		public void Activate(Property property, int value) { activate(tableInt, lastValueInt, property, value); }
	}
}
