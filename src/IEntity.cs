using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface IEntity
  {
    IID Iid { get; }
    string Desc { get; }
    /// <summary>
    /// PlayerIdx is only 0 or 1.
    /// </summary>
    int PlayerIdx { get; } // 0 or 1
    bool HasCard { get; }
    BaseCard Card { get; }
    GUID CardGuid { get; }
    CardData CardData { get; }
    /// <summary>
    /// The lane is 0, 1 or 2.
    /// </summary>
    int Lane { get; } // protected or lane 0, 1 or 2
    ActionTarget.Type ActionTargetType { get; }
    ActionTarget BuildActionTarget();
    /// <summary>
    /// The abilities of this entity.
    /// </summary>
    SAbilities Abilities { get; }

    /// <summary>
    /// Returns the entity as a MonoBehaviour.
    /// </summary>
    MonoBehaviour ToMonoBehaviour(); // makes this not awful to call
    Transform Transform { get; } // most implementing types are MonoBehaviours
  }
}
