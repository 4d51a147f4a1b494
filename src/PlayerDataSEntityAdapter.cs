/*
 * Adapts an IPlayerData to the ISEntity interface so that player data can be used where an entity
 * is expected. Every entity member returns a neutral value: no player or team index (−1), no card,
 * lane −1, zone InPlay, no effect flags. The ability and value-store properties build a new, empty
 * object on each call, so nothing written through them is kept. Checksum passes the running value
 * back unchanged, so the adapter never alters a checksum. Its only state is the wrapped PlayerData
 * reference.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Security.Cryptography;

namespace BrisaTec.Ccg
{
    #region -- SEntity Adapters --

    // an adapter used to target PlayerData
    class PlayerDataSEntityAdapter : ISEntity
    {
        public readonly IPlayerData PlayerData;

        public PlayerDataSEntityAdapter( IPlayerData playerData )
        {
            this.PlayerData = playerData;
        }

        public IID Iid                          { get { return IID.Invalid; } }
        public string Desc                      { get { return "PlayerDataSEntityAdapter"; } }

        public int GetPlayerIdx( SGame sgame )  { return -1; }

        public int GetTeamIndex( SGame sgame )  { return -1; }

        public bool HasCard                     { get { return false; } }
        public SCard SCard                      { get { return null; } }
        public GUID CardGuid                    { get { return GUID.Invalid; } }
        public CardData CardData                { get { return null; } }
        public TargetZone Zone                  { get { return TargetZone.InPlay; } }
        public SAbilities Abilities             { get { return new SAbilities(); } }
        public int Lane                         { get { return -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.None; } }
        public ActionTarget BuildActionTarget() { return ActionTarget.None; }
        public void OnAddOrRemoveAbilities( ref AddOrRemoveAbilityContext context ) { }

        bool ISEntity.ImplementsValuesStore     { get { return false; } }
        SValueStore ISEntity.ValueStoreImmutable{ get { return new SValueStore(); } }
        SValueStore ISEntity.ValueStoreMutable  { get { return new SValueStore(); } }

        public bool HasEffectFlag( CardEffectFlagSet flag ) { return false; }
        public uint Checksum( uint cur, ChecksumFlags checksumFlags ) { return cur; }
        public override string ToString() { return "PlayerDataSEntityAdapter"; }
    }

    #endregion
}
