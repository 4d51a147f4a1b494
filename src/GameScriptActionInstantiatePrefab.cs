/*
 * Loads a prefab through the asset bundle loader, then instantiates it in a deferred presentation
 * step. The instance can go under a parent found by name, and can be renamed and stored in the
 * key-value store. Nothing happens while the presentation is inactive.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionInstantiatePrefab : IGameScriptAction
	{
		public string PrefabPath;
		public string ParentTransformName;
		public bool WorldPositionStays;
		public string ObjectName;
		public string ObjectTag;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				UnityEngine.Object prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<UnityEngine.Object>(PrefabPath);
				if (XDebug.Verify(prefab != null))
				{
					// Stays null when ParentTransformName is empty or no object matches, so the
					// instance is created with no parent.
					Transform parent = null;
					var kvs = context.KeyValueStore;
					context.Presentation.Sequence(IID.None, PresentationChannel.None, 0, () =>
					{
						if (!string.IsNullOrEmpty(ParentTransformName))
						{
							GameObject parentObject = GameObjectUtil.SlowFindByNameIncludeInactive(ParentTransformName);
							if (XDebug.Verify(parentObject != null))
							{
								parent = parentObject.transform;
							}
						}

						UnityEngine.Object spawnedObject = UnityEngine.Object.Instantiate(prefab, parent, WorldPositionStays);
						if (!string.IsNullOrEmpty(ObjectName))
						{
							spawnedObject.name = ObjectName;
							if (kvs != null)
							{
								// Stored only when a name is given and a store exists, keyed by
								// that same name.
								kvs[ObjectName] = spawnedObject;
							}
						}
					});
				}
			}
		}
	}
}
