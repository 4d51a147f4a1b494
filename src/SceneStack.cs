/*
 * Keeps a stack of scene entries, each with an optional sub-scene and value. Push appends on top,
 * and SetSubscene rewrites the topmost entry for a scene. Remove drops every entry for a scene,
 * and Pop returns the top entry or null when the stack is empty.
 */
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class SceneNode
	{
		public string Scene;
		public string SubScene;
		public object Value;

		public SceneNode(string scene, string subscene = null, object value = null)
		{
			Scene = scene;
			SubScene = subscene;
			Value = value;
		}

		public int IntValue
		{
			get
			{
				// Any value that is not a boxed int, null included, reads as 0.
				return (Value is int) ? ((int) Value) : 0;
			}
		}
	}

	public class SceneStack
	{
		public void Push(string scene, string subscene = null, object value = null)
		{
			stack.Add(new SceneNode(scene, subscene, value));
		}

		public void SetSubscene(string scene, string subscene, object value = null)
		{
			// Searches from the top down and stops at the first match; with no match the stack is
			// left unchanged.
			for(var i = stack.Count - 1; i >= 0; --i)
			{
				var node = stack[i];
				if (string.Compare(node.Scene, scene) == 0)
				{
					node.SubScene = subscene;
					node.Value = value;
					break;
				}
			}
		}

		public void Remove(string scene)
		{
			while (true)
			{
				int i = stack.FindIndex((SceneNode ii) => { return string.Compare(ii.Scene, scene) == 0;});
				if (i < 0)
					break;
				stack.RemoveAt(i);
			}

		}
		public bool IsEmpty()
		{
			 return stack.Count == 0;
		}

		public SceneNode Pop()
		{
			if (stack.Count <= 0)
				return null;
			var ret = stack[stack.Count - 1];
			stack.RemoveAt(stack.Count - 1);
			return ret;
		}
		
		public void Log()
		{
		}

		List<SceneNode> stack = new List<SceneNode>();
	}
}
