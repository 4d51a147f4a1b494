/*
 * Upgrades a game record, held as a string-keyed dictionary, through a fixed chain of version
 * steps (16, 19, 26, 29) in ascending order. Each step hands the "GameState" entry, and from 19 on
 * also the "History" entry, to VersionerUtil.ConvertSubobject with the matching subobject
 * converter. It then records the new version so the next step starts from it. The order matters
 * because each step expects its input at the previous step's level.
 */
using System.Collections.Generic;

using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    public static class GameRecordVersioner
    {
        /// <summary>
        /// Returns false as soon as XDebug.Verify rejects a subobject conversion, and true for a
        /// null dictionary. For example, data at 17 with target 26 skips step 16, converts 17 to
        /// 19, then 19 to 26, and skips 29 because the target is below it.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int vers = 16;
                if (dataVersion < vers && targetVersion >= vers)
                {
                    VersionerUtil.ConvertSubobject(dataVersion, vers, data, "GameState", SGameVersioner.Convert);
                    dataVersion = vers;
                }

                vers = 19;
                if (dataVersion < vers && targetVersion >= vers)
                {
                    // The starting version is captured once so that GameState and History are
                    // converted over the same range.
                    int oldVersion = dataVersion;
                    bool convGstate = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "GameState", SGameVersioner.Convert);
                    if (!XDebug.Verify(convGstate))
                    {
                        return false;
                    }
                    bool convHist = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "History", GameHistoryVersioner.Convert);
                    if (!XDebug.Verify(convHist))
                    {
                        return false;
                    }
                    dataVersion = vers;
                }

                vers = 26;
                if (dataVersion < vers && targetVersion >= vers)
                {
                    int oldVersion = dataVersion;
                    bool convGstate = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "GameState", SGameVersioner.Convert);
                    if (XDebug.Verify(convGstate))
                    {
                        bool convHist = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "History", GameHistoryVersioner.Convert);
                        if (XDebug.Verify(convHist))
                        {
                            dataVersion = vers;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                vers = 29;
                if (dataVersion < vers && targetVersion >= vers)
                {
                    int oldVersion = dataVersion;
                    bool convGstate = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "GameState", SGameVersioner.Convert);
                    if (XDebug.Verify(convGstate))
                    {
                        bool convHist = VersionerUtil.ConvertSubobject(oldVersion, vers, data, "History", GameHistoryVersioner.Convert);
                        if (XDebug.Verify(convHist))
                        {
                            dataVersion = vers;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            // Reached when every applicable step succeeded, or when no step applied because
            // dataVersion already met the target or the target was below a step.
            return true;
        }
    }
}
