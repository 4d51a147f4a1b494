/*
 * Holds the profile fields shown for a player and works out how much of a card set's collection
 * that player has completed, per rarity. compileAllCards builds a static table once per process,
 * giving the copies of each rarity a full set needs. GetCollectionCompletionPercent builds that
 * table for the Core set and divides the owned counts by it. The owned counts come from
 * GetCollectionCompletionCount, which reads them from a CardCollection.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System.Linq;

namespace BrisaTec.Ccg {
public class PlayerProfileData {
    public DBID Id;
    public bool Online;
    public string Name;
    public GUID Pic;
    public GUID MobGuid;
    public int Level;
    public int XP;

    [OmitIfDefault]
    public int Maat;
    public int Wins;
    public Ranking Ranking;

    public long Creation;
    public long TotalTimePlayed;

    /// <summary>
    /// Stamped with XTime.Milliseconds when the object is built, and only this class can change it.
    /// </summary>
    public long Time { get; private set; }

    [OmitIfDefault]
    public GUID FavoriteCard;

    public Dictionary<CardSet, uint[]> Cards;

    public MatchHistory MatchHistory;

    [OmitIfDefault]
    public int PrivacySetting;

    public PlayerProfileData() {
        this.MobGuid = GUID.Invalid;
        this.Time = XTime.Milliseconds;
    }

    /// <summary>
    /// Cache keyed by set, with one count per rarity; a non-null cache makes compileAllCards return
    /// at once, so the set filter of the first call decides its contents for good.
    /// </summary>
    static Dictionary<CardSet, uint[]> allCards;
    static void compileAllCards(HashSet<CardSet> sets) {
        if (allCards != null) { return; }
        allCards = new Dictionary<CardSet, uint[]>();
        foreach (var cd in MTSingleton<CardDatabase>.Instance.byguid.Values) {
            // Skips hidden cards, card types at or above Player in enum order, sets that were not
            // asked for, and vanity cards.
            if (cd.Hide || cd.type >= CardType.Player) { continue; }
            if (!sets.Contains(cd.set)) { continue; }
            if (cd.IsVanity) { continue; }
            uint[] counts;
            if (!allCards.TryGetValue(cd.set, out counts)) {
                allCards[cd.set] = counts = new uint[(int)CardRarity.Count];
            }
            if (XDebug.Verify(cd.rarity < CardRarity.Count && (int)cd.rarity < counts.Length)) {
                // Each card adds the most copies a deck may hold for its rarity, so each entry is
                // the total number of copies a complete set needs of that rarity.
                counts[(int)cd.rarity] += GameDatabase.GetMaxCountInDeckByRarity(cd.rarity);
            }
        }
    }

    public static Dictionary<CardSet, uint[]> GetCollectionCompletionCount(CardCollection collection) {
        return collection.GetCompletionCount();
    }

    public static float[] GetCollectionCompletionPercent(CardSet set, Dictionary<CardSet, uint[]> cardCounts) {
        // Only Core is ever compiled, so any other set has no table entry and returns all zeros at
        // the check below.
        compileAllCards(new HashSet<CardSet> { CardSet.Core });
        // Starts as all zeros and is returned as is when cardCounts is null or either side lacks a
        // full-length array for the set.
        var res = new float[(int)CardRarity.Count];
        if (cardCounts != null && XDebug.Verify(allCards != null)) {
            uint[] setCounts;
            if (!XDebug.Verify(allCards.TryGetValue(set, out setCounts) && setCounts.Length >= (int)CardRarity.Count)) {
                return res;
            }

            uint[] counts;
            if (!(cardCounts.TryGetValue(set, out counts) && counts.Length >= (int)CardRarity.Count)) {
                return res;
            }

            for (int i = 0; i < (int)CardRarity.Count; ++i) {
                // Owned over maximum, clamped to 0..1; owning 4 of a max of 6 gives about 0.67. A
                // zero maximum leaves that rarity at 0.
                if (setCounts[i] == 0) { continue; }
                res[i] = XMath.Clamp((float)counts[i] / (float)setCounts[i], 0.0f, 1.0f);
            }
        }
        return res;
    }

    /// <summary>
    /// Follows the Id value, not the MobGuid field.
    /// </summary>
    public bool IsMob { get { return Id.IsMob; } }
}
}
