using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Each step runs only when the data is older than that step and the target reaches it;
    /// afterwards dataVersion is raised so later steps see the updated version.
    /// </summary>
    public static class ArenaStateVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for an jssonified ArenaPersistentState
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>true if the data was converted or needed no conversion, false if a conversion step failed.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                {
                    // The save version at which HW1 stages were removed from arena stages.
                    const int version = 19;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Convert version within top-level object
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "Collection", CardListVersioner.Convert)))
                        {
                            return false;
                        }

                        // Each stage contains sub-objects too
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "Deck", DeckVersioner.Convert)))
                        {
                            return false;
                        }

                        // At this step the stage list result is ignored, so a failing stage does
                        // not stop the arena conversion.
                        VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Stages", ArenaStageVersioner.Convert, false);
                        dataVersion = version;
                    }
                }

                {
                    // The save version at which HW2 stages were removed from arena stages.
                    const int version = 26;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Each stage contains sub-objects too
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "Stages", ArenaStageVersioner.Convert, true)))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// At step 19 the results of the sub-object conversions are ignored; at step 26 a failure
    /// returns false.
    /// </summary>
    public static class ArenaStageVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for an jssonified ArenaStage
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>true if the data was converted or needed no conversion, false if a conversion step failed.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                {
                    // The save version at which HW1 stages were removed from arena stages.
                    const int version = 19;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Each stage contains sub-objects too
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert);
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameHistory", GameHistoryVersioner.Convert);
                        dataVersion = version;
                    }
                }

                {
                    // The save version at which HW2 stages were removed from arena stages.
                    const int version = 26;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Each stage contains sub-objects too
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameState", SGameVersioner.Convert)))
                        {
                            return false;
                        }

                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "GameHistory", GameHistoryVersioner.Convert)))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }
            }

            return true;
        }
    }
}
