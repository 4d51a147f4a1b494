/*
 * Provides fixed server settings for standalone runs through a singleton handle. The handle
 * creates one StandaloneServerSettings in its constructor and exposes it through a property that
 * only the handle can set. Init does no extra work and returns the handle. In the settings,
 * table-valued entries are read from Globals on each access, while scalar entries are literal
 * constants. GameSettings is reachable only through the IServerSettings interface and is a
 * default-constructed instance.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StandaloneSettingsHandle : MTSingleton<StandaloneSettingsHandle>, ISingleton, IServerSettingsHandle
    {
        /// <summary>
        /// Each handle instance builds its own settings object, and ServerSettings has a private
        /// setter, so it stays fixed afterwards.
        /// </summary>
        public StandaloneSettingsHandle()
        {
            ServerSettings = new StandaloneServerSettings();
        }

        public IServerSettings ServerSettings { get; private set; }

        /// <summary>
        /// Nothing is set up here, because the constructor has already created the settings.
        /// </summary>
        public ISingleton Init()
        {
            return this;
        }
    }

    public class StandaloneServerSettings : IServerSettings
    {
        /// <summary>
        /// Explicit interface implementation, so GameSettings is visible only through an
        /// IServerSettings reference.
        /// </summary>
        GameSettings IServerSettings.GameSettings { get { return gameSettings; } }
        private GameSettings gameSettings = new GameSettings();

        /// <summary>
        /// Scalar settings such as this one are fixed literals here.
        /// </summary>
        public int SpecialBoosterChance => 200;

        /// <summary>
        /// Each array-valued setting below reads the Globals member of the same name every time it
        /// is accessed.
        /// </summary>
        public int[] VanityCardBoosterChance => Globals.VanityCardBoosterChance;

        public int[] WildCardBoosterChance => Globals.WildCardBoosterChance;

        public int QueueTimetoMatchDisallowPlayerSec => 3;

        public int[] QueueTimeToMatchSec => Globals.QueueTimeToMatchSec;

        public int[] QueueTimeToMatchAnyoneSec => Globals.QueueTimeToMatchAnyoneSec;

        public int[] MatchMakerWindowMidRP => Globals.MatchMakerWindowMidRP;

        public int[] MatchMakerWindowMidMMR => Globals.MatchMakerWindowMidMMR;

        public int[] MatchMakerWindowFullRP => Globals.MatchMakerWindowFullRP;

        public int[] MatchMakerWindowFullMMR => Globals.MatchMakerWindowFullMMR;

        public int RankedEven => 100;

        public int MmrEven => 300;

        public int[] RankedLimitRP => Globals.RankedLimitRP;

        public int[] RankedLimitMMR => Globals.RankedLimitMMR;

        public int[] RankedRewardWinVsAi => Globals.RankedRewardWinVsAi;

        public int[] RankedRewardLossVsAi => Globals.RankedRewardLossVsAi;

        public int[] RankedRewardWinVsEven => Globals.RankedRewardWinVsEven;

        public int[] RankedRewardLossVsEven => Globals.RankedRewardLossVsEven;

        public int[] RankedRewardWinVsLower => Globals.RankedRewardWinVsLower;

        public int[] RankedRewardLossVsLower => Globals.RankedRewardLossVsLower;

        public int[] RankedRewardWinVsHigher => Globals.RankedRewardWinVsHigher;

        public int[] RankedRewardLossVsHigher => Globals.RankedRewardLossVsHigher;

        public int NewAccountBonusPool => 10800;
    }
}
