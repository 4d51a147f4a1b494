/*
 * Keeps an ordered list of panels paired with optional values, with index 0 as the bottom and the
 * last element as the top. Predicate lookups scan from either end. Value reads and writes act on
 * the topmost matching entry, and new entries are either pushed on top or placed below an existing
 * panel.
 */
using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class PanelStack
	{
		public bool Empty { get { return stack.Count <= 0; }}
		/// <summary>
		/// Callers must check Empty first, because on an empty list the index is -1 and reading it
		/// throws.
		/// </summary>
		public EPanel Top { get { return stack[stack.Count - 1].Panel; } }

		public EPanel GetBottommost(Predicate<EPanel> pred)
		{
			int index = stack.FindIndex((node) => { return pred(node.Panel); });
			if (index < 0)
				return EPanel.None;
			return stack[index].Panel;
		}
		public EPanel GetTopmost(Predicate<EPanel> pred)
		{
			int index = stack.FindLastIndex((node) => { return pred(node.Panel); });
			if (index < 0)
				return EPanel.None;
			return stack[index].Panel;
		}

		public bool Contains(EPanel panel)
		{
			return stack.FindIndex(ii => ii.Panel == panel) >= 0;
		}

		public object GetValue(EPanel panel)
		{
			int index = stack.FindLastIndex(ii => ii.Panel == panel);
			if (index < 0)
				return null;
			return stack[index].Value;
		}

		public bool SetValue(EPanel panel, object value)
		{
			int index = stack.FindLastIndex(ii => ii.Panel == panel);
			if (index < 0)
				return false;

			// Node is a struct, so the list indexer yields a copy and the element has to be
			// replaced whole.
			stack[index] = new Node(stack[index].Panel, value);
			return true;
		}

		/// <summary>
		/// Puts the new entry just below the bottommost match for beforePanel, or on top when
		/// beforePanel is absent.
		/// </summary>
		public void InsertBefore(EPanel beforePanel, EPanel panel, object value = null)
		{
			int index = stack.FindIndex(ii => ii.Panel == beforePanel);
			if (index >= 0)
				stack.Insert(index, new Node(panel, value));
			else
				stack.Add(new Node(panel, value));
		}
		public void Add(EPanel panel, object value = null)
		{
			stack.Add(new Node(panel, value));
		}

		public bool Remove(EPanel panel)
		{
			// Removes every entry for the panel, not only one, and reports whether any existed.
			return stack.RemoveAll(ii => ii.Panel == panel) > 0;
		}

		public void Clear()
		{
			stack.Clear();
		}

		private struct Node
		{
			public EPanel Panel;
			public object Value;
			public Node(EPanel panel, object Value)
			{
				this.Panel = panel;
				this.Value = Value;
			}
		}

		List<Node> stack = new List<Node>();
	}
}
