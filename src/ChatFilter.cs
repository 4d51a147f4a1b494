/*
 * Checks chat text against blocked phrases and exempted texts, both read from game settings and
 * rebuilt whenever those settings change. The constructor subscribes to the settings-changed event
 * and builds the filter once; Dispose removes that subscription. ContainsFilterable reports text
 * as filterable only when it is not an exact whitelist entry and the blacklist regex matches
 * somewhere in it.
 */
namespace BrisaTec.Ccg
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Text;

    public class ChatFilter
    {
        readonly IGameSettingsHandle GameSettingsHandle;

        Regex Blacklist;
        HashSet<string> Whitelist;
        string blacklistStr;
        string whitelistStr;

        public ChatFilter(IGameSettingsHandle gameSettingsHandle)
        {
            this.GameSettingsHandle = gameSettingsHandle;
            GameSettingsHandle.OnGameSettingsChanged += OnGameSettingsChanged;
            UpdateFilter();
        }

        public void Dispose()
        {
            GameSettingsHandle.OnGameSettingsChanged -= OnGameSettingsChanged;
        }

        void OnGameSettingsChanged(object sender, Util.SettingsChangedArgs args)
        {
            UpdateFilter();
        }

        /// <summary>
        /// Each list is rebuilt only when its setting string differs from the last one seen, so
        /// unrelated settings changes cost nothing.
        /// </summary>
        void UpdateFilter()
        {
            GameSettings settings = GameSettingsHandle.GameSettings;
            if (blacklistStr != settings.ChatFilterBlacklist)
            {
                blacklistStr = settings.ChatFilterBlacklist;
                StringBuilder blacklistBuilder = new StringBuilder();
                if (blacklistStr != null)
                {
                    string[] blacklistArr = blacklistStr.Split('\n');
                    foreach (string pattern in blacklistArr)
                    {
                        // Anything from "//" onward is a comment, and lines that are empty after
                        // trimming are skipped.
                        int iComment = pattern.IndexOf("//");
                        string rawPattern = pattern;
                        if (iComment >= 0)
                        {
                            rawPattern = pattern.Substring(0, iComment);
                        }
                        string trimmedPattern = rawPattern.Trim();
                        if (trimmedPattern.Length > 0)
                        {
                            if (blacklistBuilder.Length > 0)
                            {
                                blacklistBuilder.Append('|');
                            }
                            // Entries are escaped, so they match literally rather than as
                            // patterns: entries "foo" and "a.b" become "foo|a\.b", matched
                            // case-insensitively anywhere in the text.
                            blacklistBuilder.Append(Regex.Escape(trimmedPattern));
                        }
                    }
                }
                // With no entries the blacklist is null, and ContainsFilterable then returns false
                // for any text.
                Blacklist = blacklistBuilder.Length > 0 ? new Regex(blacklistBuilder.ToString(), RegexOptions.IgnoreCase) : null;
            }

            if (whitelistStr != settings.ChatFilterWhitelist)
            {
                whitelistStr = settings.ChatFilterWhitelist;
                var newWhiteList = new HashSet<string>();
                if (!string.IsNullOrEmpty(whitelistStr))
                {
                    string[] whitelistArr = whitelistStr.Split('\n');
                    foreach (string word in whitelistArr)
                    {
                        int iComment = word.IndexOf("//");
                        string rawWord = word;
                        if (iComment >= 0)
                        {
                            rawWord = word.Substring(0, iComment);
                        }
                        string trimmedWord = rawWord.Trim();
                        if (trimmedWord.Length > 0)
                        {
                            newWhiteList.Add(trimmedWord);
                        }
                    }
                }
                Whitelist = newWhiteList;
            }
        }

        /// <summary>
        /// Returns whether 'text' matches one of the filtered phrases.
        /// </summary>
        public bool ContainsFilterable(string text)
        {
            // The whitelist only exempts text equal to an entry as a whole, and that comparison is
            // case-sensitive, unlike the blacklist.
            if ((Whitelist == null || !Whitelist.Contains(text)) &&
                (Blacklist != null) &&
                Blacklist.IsMatch(text))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
