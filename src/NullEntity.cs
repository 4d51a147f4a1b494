using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Null object standing in for an entity that has no behaviour object.
	/// </summary>
	public class NullEntity : IEntity {
		/// <summary>
		/// The private constructor makes Instance the only way to obtain one.
		/// </summary>
		private NullEntity() { }
		public static IEntity Instance = new NullEntity();

		public IID Iid { get { return IID.Invalid; } }
		public string Desc { get { return "NullEntity"; } }
		public int PlayerIdx { get { return -1; } }
		public bool HasCard { get { return false; } }
		public BaseCard Card { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		public int Lane { get { return -1; } }
		public SAbilities Abilities { get { return default; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.None; } }
		public ActionTarget BuildActionTarget() { return ActionTarget.None; }
		public MonoBehaviour ToMonoBehaviour() { return null; }
		public Transform Transform { get { return null; } }
	}
}
