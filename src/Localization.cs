/*
 * Holds one string table per language and answers text lookups, weighted random variants, count,
 * number and countdown formatting, and display markup conversion. Init builds an instance through
 * loadLanguage, whose LoadStringTables fills stringTables from cached downloads or from three
 * bundled resource files (base, world, server) merged into one table. LoadFromHttp later fetches
 * the same three files by hash, using the ETag and max-age kept in .meta files. It swaps a
 * language's table only after all three parse and a remote last-modified is newer than
 * LocalStringTableTimestamp. The static lookup methods read Instance.stringTables, so that
 * instance's tables must be loaded first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Init does not fill this instance: it returns a separate instance built by loadLanguage for
    /// the first entry of languages, or null if that language is rejected.
    /// </summary>
    public class Localization : MTSingleton<Localization>, ISingleton
    {
        /// <summary>
        /// Each suffix is appended to a language name to form the name of one of the three files
        /// that make up a table, e.g. English_US + _StringTable. The same names are used for
        /// resources and for the cached .json/.meta files in persistent data.
        /// </summary>
        public const string BaseStringsSuffix = "_StringTable";
        public const string WorldStringsSuffix = "_WorldStrings";
        public const string ServerStringsSuffix = "_ServerStrings";
        /// <summary>
        /// Only languages listed here can be loaded; loadLanguage rejects any other name, and
        /// LoadStringTables loads every entry here when language is null.
        /// </summary>
        public static string[] languages = new string[] { English };
        public const string English = "English_US";        

        /// <summary>
        /// One language's strings as read from JSON: plain entries in items and variant sets in
        /// weightedItems. Lookups check items first, so a key present in both maps gives the plain
        /// string.
        /// </summary>
        [Serializable]
        class StringTable : IJsonSerializeReceiver
        {
            /// <summary>
            /// A set of alternative texts for one key; TotalWeight is the range of the random roll
            /// handed to Algorithm.Pick, so the set is only drawn from while it is above zero.
            /// </summary>
            public class WeightedString
            {
                public int                  TotalWeight;
                public List<Entry>          Entries = new List<Entry>();

                public struct Entry
                {
                    public int      Weight;
                    public string   String;
                }
            }
            public string                               language;
            public Dictionary<string, string>           items    = new Dictionary<string, string>();
            public Dictionary<string, WeightedString>   weightedItems  = new Dictionary<string, WeightedString>();            // [key]=[weighted entry]
            /// <summary>
            /// Excluded from serialization and seeded from the clock rather than from stored data.
            /// </summary>
            [NonSerialized] private MTRng               rng = new MTRng(Util.Rng.GetClockSeed());

            private StringTable() { }
            public StringTable(string lang) { language = lang; }

            /// <summary>
            /// Returns the plain string if present; otherwise it rolls a weighted variant, so
            /// repeated calls for the same key can return different strings. Null when neither map
            /// has a usable entry or the pick falls outside the list.
            /// </summary>
            public string TryGetValue(string key)
            {
                string  retval = null;
                if (items.TryGetValue(key, out retval))
                {
                    return retval;
                }
                if (weightedItems.TryGetValue(key, out var weighted))       // some language strings are duplicated, weighted by their probability
                {
                    // An empty list or a zero total leaves nothing to roll into, so the key is
                    // treated as missing.
                    if ((weighted.Entries != null) && (weighted.Entries.Count > 0) && (weighted.TotalWeight > 0))
                    {
                        var idx = Algorithm.Pick(weighted.Entries, rng.GenerateInt(weighted.TotalWeight), (a, b) => a - b.Weight);
                        // The picked index is checked before use because an out-of-range value
                        // would throw on Entries[idx].
                        if (XDebug.Verify(0 <= idx && idx < weighted.Entries.Count))
                        {
                            retval = weighted.Entries[idx].String;
                        }
                    }
                }
                return retval;
            }

            /// <summary>
            /// Draws an index instead of a string so a caller can fetch the same variant again
            /// through GetWeighted. Returns 0 for a missing key or an unusable set, which a caller
            /// cannot tell apart from a real pick of the first entry.
            /// </summary>
            public int GetWeightedIndex(string key)
            {
                if (!weightedItems.TryGetValue(key, out var weighted))      // some language strings are duplicated, weighted by their probability
                {
                    return 0;
                }

                if ((weighted.Entries == null) || (weighted.Entries.Count < 0) || (weighted.TotalWeight <= 0))
                {
                    return 0;
                }

                var idx = Algorithm.Pick(weighted.Entries, rng.GenerateInt(weighted.TotalWeight), (a, b) => a - b.Weight);
                return XDebug.Verify(0 <= idx && idx < weighted.Entries.Count) ? idx : 0;
            }

            /// <summary>
            /// Draws only among entries whose index is not in toExclude, e.g. with three entries
            /// and toExclude {0}, only 1 or 2 can come back. When every index is excluded, or the
            /// key has no weighted set, the result is 0, even if 0 was excluded.
            /// </summary>
            public int GetWeightedIndexExcludingIndexes(string key, IEnumerable<int> toExclude)
            {
                if (!weightedItems.TryGetValue(key, out var weighted))      // some language strings are duplicated, weighted by their probability
                {
                    return 0;
                }

                var picker = new Picker<int>(i => weighted.Entries[i].Weight);
                // Copied into a set so each index test is a hash lookup; duplicates in toExclude
                // make no difference.
                var indexesToExclude = new HashSet<int>(toExclude);
                for (var i = 0; i < weighted.Entries.Count; i++)
                {
                    if (!indexesToExclude.Contains(i))
                    {
                        picker.Add(i);
                    }
                }

                return picker.Count > 0 ? picker.Pick(rng) : 0;
            }

            /// <summary>
            /// Returns the variant at index for a weighted key, and falls back to the plain items
            /// map when the key has no weighted set or an empty one. An index outside the list is
            /// replaced by a fresh random pick, so passing -1 acts like TryGetValue for weighted
            /// keys.
            /// </summary>
            public string GetWeighted(string key, int index)
            {
                string  retval  = null;
                if (!weightedItems.TryGetValue(key, out var weighted))      // some language strings are duplicated, weighted by their probability
                {
                    items.TryGetValue(key, out retval);
                    return retval;
                }
                if ((weighted.Entries == null) || (weighted.Entries.Count <= 0))
                {
                    items.TryGetValue(key, out retval);
                    return retval;
                }
                if ((index < 0) || (index >= weighted.Entries.Count))
                {
                    index = Algorithm.Pick(weighted.Entries, rng.GenerateInt(weighted.TotalWeight), (a, b) => a - b.Weight);
                }
                if (XDebug.Verify(0 <= index && index < weighted.Entries.Count))
                {
                    retval = weighted.Entries[index].String;
                }
                return retval;
            }

            /// <summary>
            /// True if either map has the key, even when its weighted set is empty and TryGetValue
            /// would return null.
            /// </summary>
            public bool ContainsKey(string key)
            {
                if (items.ContainsKey(key))
                {
                    return true;
                }
                return weightedItems.ContainsKey(key);
            }

            public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }
            /// <summary>
            /// A JSON file that omits or nulls either map would leave it null; empty dictionaries
            /// are put back so that lookups and Append do not meet a null map.
            /// </summary>
            public void OnAfterJsonDeserialize(Json.OptionFlags flags)
            {
                if (items == null)
                {
                    items = new Dictionary<string, string>();
                }
                if (weightedItems == null)
                {
                    weightedItems = new Dictionary<string, WeightedString>();
                }
            }
        }
        /// <summary>
        /// Selected language name. Null makes LoadStringTables load every listed language and makes
        /// the string-returning Get and TryGet(key) read the English table.
        /// </summary>
        public string language;

        /// <summary>
        /// Loaded tables keyed by language name; LoadStringTables replaces the whole dictionary,
        /// while LoadFromHttp replaces one language's entry.
        /// </summary>
        private Dictionary<string, StringTable> stringTables;

        /// <summary>
        /// Remote last-modified values are compared against this. It is set to the current time on
        /// the first launch after the stored version string changes, and otherwise read back from
        /// the seconds stored on that launch; remote tables not newer than it are ignored.
        /// </summary>
        private DateTime LocalStringTableTimestamp = DateTime.MinValue;

        public Localization()
        {
        }

        public ISingleton Init()
        {
            return loadLanguage(languages[0]);
        }

        /// <summary>
        /// Reads the thread's current culture on each access; nothing in this class sets it per
        /// language.
        /// </summary>
        public static CultureInfo CultureInfo { get => CultureInfo.CurrentCulture; }

        /// <summary>
        /// Merges src into dest for the same language. A plain key already in dest keeps dest's
        /// value and logs a warning, so the earlier file wins. Weighted entries are appended with
        /// their Weight offset by dest's TotalWeight before the merge: with a dest total of 10, a
        /// src entry of weight 3 is stored as 13, and the total then grows by src's TotalWeight.
        /// </summary>
        private static void Append(StringTable dest, StringTable src)
        {
            // A null src or a language mismatch fails Verify and leaves dest unchanged.
            if (XDebug.Verify(dest != null && src != null && src.language == dest.language)) {
                // append src dictionaries
                foreach (var pair in src.items)
                {
                    if (dest.items.ContainsKey(pair.Key))
                    {
                        XDebug.LogWarning("Key [{0}] already exists in the string table.", pair.Key);
                    }
                    else
                    {
                        dest.items.Add(pair.Key, pair.Value);
                    }
                }
                foreach (var pair in src.weightedItems)
                {
                    if (!dest.weightedItems.ContainsKey(pair.Key))
                    {
                        dest.weightedItems.Add(pair.Key, new StringTable.WeightedString());
                    }
                    var weighted = dest.weightedItems[pair.Key];
                    foreach (var w in pair.Value.Entries)
                    {
                        StringTable.WeightedString.Entry entry;
                        entry.Weight = w.Weight + weighted.TotalWeight;
                        entry.String = w.String;
                        weighted.Entries.Add(entry);
                    }
                    weighted.TotalWeight += pair.Value.TotalWeight;
                }
            }
        }
        /// <summary>
        /// Builds a fresh instance for lang and loads its tables with remote checks off. A lang
        /// outside languages returns null, and a null lang loads all languages.
        /// </summary>
        private static Localization loadLanguage(string lang = null)
        {
            if (lang != null)
            {
                if (!XDebug.Verify(languages.Contains(lang)))
                {
                    return null;
                }
            }

            var retval = new Localization() { language = lang };
            retval.LoadStringTables(false);
            return retval;
        }

        public void LoadStringTables(bool enableRemote)
        {
            stringTables = new Dictionary<string, StringTable>();
            // A null language loads every entry of languages; otherwise only the selected one is
            // loaded.
            foreach (var lang in language == null ? languages : new[] { language })
            {
                var stringTable = (StringTable)null;

                // check for version change
                var vers = PlayerPrefs.GetString("LastLaunchedVersion");
                // The launch version is kept in PlayerPrefs. On the first launch with a different
                // version, the local timestamp becomes now, so only remote files modified after
                // that launch replace the bundled ones. On later launches the stored seconds are
                // read back.
                if (vers != "0.16.1.18")
                {
                    PlayerPrefs.SetString("LastLaunchedVersion", "0.16.1.18");
                    PlayerPrefs.SetInt("LastVersionChangeTimestamp", (int)XTime.Seconds);
                    LocalStringTableTimestamp = DateTime.UtcNow;
                }
                else
                {
                    LocalStringTableTimestamp = XTime.TimestampSecondsToDateTime(PlayerPrefs.GetInt("LastVersionChangeTimestamp"));
                }

                // Cached downloads are considered only when the newest LastModified among the
                // three .meta files is later than the local timestamp. A missing meta file
                // contributes nothing, so with none present lastModified stays at MinValue and the
                // bundled tables are used.
                if (enableRemote)
                {
                    var lastModified = DateTime.MinValue;

                    var baseStringsMeta = tryLoadLanguageMeta(lang, BaseStringsSuffix);
                    if (baseStringsMeta != null)
                    {
                        lastModified = XTime.Max(lastModified, baseStringsMeta.LastModified);
                    }
                    var worldStringsMeta = tryLoadLanguageMeta(lang, WorldStringsSuffix);
                    if (worldStringsMeta != null)
                    {
                        lastModified = XTime.Max(lastModified, worldStringsMeta.LastModified);
                    }
                    var serverStringsMeta = tryLoadLanguageMeta(lang, ServerStringsSuffix);
                    if (serverStringsMeta != null)
                    {
                        lastModified = XTime.Max(lastModified, serverStringsMeta.LastModified);
                    }

                    if (lastModified > LocalStringTableTimestamp)
                    {
                        var downloadedStringsTable = (StringTable)null;
                        // All three cached files must parse. The && chain stops at the first
                        // failure, and the partly merged table is then dropped in favor of the
                        // bundled resources.
                        if (tryLoadCachedStringTable(lang, BaseStringsSuffix, ref downloadedStringsTable)
                            && tryLoadCachedStringTable(lang, WorldStringsSuffix, ref downloadedStringsTable)
                            && tryLoadCachedStringTable(lang, ServerStringsSuffix, ref downloadedStringsTable))
                        {
                            stringTable = downloadedStringsTable;
                        }
                    }
                }

                // Bundled tables are merged with base first, then world and server appended, so a
                // plain key that repeats in a later file keeps the base text.
                if (stringTable == null)
                {
                    stringTable = Json.FromJsonResouceFile<StringTable>(lang + BaseStringsSuffix, true, Json.OptionFlags.PerformVersioning);
                    Append(stringTable, Json.FromJsonResouceFile<StringTable>(lang + WorldStringsSuffix, true, Json.OptionFlags.PerformVersioning));
                    Append(stringTable, Json.FromJsonResouceFile<StringTable>(lang + ServerStringsSuffix, true, Json.OptionFlags.PerformVersioning));
                }

                // A table that failed to load is not added, which leaves that language out of
                // stringTables and makes its lookups fail Verify.
                if (XDebug.Verify(stringTable != null))
                {
                    stringTables.Add(lang, stringTable);
                }
            }
        }

        /// <summary>
        /// Downloads the three files for an already loaded language from urlBase, each named
        /// &lt;filename&gt;.&lt;hash&gt;.json, and replaces that language's table once all three
        /// parse. The work finishes in httpAccess callbacks, so this method returns before the
        /// swap. A failed request or a failed network parse never counts toward three, which leaves
        /// the old table in place.
        /// </summary>
        public void LoadFromHttp(IHttpAccess httpAccess, string urlBase, string language, string baseHash, string worldHash, string serverHash, bool cache)
        {
            if (!XDebug.Verify(httpAccess != null)) { return; }
            if (!XDebug.Verify(stringTables != null)) { return; }
            if (!XDebug.Verify(language != null)) { return; }
            if (!XDebug.Verify(stringTables.ContainsKey(language))) { return; }
            // Nothing is requested without a URL base and all three hashes.
            if ((urlBase == null) || (baseHash == null) || (worldHash == null) || (serverHash == null)) { return; }

            // A fresh table that each response is appended to in arrival order; a plain key from
            // the first response to arrive wins over duplicates in later ones.
            var stringTable     = new StringTable(language);
            var responseCount   = 0;
            var lastModifiedLast = DateTime.MinValue;
            // Ask server for file metadata (may use cached metadata instead), and unmarshal strings if its any different than the current one.
            // When all 3 complete, update the stringTables object with the new language.
            var request = (Action<string, string, bool>)null;
            // Handles one file's result (filename, hash, resultFromCache, cachedETag, xresult),
            // whether it came from the network or from the local-cache path in request.
            var onResponse = new Action<string, string, bool, string, XResult<IHttpResponse>>((filename, hash, resultFromCache, cachedETag, xresult) => {
                var url = HttpUtil.JoinPath(urlBase, filename + "." + hash + ".json");
                if (xresult.Success)
                {
                    var responseString  = (string)null;
                    try
                    {
                        // A decoding failure is only logged; responseString stays null, and unless
                        // the 304 path below fills it, the response is dropped without counting.
                        responseString = Encoding.UTF8.GetString(xresult.Result.Content);
                    }
                    catch(ArgumentException e)
                    {
                        XDebug.LogWarning($"Failed to parse response from {url} as utf8: {e}");
                    }

                    // Headers and body are gathered here only for the log line below.
                    var responseHeaders = (StringBuilder)null;
                    if (xresult.Result.Headers != null)
                    {
                        responseHeaders = new StringBuilder();
                        foreach (var pair in xresult.Result.Headers)
                        {
                            responseHeaders.Append(pair.Key + ": " + String.Join(";", pair.Value) + "\n");
                        }
                    }
                    var responseContent = (string)null;
                    if (xresult.Result.Content != null)
                    {
                        if (responseString != null)
                        {
                            responseContent = responseString;
                        }
                    }
                    XDebug.Log($"Received response from {url} cached: {resultFromCache} code: {xresult.Result.StatusCode} cachedETag: {cachedETag} responseHeader: {responseHeaders} body: {responseContent}");

                    var overrideStatusCode = false;
                    // A 304 to a conditional request means the cached file is current, so its text
                    // is read from persistent data and parsed in place of the empty body.
                    if ((cachedETag != null) && (xresult.Result.StatusCode == System.Net.HttpStatusCode.NotModified))
                    {
                        responseString = FileSystem.ReadAllText(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"));
                        overrideStatusCode = true;
                    }

                    if (responseString != null)
                    {
                        // The parsed file is merged into the shared table; the block that follows
                        // records last-modified and, for network results, rewrites the cache
                        // files.
                        if (Json.Parse<StringTable>(responseString, out var json, out var error))
                        {
                            // append json to stringTable
                            Append(stringTable, json);

                            {
                                var lastModified = default(DateTime);
                                // The first header value that parses sets lastModified. Results
                                // served from the local cache have an empty header map and leave
                                // lastModifiedLast unchanged.
                                if (xresult.Result.Headers.TryGetValue("last-modified", out var headerValues))
                                {
                                    foreach (var value in headerValues)
                                    {
                                        if (HttpUtil.TryParseLastModified(value, out lastModified))
                                        {
                                            lastModifiedLast = XTime.Max(lastModifiedLast, lastModified);
                                            break;
                                        }
                                    }
                                }

                                // Only network results are written, and only when cache is set.
                                // The .json holds the body, and the .meta holds the hash, ETag,
                                // max-age, last-modified and write time that request reads back
                                // later.
                                if (!resultFromCache && cache)
                                {
                                    FileSystem.VerifyDirectoryExists(FileSystem.PersistentDataPath);
                                    using (var writer = new FileStream(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"), FileMode.Create, FileAccess.Write))
                                    {
                                        // On a 304 the text that was parsed from the cached file
                                        // is written back, not the empty network body.
                                        var body = overrideStatusCode ? Encoding.UTF8.GetBytes(responseString) : xresult.Result.Content;
                                        writer.Write(body, 0, body.Length);
                                    }
                                    using (var writer = new FileStream(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".meta"), FileMode.Create, FileAccess.Write))
                                    using (var text = new StreamWriter(writer))
                                    {
                                        var etag = (string)null;

                                        var cacheMaxAge = 0;
                                        // Each header value is trimmed and lowercased, and is read
                                        // only if it begins with max-age=, e.g. "max-age=300"
                                        // gives 300. No match or a bad number leaves 0, which
                                        // request treats as no fresh-cache window.
                                        if (xresult.Result.Headers.TryGetValue("cache-control", out headerValues))
                                        {
                                            foreach (var value in headerValues)
                                            {
                                                var prefix = "max-age=";
                                                var trimmed = value.Trim().ToLower();
                                                if (trimmed.StartsWith(prefix))
                                                {
                                                    int.TryParse(trimmed.Substring(prefix.Length).Trim(), out cacheMaxAge);
                                                }
                                            }
                                        }
                                        // On a 304, the ETag that was sent in If-None-Match is
                                        // stored again; otherwise the first etag header is stored,
                                        // or null if there is none.
                                        if (overrideStatusCode)
                                        {
                                            etag = cachedETag;
                                        }
                                        else if (xresult.Result.Headers.TryGetValue("etag", out headerValues))
                                        {
                                            etag = headerValues.FirstOrDefault();
                                        }

                                        var cachedLanguageMeta      = new CachedLanguageMeta(hash, etag, cacheMaxAge, lastModified, DateTime.UtcNow);
                                        var cachedLanguageMetaText  = Json.Write(cachedLanguageMeta, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence);
                                        text.Write(cachedLanguageMetaText);
                                    }
                                }
                            }

                            // wait for 3 params to come in (strings, localized, server_strings)
                            if (Interlocked.Increment(ref responseCount) == 3)
                            {
                                // Interlocked lets exactly one callback see the count reach three,
                                // even when callbacks run on different threads. The table is
                                // swapped only if some response's last-modified is newer than the
                                // local timestamp, so three cache hits, which carry no headers,
                                // keep the current table.
                                if (lastModifiedLast > LocalStringTableTimestamp)
                                {
                                    stringTables[language] = stringTable;
                                    XDebug.Log($"Loaded {language} from {urlBase} BaseHash: {baseHash} WorldHash: {worldHash} ServerHash: {serverHash}");
                                }
                                else
                                {
                                    XDebug.Log($"Skipped loading {language} from {urlBase} BaseHash: {baseHash} WorldHash: {worldHash} ServerHash: {serverHash} because remote last modified {lastModifiedLast} is older than local {LocalStringTableTimestamp}");
                                }
                            }
                        }
                        else
                        {
                            // A cached file that fails to parse is requested again with
                            // requestCache false, so the retry goes to the network instead of back
                            // to the same file.
                            if (resultFromCache)
                            {
                                request(filename, hash, false);        // redownload the string since the it failed to parse the cached version
                            }
                            else
                            {
                                XDebug.Log($"Requesting " + url + $" error: {error}" + ". response:\n" + responseString);
                            }
                        }
                    }
                }
                else
                {
                    XDebug.Log($"Requesting {url} error: {xresult.Error}");
                }
            });
            // Takes (filename, hash, requestCache). With requestCache set and a .meta whose Hash
            // matches, it serves the cached .json directly while the max-age window is open, and
            // adds If-None-Match with the stored ETag once the window has closed; otherwise it
            // sends a plain GET. Example: a file cached at T with max-age 300 is served locally
            // until T+300s and then revalidated. It is assigned after onResponse, which calls it
            // for retries through the captured variable.
            request = (filename, hash, requestCache) => {
                var customRequestHeaders    = (Dictionary<string, IEnumerable<string>>)null;
                var resultFromCache         = false;
                var etag                    = (string)null;

                if (requestCache)
                {
                    var cachedLanguageMeta = tryLoadLanguageMeta(filename);
                    if ((cachedLanguageMeta != null) && (cachedLanguageMeta.Hash == hash))
                    {
                        if ((cachedLanguageMeta.CacheControlMaxAge > 0) && (DateTime.UtcNow < cachedLanguageMeta.CachedAt + TimeSpan.FromSeconds(cachedLanguageMeta.CacheControlMaxAge)))
                        {
                            var cachedFileContent = FileSystem.ReadAllBytes(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"));
                            // An empty or unread cached file falls through to a network GET
                            // without If-None-Match.
                            if ((cachedFileContent != null) && (cachedFileContent.Length > 0))
                            {
                                resultFromCache = true;
                                // The cached bytes are wrapped as a 200 response with no headers
                                // and handed to onResponse synchronously, with the stored ETag as
                                // cachedETag.
                                var cachedResponseMessage = new HttpResponseMessageBasic(System.Net.HttpStatusCode.OK, new Dictionary<string, System.Collections.Generic.IEnumerable<string>>(), cachedFileContent);
                                onResponse(filename, hash, resultFromCache, cachedLanguageMeta.ETag, XResult.FromResult<IHttpResponse>(cachedResponseMessage));
                            }
                        }
                        else if (!string.IsNullOrEmpty(cachedLanguageMeta.ETag))
                        {
                            DictionaryExtensions.GetOrCreate(ref customRequestHeaders).Add("If-None-Match", new string[] { cachedLanguageMeta.ETag });
                            etag = cachedLanguageMeta.ETag;
                        }
                    }
                }

                if (!resultFromCache)
                {
                    var operation   = "GET";
                    var url         = HttpUtil.JoinPath(urlBase, filename + "." + hash + ".json");
                    XDebug.Log($"Requesting " + operation + $" " + url);
                    // The etag passed along lets onResponse recognize a 304 and reuse the cached
                    // file.
                    httpAccess.Request(operation, url, customRequestHeaders, null, xresult => {
                        onResponse(filename, hash, resultFromCache, etag, xresult);
                    });
                }
            };

            // The three requests run independently, and the order in which they complete decides
            // the append order within stringTable.
            request(language + BaseStringsSuffix, baseHash, cache);
            request(language + WorldStringsSuffix, worldHash, cache);
            request(language + ServerStringsSuffix, serverHash, cache);
        }

        /// <summary>
        /// Contents of a .meta file written by LoadFromHttp: the hash the cached .json belongs to,
        /// its ETag, the max-age in seconds, the server's last-modified and the UTC time it was
        /// cached.
        /// </summary>
        public class CachedLanguageMeta
        {
            public string   Hash;
            public string   ETag;
            public int      CacheControlMaxAge;
            public DateTime LastModified;
            public DateTime CachedAt;

            private CachedLanguageMeta() { }
            public CachedLanguageMeta(string hash, string etag, int cacheControlMaxAge, DateTime lastModified, DateTime cachedAt)
            {
                this.Hash               = hash;
                this.ETag               = etag;
                this.CacheControlMaxAge = cacheControlMaxAge;
                this.LastModified       = lastModified;
                this.CachedAt           = cachedAt;
            }
        }

        private CachedLanguageMeta tryLoadLanguageMeta(string language, string suffix)
        {
            return tryLoadLanguageMeta(language + suffix);
        }
        /// <summary>
        /// Reads &lt;filename&gt;.meta from persistent data. Returns null when the read yields null
        /// or the text does not parse, and logs a warning only for the parse failure.
        /// </summary>
        private CachedLanguageMeta tryLoadLanguageMeta(string filename)
        {
            var loadedFilePath          = FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".meta");
            var loadedFileContent       = FileSystem.ReadAllText(loadedFilePath);
            if (loadedFileContent != null)
            {
                if (BrisaTec.Util.Json.Parse<CachedLanguageMeta>(loadedFileContent, out var cachedLanguageMeta, out var error))
                {
                    return cachedLanguageMeta;
                }
                XDebug.LogWarning($"Failed to parse {loadedFilePath}: {error}");
            }
            return null;
        }

        /// <summary>
        /// Parses &lt;lang&gt;&lt;suffix&gt;.json from persistent data. The first success becomes
        /// stringTable through the ref, and later successes are appended to it. On a parse failure
        /// it returns false and leaves stringTable as it was.
        /// </summary>
        private bool tryLoadCachedStringTable(string lang, string suffix, ref StringTable stringTable)
        {
            var path = FileSystem.PathCombine(FileSystem.PersistentDataPath, lang + suffix + ".json");
            if (Json.Parse<StringTable>(FileSystem.ReadAllText(path), out var json, out var error))
            {
                if (stringTable == null)
                {
                    stringTable = json;
                }
                else
                {
                    // append json to stringTable
                    Append(stringTable, json);
                }
                return true;
            }
            XDebug.LogWarning("Failed to parse cached table: " + path + " error: " + error);
            return false;
        }

        /// <summary>
        /// Uses Instance.language directly, with no English fallback.
        /// </summary>
        public static bool TryGet(string key, out string text) { return TryGet(Instance.language, key, out text); }

        public static bool HasKey(string key) { return HasKey(Instance.language, key); }

        /// <summary>
        /// Returns null for a null key, an unloaded language or a missing key; a null language
        /// reads the English table.
        /// </summary>
        public static string TryGet(string key)
        {
            if (!XDebug.Verify(key != null)) { return null; }

            var language = Instance.language ?? English;
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                return null;
            }
            return stringTable.TryGetValue(key);
        }

        /// <summary>
        /// Never returns null: each failure returns readable placeholder text, e.g. an absent key
        /// "Foo" gives "missing string[Foo]".
        /// </summary>
        public static string Get(string key)
        {
            var result = (string)null;
            if (!XDebug.Verify(key != null))
            {
                return "null key";
            }

            var language = Instance.language ?? English;
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                return "uninitialized string table";
            }

            result = stringTable.TryGetValue(key);
            if (result == null)
            {
                return $"missing string[{key}]";
            }
            else
            {
                return result;
            }
        }

        public static string TryLocalize(string key) { return TryLocalize(Instance.language, key); }

        /// <summary>
        /// Checks the loaded tables rather than the languages list, so a listed language whose
        /// table failed to load counts as invalid.
        /// </summary>
        public static bool IsValidLocale(string locale)
        {
            if (string.IsNullOrEmpty(locale))
            {
                return false;
            }

            return Instance.stringTables.ContainsKey(locale);
        }
        public static bool HasKey(string language, string key)
        {
            if (!XDebug.Verify(key != null)) { return false; }
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                return false;
            }

            return stringTable.ContainsKey(key);
        }

        /// <summary>
        /// Returns the text TryGet left in result even on failure, so the value is never null.
        /// </summary>
        public static string Get(string language, string key)
        {
            var result = (string)null;
            TryGet(language, key, out result);
            return result;
        }

        /// <summary>
        /// On false, result still holds placeholder text rather than null, so callers must use the
        /// return value to tell a hit from a miss.
        /// </summary>
        public static bool TryGet(string language, string key, out string result)
        {
            result = null;
            if (!XDebug.Verify(key != null))
            {
                result = "null key";
                return false;
            }
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                result = "uninitialized string table";
                return false;
            }

            result = stringTable.TryGetValue(key);
            if (result == null)
            {
                result = $"missing string[{key}]";
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the key itself when the language table or the key is missing, so untranslated
        /// keys appear as their raw names; only a null key gives placeholder text.
        /// </summary>
        public static string TryLocalize(string language, string key)
        {
            if (!XDebug.Verify(key != null))
            {
                return "null key";
            }
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                return key;
            }

            var result = stringTable.TryGetValue(key);
            if (result == null)
            {
                return key;
            }
            return result;
        }

        /// <summary>
        /// As in the StringTable version, 0 is also the result for a null key or an unloaded
        /// language.
        /// </summary>
        public static int GetWeightedIndex(string key)
        {
            var result  = 0;
            if (XDebug.Verify(key != null))
            {
                if (XDebug.Verify(Instance.stringTables.TryGetValue(Instance.language, out var stringTable)))
                {
                    result = stringTable.GetWeightedIndex(key);
                }
            }
            return result;
        }

        public static int GetWeightedIndexExcludingIndexes(string key, params int[] toExclude)
        {
            var result = 0;
            if (XDebug.Verify(key != null))
            {
                if (XDebug.Verify(Instance.stringTables.TryGetValue(Instance.language, out var stringTable)))
                {
                    result = stringTable.GetWeightedIndexExcludingIndexes(key, toExclude);
                }
            }
            return result;
        }

        /// <summary>
        /// Pass an index from GetWeightedIndex to repeat the same variant; the result is null for a
        /// null key or an unloaded language.
        /// </summary>
        public static string GetWeighted(string key, int index)
        {
            var result  = (string)null;
            if (XDebug.Verify(key != null))
            {
                if (XDebug.Verify(Instance.stringTables.TryGetValue(Instance.language, out var stringTable)))
                {
                    result = stringTable.GetWeighted(key, index);
                }
            }

            return result;
        }

        /// <summary>
        /// Formats an already fetched string. Any exception from string.Format, e.g. "{1}" with one
        /// argument, yields "format error" instead of propagating.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            var result = (string)null;
            if (!XDebug.Verify(format != null))
            {
                result = "missing string";
            }
            else
            {
                try
                {
                    result = string.Format(format, args);
                }
                catch
                {
                    result = "format error";
                }
            }

            return result;
        }

        /// <summary>
        /// Get never returns null, so a missing key reaches string.Format as its placeholder text.
        /// A format that needs more arguments than given, e.g. "{3}" with three, gives "format
        /// error for string[key]".
        /// </summary>
        public static string GetFormattedLocale(string language, string key, params object[] args)
        {
            var result = (string)null;
            var format = Get(language, key);
            if (!XDebug.Verify(format != null))
            {
                result = $"missing string[{key}]";
            }
            else
            {
                try
                {
                    result = string.Format(format, args);
                }
                catch
                {
                    result = $"format error for string[{key}]";
                }
            }

            return result;
        }

        public static string GetFormatted(string key, params object[] args)
        {
            return GetFormattedLocale(Instance.language, key, args);
        }

        /// <summary>
        /// English picks keyBase+"Single" for exactly 1 and keyBase+"Many" for any other count,
        /// including 0 and negatives. Other languages get keyBase unchanged, with a warning.
        /// </summary>
        public static string GetCountKey(string keyBase, int count)
        {
            var lang = Instance.language;
            if (lang == English)
            {
                if (count == 1)
                {
                    return keyBase + "Single";
                }
                else
                {
                    return keyBase + "Many";
                }
            }
            else
            {
                XDebug.LogWarning($"Unhandled language: {Instance.language}");
                return keyBase;
            }
        }

        /// <summary>
        /// E.g. ("Cards", 3) in English formats the key CardsMany with 3 as {0}.
        /// </summary>
        public static string GetFormattedCount(string keyBase, int count)
        {
            return GetFormatted(GetCountKey(keyBase, count), count);
        }

        /// <summary>
        /// Every language goes through the same N0 formatter; non-English ones also log a warning.
        /// </summary>
        public static string GetFormattedNumber(long number)
        {
            var lang = Instance.language;
            if (lang == English)
            {
                return GetFormatNumberImperial(number);
            }
            else
            {
                XDebug.LogWarning($"Unhandled number formatter for language: {Instance.language}");
                return GetFormatNumberImperial(number);
            }
        }
        /// <summary>
        /// N0 uses the current culture's group separator and no decimals, e.g. 1234567 becomes
        /// "1,234,567" under an en-US culture.
        /// </summary>
        private static string GetFormatNumberImperial(long number)
        {
            return number.ToString("N0");
        }

        public static string GetCountdownTimer(string keyBase, TimeSpan timeRemaining)
        {
            return GetCountdownTimer(Instance.language, keyBase, timeRemaining);
        }
        /// <summary>
        /// Picks the smallest unit key (Seconds, Minutes, Hours, then Days) that exists for locale
        /// and still fits after rounding up, then formats it with {0}=days, {1}=hours, {2}=minutes,
        /// {3}=seconds and {4}=milliseconds. Example: 59.5 s with a seconds format that shows {3}
        /// but not {4} rounds to 60 s. That is no longer under a minute, so the minutes key is
        /// tried next with 60 s.
        /// </summary>
        public static string GetCountdownTimer(string locale, string keyBase, TimeSpan timeRemaining)
        {
            var key = (string)null;
            if (timeRemaining < TimeSpan.FromMinutes(1))
            {
                var secondsKey = keyBase + "Seconds";
                if (Localization.TryGet(locale, secondsKey, out var _))
                {
                    timeRemaining = RoundUpTimeRemaining(secondsKey, timeRemaining);
                    if (timeRemaining < TimeSpan.FromMinutes(1))
                    {
                        key = secondsKey;
                    }
                }
            }
            // Rounding done in one branch carries into the next, so this test sees the already
            // rounded value.
            if ((key == null) && (timeRemaining < TimeSpan.FromHours(1)))
            {
                var minutesKey = keyBase + "Minutes";
                if (Localization.TryGet(locale, minutesKey, out var _))
                {
                    timeRemaining = RoundUpTimeRemaining(minutesKey, timeRemaining);
                    if (timeRemaining < TimeSpan.FromHours(1))
                    {
                        key = minutesKey;
                        // A whole number of minutes may use a variant key that omits seconds, if
                        // the locale defines it.
                        key = KeyOrRounded(locale, key, keyBase + "MinutesRoundSeconds", timeRemaining.Seconds == 0);
                    }
                }
            }
            if ((key == null) && (timeRemaining < TimeSpan.FromDays(1)))
            {
                var hoursKey = keyBase + "Hours";
                if (Localization.TryGet(locale, hoursKey, out var _))
                {
                    timeRemaining = RoundUpTimeRemaining(hoursKey, timeRemaining);
                    if (timeRemaining < TimeSpan.FromDays(1))
                    {
                        key = hoursKey;
                        // Both rounded variants are tried in order, and the later call overrides:
                        // when seconds are zero, HoursRoundSeconds wins even if minutes are zero
                        // too.
                        key = KeyOrRounded(locale, key, keyBase + "HoursRoundMinutes", timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
                        key = KeyOrRounded(locale, key, keyBase + "HoursRoundSeconds", timeRemaining.Seconds == 0);
                    }
                }
            }
            // Days is the fallback for a day or more, or when the smaller-unit keys are missing.
            // It is used without checking that the key exists, so a missing one formats as the
            // missing-string placeholder.
            if (key == null)
            {
                key = keyBase + "Days";
                timeRemaining = RoundUpTimeRemaining(key, timeRemaining);

                // Each later KeyOrRounded call overrides earlier ones whenever its condition
                // holds, so when hours, minutes and seconds are all zero, DaysRoundSeconds is
                // chosen if present.
                key = KeyOrRounded(locale, key, keyBase + "DaysRoundHours", timeRemaining.Hours == 0 && timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
                key = KeyOrRounded(locale, key, keyBase + "DaysRoundMinutes", timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
                key = KeyOrRounded(locale, key, keyBase + "DaysRoundSeconds", timeRemaining.Seconds == 0);
            }
            return Localization.GetFormattedLocale(locale, key, timeRemaining.Days, timeRemaining.Hours, timeRemaining.Minutes, timeRemaining.Seconds, timeRemaining.Milliseconds);
        }
        /// <summary>
        /// Switches to roundedKey only when the time is round for that variant and the locale
        /// defines the key.
        /// </summary>
        private static string KeyOrRounded(string locale, string key, string roundedKey, bool isRound)
        {
            if (isRound && Localization.TryGet(locale, roundedKey, out var _))
            {
                return roundedKey;
            }
            return key;
        }
        /// <summary>
        /// Rounds up to the smallest unit the format shows, judged by whether the text contains
        /// "{4" down to "{1"; the text comes from Get(key), which uses the instance language.
        /// Example: 1 h 20 min 10 s with a format lacking {3} and {2} but containing {1}: the
        /// seconds round it to 1 h 21 min, the minutes round it to 2 h, and {1} stops there.
        /// </summary>
        private static TimeSpan RoundUpTimeRemaining(string key, TimeSpan timeRemaining)
        {
            var format = Localization.Get(key);

            // A format that shows milliseconds needs no rounding.
            if (format.Contains("{4"))
            {
                return timeRemaining;
            }
            if (timeRemaining.Milliseconds > 0)
            {
                // E.g. 4 s 300 ms gains 700 ms and becomes 5 s.
                timeRemaining += (TimeSpan.FromSeconds(1) - TimeSpan.FromMilliseconds(timeRemaining.Milliseconds));
            }

            if (format.Contains("{3"))
            {
                return timeRemaining;
            }
            if (timeRemaining.Seconds > 0)
            {
                timeRemaining += (TimeSpan.FromMinutes(1) - TimeSpan.FromSeconds(timeRemaining.Seconds));
            }

            if (format.Contains("{2"))
            {
                return timeRemaining;
            }
            if (timeRemaining.Minutes > 0)
            {
                timeRemaining += (TimeSpan.FromHours(1) - TimeSpan.FromMinutes(timeRemaining.Minutes));
            }

            if (format.Contains("{1"))
            {
                return timeRemaining;
            }
            if (timeRemaining.Hours > 0)
            {
                // Reached only when no placeholder from {1} to {4} is present, as in a days-only
                // format; 2 d 3 h becomes 3 d.
                timeRemaining += (TimeSpan.FromDays(1) - TimeSpan.FromHours(timeRemaining.Hours));
            }

            return timeRemaining;
        }

        /// <summary>
        /// Uses Instance.language without the English fallback that Get applies.
        /// </summary>
        public static bool ContainsKey(string key)
        {
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(Instance.language, out var stringTable)))
            {
                return false;
            }
            return stringTable.ContainsKey(key);
        }

        public static bool ContainsKey(string language, string key)
        {
            if (!XDebug.Verify(Instance.stringTables.TryGetValue(language, out var stringTable)))
            {
                return false;
            }
            return stringTable.ContainsKey(key);
        }

        /// <summary>
        /// Checks only the static languages list, whether or not that language's table loaded;
        /// compare IsValidLocale.
        /// </summary>
        public static bool HasLocale(string locale)
        {
            return locale != null && languages.Contains(locale);
        }
        /// <summary>
        /// English before the singleton exists; afterwards the instance's language, which may be
        /// null.
        /// </summary>
        public static string CurrentLocale { get { return IsInstantiated ? Instance.language : English; } }

        /// <summary>
        /// Replaces control and private-use characters with glyphs, and turns backslash-digit
        /// markers into TextMeshPro color tags indexed by the digit, so colors needs at least six
        /// entries or the color step is skipped. isVanity switches several glyphs and the link
        /// material. isTooltip suppresses the font and material tag added to color 1 spans.
        /// </summary>
        public static string ConvertTypogenicMarkupToTextMeshProMarkup(string value, Color[] colors, bool isVanity = false, bool isTooltip = false)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Inverted on purpose: true means the link font is added to color 1 spans.
            var isTooltipCached  = !isTooltip;
            var isVanityCached   = !isVanity;

            if (!string.IsNullOrEmpty(value))
            {
                value = value.Replace(" ", " ");

                // Single characters are swapped for display glyphs; where two glyphs are given,
                // isVanity picks the first.
                value = value.Replace('\u001A', isVanity ? '☊' : '☌');
                value = value.Replace('\u0001', isVanity ? '☋' : '☍');
                value = value.Replace('\u000E', isVanity ? '☎' : '☏');
                value = value.Replace('\u000F', isVanity ? '☇' : '☈');

                value = value.Replace($"{'★'}", "☆");

                if (isVanity)
                {
                    value = value.Replace('\u0010', '⓪');
                    value = value.Replace('\u0011', '①');
                    value = value.Replace('\u0012', '②');
                    value = value.Replace('\u0013', '③');
                    value = value.Replace('\u0014', '④');
                    value = value.Replace('\u0015', '⑤');
                    value = value.Replace('\u0016', '⑥');
                    value = value.Replace('\u0017', '⑦');
                    value = value.Replace('\u0018', '⑧');
                    value = value.Replace('\u0019', '⑨');
                }
                else
                {
                    value = value.Replace('\u0010', '⓿');
                    value = value.Replace('\u0011', '❶');
                    value = value.Replace('\u0012', '❷');
                    value = value.Replace('\u0013', '❸');
                    value = value.Replace('\u0014', '❹');
                    value = value.Replace('\u0015', '❺');
                    value = value.Replace('\u0016', '❻');
                    value = value.Replace('\u0017', '❼');
                    value = value.Replace('\u0018', '❽');
                    value = value.Replace('\u0019', '❾');
                }

                value = value.Replace('\uE000', '⚪');
                value = value.Replace('\uE001', '⚜');
                value = value.Replace('\uE002', '⚛');
                value = value.Replace("%Sap", "♥");

                value = value.Replace('\u0002', '♲');
                value = value.Replace('\u0003', '☉');
                value = value.Replace('\u0004', '☮');
                value = value.Replace('\u0005', '☸');
                value = value.Replace('\u0006', '☪');
                value = value.Replace('\u0007', '☯');

                if (XDebug.Verify(colors != null && colors.Length >= 6))
                {
                    // "...\1...\2...\3..\4...\5...\6..."

                    var keywordIndex = 0;
                    // Each pass handles one marker. A backslash followed by 0-5 opens a span that
                    // runs to the next such marker or to the end of the string; other backslashes
                    // are skipped. Example with isTooltip set: a\1bc\0d first has bc wrapped in
                    // color 1's tag, then the next pass finds \0 and deletes it, giving
                    // a<#RRGGBBAA>bc</color>d.
                    while (keywordIndex >= 0)
                    {
                        keywordIndex = Util.XString.FindSubstringI(value, "\\", keywordIndex);
                        // colorIndex stays 0 when no marker is found, and the negative
                        // keywordIndex then ends the loop.
                        var colorIndex = 0;
                        for (; keywordIndex >= 0; keywordIndex = Util.XString.FindSubstringI(value, "\\", keywordIndex + 1))
                        {
                            var ch = value.ElementAtOrDefault(keywordIndex + 1);
                            if (ch >= '0' && ch <= '5')
                            {
                                colorIndex = ch - '0';
                                break;
                            }
                        }

                        if (keywordIndex >= 0)
                        {
                            // find the end of the keyword
                            var keywordEnd = Util.XString.FindSubstringI(value, "\\", keywordIndex + 1);
                            for (; keywordEnd >= 0; keywordEnd = Util.XString.FindSubstringI(value, "\\", keywordEnd + 1))
                            {
                                var ch = value.ElementAtOrDefault(keywordEnd + 1);
                                if (ch >= '0' && ch <= '5')
                                {
                                    break;
                                }
                            }

                            // With no later marker, the span runs to the end of the string.
                            if (keywordEnd < 0)
                            {
                                keywordEnd = value.Length;
                            }

                            if (XDebug.Verify(colorIndex < colors.Length))
                            {
                                if (colorIndex > 0)
                                {
                                    var left    = $"<#{ColorUtility.ToHtmlStringRGBA(colors[colorIndex])}>";
                                    var right   = "</color>";
                                    if ((colorIndex == 1) && isTooltipCached)
                                    {
                                        if (isVanity)
                                        {
                                            left    += "<font=\"Roboto-Medium SDF\" material=\"Roboto-Medium SDF CardTextLinkPrestige\">";
                                        }
                                        else
                                        {
                                            left    += "<font=\"Roboto-Medium SDF\" material=\"Roboto-Medium SDF CardTextLink\">";
                                        }
                                        right   += "</font>";
                                    }
                                    // Drops the two marker characters and wraps the span text. The
                                    // next pass starts searching at keywordIndex, which now holds
                                    // the '<' of the inserted tag, and moves on to the closing
                                    // marker.
                                    value = value.Substring(0, keywordIndex) + left + value.Substring(keywordIndex + 2, keywordEnd - keywordIndex - 2) + right + value.Substring(keywordEnd);
                                }
                                else
                                {
                                    // Color 0 only removes its marker and leaves the text
                                    // uncolored; this closes a span without opening a new color.
                                    value = value.Substring(0, keywordIndex) + value.Substring(keywordIndex + 2);
                                }
                            }
                        }
                    }
                }
            }
            return value;
        }
    }
}
