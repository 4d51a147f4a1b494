/*
 * Bundles the ranked panel's selection and scroll settings, plus nested player-profile parameters,
 * into one object whose constructor copies each argument unchanged into the matching field.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class RankedPanelParams
    {
        public int Tab;
        public int SelectedSeasonIndex;
        public RankTier Tier;
        public DBID League;
        public float ScrollPos;
        public ShowPlayerProfileParams PlayerProfilePanelParams;

        public RankedPanelParams(int tab, int selectedSeasonIndex, RankTier tier, DBID league, float scrollPos, ShowPlayerProfileParams playerProfilePanelParams)
        {
            Tab = tab;
            SelectedSeasonIndex = selectedSeasonIndex;
            Tier = tier;
            League = league;
            ScrollPos = scrollPos;
            PlayerProfilePanelParams = playerProfilePanelParams;
        }
    }
}
