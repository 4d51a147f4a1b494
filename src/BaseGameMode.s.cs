/*
 * Builds a shared list of mob decks the first time MobSelector is used, and picks from it. Mobs
 * marked editor-only, not enabled in release or without saved decks are skipped, as are decks with
 * fewer than 20 cards. Each qualifying deck is its own entry, so a mob with three such decks is
 * three times as likely to be picked at random.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public static class MobSelector
{
    public class MobEntry
    {
        public MobData MobData;
        public int DeckIndex;
        public Deck Deck;

        // ---

        public MobEntry( MobData mobData, int deckIndex, Deck deck )
        {
            MobData = mobData;
            DeckIndex = deckIndex;
            Deck = deck;
        }
    };

    private static List<MobEntry> mobs;

    // ---

    static MobSelector()
    {
        mobs = new List<MobEntry>();
        foreach (MobData mobData in MTSingleton<WorldDatabase>.Instance.mobdb.byguid.Values)
        {
            if (mobData.editorOnly || !mobData.IsEnabledInRelease)
            {
                continue;
            }

            PlayerSaveData playerSaveData = PlayerSaveData.LoadMob( mobData );
            if (playerSaveData == null || playerSaveData.decks == null)
            {
                continue;
            }

            for (int i = 0; i < playerSaveData.decks.Count; i++)
            {
                if (playerSaveData.decks[i].Count < 20u)
                {
                    continue;
                }
            
                mobs.Add( new MobEntry( mobData, i, playerSaveData.decks[i] ) );
            }
        }
    }

    public static List<MobEntry> Entries
    {
        get
        {
            return mobs;
        }
    }

    /// <summary>
    /// Draws an index in 0 to Count-1 through rng.GenerateInt; an empty list is reported and gives
    /// null.
    /// </summary>
    public static MobEntry GetRandomMobDeck(IRng rng)
    {
        if (!XDebug.Verify(mobs != null && mobs.Count > 0))
        {
            return null;
        }

        int idx = rng.GenerateInt(mobs.Count);
        return mobs[idx];
    }

    /// <summary>
    /// GUID.Invalid asks for a random deck. Otherwise the first matching entry is returned, which
    /// is that mob's lowest qualifying deck index.
    /// </summary>
    public static MobEntry GetMobDeck(IRng rng, GUID guid)
    {
        if (guid == GUID.Invalid)
        {
            return GetRandomMobDeck( rng );
        }

        if (!XDebug.Verify(mobs != null && mobs.Count > 0))
        {
            return null;
        }

        foreach (var mob in mobs)
        {
            if (mob.MobData.guid == guid)
            {
                return mob;
            }
        }

        XDebug.Verify(false, "GetMobDeck() - mob not found");
        return null;
    }
}
}
