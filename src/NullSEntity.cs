/*
 * Singleton ISEntity that stands for no entity, reporting an invalid id, -1 indexes, no card data
 * and the None target type.
 */
using System.Text;

namespace BrisaTec.Ccg {
  
  public class NullSEntity : ISEntity {

    /// <summary>
    /// Shared instance; the private constructor keeps other code from creating more.
    /// </summary>
    public static ISEntity Instance = new NullSEntity();

    private NullSEntity() { }

    public IID Iid => IID.Invalid;
    public string Desc => "SNullEntity";
    public int GetPlayerIdx(SGame sgame) { return -1; }
    public int GetTeamIndex(SGame sgame) { return -1; }
    public bool HasCard => false;
    public SCard SCard => null;
    public GUID CardGuid => GUID.Invalid;
    public CardData CardData => null;
    public TargetZone Zone => TargetZone.InPlay;
    public SAbilities Abilities => default;
    public int Lane => -1;
    public ActionTarget.Type ActionTargetType => ActionTarget.Type.None;
    public ActionTarget BuildActionTarget() { return ActionTarget.None; }
    public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) {  }
    public bool HasEffectFlag(CardEffectFlagSet flags) { return false; }

    /// <summary>
    /// Both return the running value unchanged, so this entity adds nothing to a checksum or
    /// printout.
    /// </summary>
    public uint Checksum(uint cur, ChecksumFlags checksumFlags) { return cur; }
    public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags) { return cur; }

    bool ISEntity.ImplementsValuesStore => false;
    SValueStore ISEntity.ValueStoreImmutable => default;
    SValueStore ISEntity.ValueStoreMutable => default;

    public override string ToString() { return "NullSEntity"; }
  }
}
