/*
 * Holds one match record: a game id, player snapshots, a time and a result, where the int.MinValue
 * sentinel means the match is still live. Each player snapshot keeps either a mob guid, or a
 * portrait guid together with a name.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public abstract class BaseMatchEntry
    {
        [Serializable]
        public struct Player
        {
			public Player(MatchType matchType, DBID id, GUID mobGuid, GUID pic, string name, int rp, int level)
			{
                // Gauntlet entries store the negated level as RP, so a level 5 player gets -5.
                if (matchType == MatchType.Gauntlet)
                {
                    rp = -level;
                }
                Id = id;
                // A mob with a valid mob guid keeps that guid in Pic and drops the name.
                if (id.IsMob && mobGuid != GUID.Invalid)
                {
                    Pic = mobGuid;
                    Name = null;
                }
                else
                {
                    Pic = pic;
                    Name = name;
                }
                RP = rp;
            }

            public bool IsMob { get { return Id.IsMob; } }
            /// <summary>
            /// For mobs this returns the portrait of the mob found under Pic, and falls back to Pic
            /// itself when the lookup finds nothing.
            /// </summary>
            public GUID Portrait { get { if (IsMob)
                    { var m = WorldDatabase.Instance.TryGetMob(Pic);
                        if (m != null) return m.portrait; }
                return Pic; } }

            public DBID Id;
			public GUID Pic; // PortraitGuid or MobGuid depending on PortraitDbid or Name == null.
			public string Name; // If this is valid then Pic is the PortraitDbid.
			public int RP;
		}

        protected BaseMatchEntry()
        {
        }

        protected BaseMatchEntry(DBID gameId)
		{
            this.GameId = gameId;
            Result = int.MinValue;
        }
        public DBID GameId;
        public Player[] Players;
        public int Result; // positive worth rp, negative lost rp; (sign() * WinLoseMagic) worth no rp
        public DateTime Time;
        public bool IsLive { get { return Result == int.MinValue; } }
        public const int WinLoseMagic = 0x2710;
	}
}
