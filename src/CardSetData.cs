/*
 * Reads card set rotation windows from a game setting and uses them to decide whether a card is
 * currently legal to play. ParseGameSetting turns a multi-line string into CardSetData records of
 * a set and two UTC bounds, and IsInCurrentRotation checks a card's set against the records that
 * GameSettings exposes as CurrentCardSetData. GetSetString and GetSetStringKey build the
 * localization key for a set's display name.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;

    [Serializable]
    public class CardSetData
    {
        public CardSet CardSet;
        public DateTime NotBefore;
        public DateTime NotAfter;

        public CardSetData(CardSet cardSet, DateTime notBefore, DateTime notAfter)
        {
            CardSet = cardSet;
            NotBefore = notBefore;
            NotAfter = notAfter;
        }

        //Parse a setting passed from GameSettings in a format of multiple lines of:
        //CardSet_ID	                yyyy-mm-ddThh:mm:ss 	yyyy-mm-ddThh:mm:ss
        //where the card set id comes from cardSet DB, the dates are formatted as UTC and separated with whitespace
        public static IEnumerable<CardSetData> ParseGameSetting(string gameSettingValue)
        {
            if (gameSettingValue != null)
            {
                var lines = gameSettingValue.Split('\n');
                foreach (var line in lines)
                {
                    if (String.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    // Splitting on runs of whitespace lets tabs and spaces be mixed. Tokens after
                    // the third are ignored.
                    string[] toks = Regex.Split(line, @"\s+");
                    if (toks.Length < 3)
                    {
                        XDebug.LogWarning("Failed to parse line: " + line + ".");
                        continue;
                    }
                    string cardSetToken = toks[0].Trim();
                    CardSet cardSet;
                    if (!EnumUtil.TryParse(cardSetToken, out cardSet))
                    {
                        XDebug.LogWarning("Failed to parse CardSet: " + cardSetToken + ".");
                        continue;
                    }
                    CultureInfo cultureInfo = CultureInfo.InvariantCulture;
                    // AssumeUniversal with AdjustToUniversal reads an unzoned time as UTC and
                    // keeps it in UTC, so the bounds compare directly with DateTime.UtcNow below.
                    const DateTimeStyles dateTimeStyles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
                    const string dateFormat = "yyyy-MM-ddTHH:mm:ss";

                    string notBeforeToken = toks[1].Trim();
                    DateTime notBefore;
                    if (!DateTime.TryParseExact(notBeforeToken, dateFormat, cultureInfo, dateTimeStyles, out notBefore))
                    {
                        XDebug.LogWarning($"Failed to parse CardSet: {cardSet} notBefore: {notBeforeToken}. expected {dateFormat}");
                        continue;
                    }

                    string notAfterToken = toks[2].Trim();
                    DateTime notAfter;
                    if (!DateTime.TryParseExact(notAfterToken, dateFormat, cultureInfo, dateTimeStyles, out notAfter))
                    {
                        XDebug.LogWarning($"Failed to parse CardSet: {cardSet} notAfter: {notAfterToken}. expected {dateFormat}");
                        continue;
                    }

                    yield return new CardSetData(cardSet, notBefore, notAfter);
                }
            }
        }

        public static bool IsInCurrentRotation(GameSettings gameSettings, CardData cardData)
        {
            // Hidden cards never count as in rotation, whatever their set.
            if (cardData == null || gameSettings == null || cardData.Hide)
            {
                return false;
            }

            foreach (CardSetData cardSetData in gameSettings.CurrentCardSetData)
            {
                // Only the first record for a set decides; later records for the same set are
                // never reached.
                if (cardSetData.CardSet == cardData.set)
                {
                    var now = DateTime.UtcNow;
                    // Both bounds are exclusive: with NotBefore 2000-01-01T00:00:00, the card is
                    // out of rotation at exactly that instant and in one second later.
                    return cardSetData.NotBefore < now && now < cardSetData.NotAfter;
                }
            }

            return false;
        }

        public static string GetSetString(CardSet set)
        {
            return Localization.Get(GetSetStringKey(set));
        }

        public static string GetSetStringKey(CardSet set)
        {
            // The key is "CardSet" followed by the enum's name.
            return string.Format("CardSet{0}", set);
        }
    }

}
