/*
 * Serializes objects to JSON text and parses JSON text back into typed objects by reflection over
 * their fields. Writing starts in a Write overload that builds a WriteContext. write then picks a
 * branch by the value's runtime type, and every helper appends to the context's single
 * StringBuilder. writeClassOrStruct emits the outermost "$version", a one-time "$store" of shared
 * objects and a "$type" when the runtime type differs from the expected one, then the fields.
 * Reading starts in a Parse or ParseVersion overload that builds a ReadContext; parseObjectInitial
 * handles the top-level object and versioning, and parseValue picks a parser by the expected type,
 * each parser advancing the shared context.pos through JsonUtil and setting context.error on
 * failure. On both sides the "$store" block must come before any "$sitemN" reference, because
 * references are resolved by index into the store list held on the context.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using System.Globalization;

namespace BrisaTec.Util
{
    /// <summary>
    /// Implements json parsing and writing.
    /// Supports object versioning through "$version":xxx.xxx.xxx specifications. See XVersion.cs
    /// After a successful parse of xxx.xxx.xxx, the version can be found in ReadContext.version.
    /// Note: When writing json, fields with an [Obsolete] attribute will not be written.
    /// Fields with a [DoNotTransmit] or [DoNotPersist] attribute are skipped based on the OptionsFlags set.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Bit flags combined with | and tested one bit at a time by masking, so any mix is
        /// allowed. The writer reads WriteEnumsAsStrings, WriteLongsAsStrings, NewLineSeparator,
        /// DoNotMask, Transmit, WriteVersion, Persistence and WriteKeysSorted. The reader reads
        /// PerformVersioning, ParseVersionOnly, UntrustedClient and IgnoreExtraFields.
        /// </summary>
        [Flags]
        public enum OptionFlags : int
        {
            None = 0,
            WriteEnumsAsStrings = 1 << 0,
            WriteLongsAsStrings = 1 << 1,
            NewLineSeparator = 1 << 2,
            DoNotMask = 1 << 3,
            Transmit = 1 << 4, // only include fields which have not been prohibited from transmission(eg: [DoNotTransmit])
            WriteVersion = 1 << 5,
            PerformVersioning = 1 << 6,
            ParseVersionOnly = 1 << 7,
            UntrustedClient = 1 << 8,
            IgnoreExtraFields = 1 << 9,
            Persistence = 1 << 10, //only include fields which have not been prohibited from persistence  (eg:[DoNotPersist])
            WriteKeysSorted = 1 << 11,
        }

        /// <summary>
        /// Preset for saving: enums go out as names, password fields keep their real value, the
        /// outermost object gets a "$version" key and fields marked DoNotPersist are left out; the
        /// matching read preset only turns on versioned parsing.
        /// </summary>
        public const OptionFlags PersistenceFlags = OptionFlags.WriteEnumsAsStrings | OptionFlags.DoNotMask | OptionFlags.WriteVersion | OptionFlags.Persistence;
        public const OptionFlags PersistenceReadFlags = OptionFlags.PerformVersioning;

        /// <summary>
        /// Preset for game data files: like the persistence preset it writes enum names and a
        /// "$version", but it puts "\r\n" after each separating comma and keeps DoNotPersist
        /// fields; reading again only enables versioning.
        /// </summary>
        public const OptionFlags GameDataFlags = OptionFlags.WriteEnumsAsStrings | OptionFlags.NewLineSeparator | OptionFlags.WriteVersion;
        public const OptionFlags GameDataReadFlags = OptionFlags.PerformVersioning;
        /// <summary>
        /// None of the message write presets add "$version"; MessageToClientFlags also drops fields
        /// marked DoNotTransmit, while MessageToPersistenceFlags drops those marked DoNotPersist.
        /// </summary>
        public const OptionFlags MessageFlags = OptionFlags.DoNotMask;
        public const OptionFlags MessageToPersistenceFlags = OptionFlags.DoNotMask | OptionFlags.Persistence;
        public const OptionFlags MessageToClientFlags = OptionFlags.DoNotMask | OptionFlags.Transmit;
        public const OptionFlags MessageReadFlags = OptionFlags.None;
        /// <summary>
        /// Reading with UntrustedClient makes parseObjectStore refuse any "$store" key and makes
        /// isTypeAccepted reject a "$type" that names a type not assignable to the expected one.
        /// </summary>
        public const OptionFlags MessageFromClientFlags = OptionFlags.UntrustedClient;
        /// <summary>
        /// The log preset only turns enums into names, and since DoNotMask is absent, password
        /// fields appear as "*".
        /// </summary>
        public const OptionFlags LogFlags = OptionFlags.WriteEnumsAsStrings;

        /// <summary>
        /// Per-call settings held by WriteContext and ReadContext. Each public Write and Parse
        /// overload builds a fresh instance, so writeVersion clearing a flag on it does not leak
        /// into later calls.
        /// </summary>
        public class Options
        {
            public OptionFlags flags;
            /// <summary>
            /// Text appended after each comma between array and list items, dictionary entries and
            /// object fields. It is fixed from the flags at construction, so changing flags
            /// afterwards does not change it.
            /// </summary>
            public string lineSeparator;
            /// <summary>
            /// maximum length of json string
            /// </summary>
            public int maxlen;
            /// <summary>
            /// Example: new Options(OptionFlags.NewLineSeparator) gives lineSeparator "\r\n" and
            /// maxlen Int32.MaxValue, which WriteContext treats as no limit; any flag mix without
            /// NewLineSeparator leaves the separator empty.
            /// </summary>
            public Options(OptionFlags _flags = OptionFlags.None, int maxlen = Int32.MaxValue)
            {
                flags = _flags;
                lineSeparator = (flags & OptionFlags.NewLineSeparator) != 0 ? "\r\n" : "";
                this.maxlen = maxlen;
            }
        }

        /// <summary>
        /// Mutable state for one write pass: the output buffer, the options, the last error text
        /// and the optional object store that lets repeated objects be written once and then
        /// referenced as "$sitemN".
        /// </summary>
        public class WriteContext
        {
            public const int DefaultCapacity = 256;

            public Options options;
            /// <summary>
            /// Set by a helper that fails (null dictionary key, undefined enum value, unhandled
            /// type) before it returns false; the public Write overloads then return null and do
            /// not pass this text on.
            /// </summary>
            public string Error;
            /// <summary>
            /// Single output buffer that every write helper appends to in document order; it has a
            /// maximum capacity only when maxlen is a real limit.
            /// </summary>
            public StringBuilder strb;

            public List<object> store;
            public Dictionary<object, int> storeLookup;
            /// <summary>
            /// Store progress. 0 means the "$store" block is not yet written; 1 means its entries
            /// are being written, so they and everything inside them are written in full. 2 means
            /// it is done, and objects found in storeLookup are written as "$sitemN" references.
            /// </summary>
            public int writingStore;
            public WriteContext(Options _options, List<object> store = null)
            {
                this.options = _options;
                // Example: maxlen 100 gives a builder with capacity 100 and maximum 100, and
                // maxlen 5000 gives capacity 256 and maximum 5000. Zero, negative or
                // Int32.MaxValue leave the builder unbounded. Appending past the maximum throws
                // ArgumentOutOfRangeException, which the Write overloads turn into truncated
                // output.
                if (options.maxlen > 0 && options.maxlen < Int32.MaxValue)
                    this.strb = new StringBuilder(Math.Min(DefaultCapacity, options.maxlen), options.maxlen);
                else
                    this.strb = new StringBuilder(DefaultCapacity);
                // A null or empty list leaves store and storeLookup null, which turns off both the
                // "$store" block and all reference lookups.
                if (store != null && store.Count > 0)
                {
                    this.store = store;
                    this.storeLookup = new Dictionary<object, int>();
                    // Maps each store object to its index using the objects' own Equals and
                    // GetHashCode. Two entries that compare equal make Dictionary.Add throw
                    // ArgumentException here, in the constructor, which the store overload of
                    // Write calls before its try block.
                    for (var i = 0; i < store.Count; ++i)
                        storeLookup.Add(store[i], i);
                }
            }
            /// <summary>
            /// Shorthands for the flag tests writeClassOrStruct makes per field: DoNotMask keeps
            /// password values, and Transmit and Persistence drop fields marked DoNotTransmit or
            /// DoNotPersist.
            /// </summary>
            public bool DoNotMask { get { return (this.options.flags & OptionFlags.DoNotMask) != 0; } }
            public bool Transmit { get { return (this.options.flags & OptionFlags.Transmit) != 0; } }
            public bool Persistence { get { return (this.options.flags & OptionFlags.Persistence) != 0; } }

        }

        /// <summary>
        /// Cursor state for one parse: the JsonUtil helpers move pos forward through jsonStr, and
        /// most parsers report failure by setting error and returning false up the call chain.
        /// </summary>
        public class ReadContext
        {
            /// <summary>
            /// contents of the json file
            /// </summary>
            public string jsonStr;
            /// <summary>
            /// position in file that is currently being read
            /// </summary>
            public int pos;
            /// <summary>
            /// used to report corresponding line in json file in case of read error
            /// </summary>
            public int line;
            /// <summary>
            /// the start character position in the current line
            /// </summary>
            public int lineStart;
            /// <summary>
            /// returned from parser if an error occurs
            /// </summary>
            public string error;
            /// <summary>
            /// version number of the json file.
            /// </summary>
            public int version;

            /// <summary>
            /// Flags from the caller; ParseVersion adds ParseVersionOnly, which makes the object
            /// parsers stop as soon as the version question is answered.
            /// </summary>
            public Options options;

            /// <summary>
            /// Objects read from a "$store" key, in order, so that a later "$sitemN" string
            /// resolves to store[N]. It stays null until such a key is read, and parseObjectStore
            /// refuses a second one.
            /// </summary>
            public List<object> store;

            /// <summary>
            /// Caches, per enum type, whether it carries [Flags], so parseValueEnum checks the
            /// attribute only once per type for the life of this context.
            /// </summary>
            public readonly Dictionary<Type, bool> isEnumFlags = new Dictionary<Type, bool>();

            public bool IsPerformingVersioning { get { return (this.options.flags & OptionFlags.PerformVersioning) != 0; } }
            public bool ParseVersionOnly { get { return (this.options.flags & OptionFlags.ParseVersionOnly) != 0; } }
            public bool Untrusted { get { return (this.options.flags & OptionFlags.UntrustedClient) != 0; } }
            public bool IsIgnoringExtraFields { get { return (this.options.flags & OptionFlags.IgnoreExtraFields) != 0; } }

            public ReadContext(string json, int offset, Options options)
            {
                this.jsonStr = json;
                this.pos = offset;
                this.line = 1;
                this.lineStart = 0;
                this.version = XVersion.Invalid;
                this.options = options;
            }
        }

        /// <summary>
        /// Passes typeof(T) as the expected type, so an object whose runtime type is a subclass of
        /// T is written with a "$type" key naming the runtime type, which lets the reader create
        /// that subclass.
        /// </summary>
        public static string Write<T>(T obj, OptionFlags optionFlags = OptionFlags.None, int maxlen = Int32.MaxValue)
        {
            return Write((object)obj, typeof(T), optionFlags, maxlen);
        }
        /// <summary>
        /// Also writes an object store: the objects in objectStore are written once under "$store"
        /// inside the first class or struct reached. After that, any class, struct, array, list or
        /// dictionary that is one of them is written as "$sitemN".
        /// </summary>
        public static string Write<T>(T obj, List<object> objectStore, OptionFlags optionFlags = OptionFlags.None, int maxlen = Int32.MaxValue)
        {
            var context = new WriteContext(new Options(optionFlags, maxlen), objectStore);
            try
            {
                if (!write(context, obj, typeof(T)))
                    return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                // StringBuilder throws ArgumentOutOfRangeException once maxlen is reached. With a
                // real limit the catch falls through and the text written so far is returned,
                // possibly cut off mid-value; without a limit the exception gives null.
                if (maxlen <= 0 || maxlen == Int32.MaxValue)
                    return null;
            }
            catch (Exception e)
            {
                XDebug.LogError(string.Format("Exception in Json.Write():{0}", e));
                return null;
            }
            return context.strb.ToString();
        }

        public static string Write<T>(T obj, Type expectedType, OptionFlags optionFlags = OptionFlags.None, int maxlen = Int32.MaxValue)
        {
            return Write((object)obj, expectedType, optionFlags, maxlen);
        }
        /// <summary>
        /// Uses the runtime type as the expected type, so the top-level object never gets a "$type"
        /// key; a null obj throws NullReferenceException here, before any try block.
        /// </summary>
        public static string Write(object obj, OptionFlags optionFlags = OptionFlags.None, int maxlen = Int32.MaxValue)
        {
            return Write(obj, obj.GetType(), optionFlags, maxlen);
        }
        /// <summary>
        /// Main write entry: builds the context, runs write, and returns null on a reported
        /// failure. Any exception other than the length-limit case is logged through
        /// XDebug.LogError and also gives null.
        /// </summary>
        public static string Write(object obj, Type expectedType, OptionFlags optionFlags = OptionFlags.None, int maxlen = Int32.MaxValue)
        {
            var context = new WriteContext(new Options(optionFlags, maxlen));
            try
            {
                if (!write(context, obj, expectedType))
                    return null;
                return context.strb.ToString();
            }
            catch (ArgumentOutOfRangeException)
            {
                if (maxlen <= 0 || maxlen == Int32.MaxValue)
                    return null;
                return context.strb.ToString();
            }
            catch (Exception e)
            {
                XDebug.LogError(string.Format("Exception in Json.Write():{0}", e));
                return null;
            }
        }

        /// <summary>
        /// Parse json to extract the $version number. Allows code to determine json version for which to create instance, then perform full parse on the instance.
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="error"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static int ParseVersion(string jsonStr, out string error, OptionFlags flags = OptionFlags.None)
        {
            return ParseVersion(jsonStr, 0, out error, flags);
        }

        /// <summary>
        /// Parse json to extract the $version number. Allows code to determine json version for which to create instance, then perform full parse on the instance.
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="offset"></param>
        /// <param name="error"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static int ParseVersion(string jsonStr, int offset, out string error, OptionFlags flags = OptionFlags.None)
        {
            // Adds ParseVersionOnly and passes a null type, so parseObjectInitial reads only up to
            // the first key. The result is the "$version" value when that key comes first,
            // XVersion.Zero otherwise, and -1 when the scan fails.
            var context = new ReadContext(jsonStr, offset, new Options(flags | OptionFlags.ParseVersionOnly, int.MaxValue));
            object obj;
            var isok = parseObjectInitial(context, null, out obj);
            error = context.error;
            if (!isok)
                return -1;
            return context.version;
        }


        /// <summary>
        /// Convenience overloads: they discard the error text, and some the end offset as well, and
        /// all feed the ref-offset overload below.
        /// </summary>
        public static bool Parse<T>(string jsonStr, out T value, OptionFlags flags = OptionFlags.None)
        {
            var offset = 0;
            string error;
            return Parse(jsonStr, ref offset, out value, out error, flags);
        }

        public static bool Parse<T>(string jsonStr, ref int offset, out T value, OptionFlags flags = OptionFlags.None)
        {
            string error;
            return Parse(jsonStr, ref offset, out value, out error, flags);
        }

        public static bool Parse<T>(string jsonStr, out T value, out string error, OptionFlags flags = OptionFlags.None)
        {
            var offset = 0;
            return Parse(jsonStr, ref offset, out value, out error, flags);
        }

        /// <summary>
        /// Parse json into an object. Calls IJsonSerializeReceiver.OnAfterJsonDeserialize method if one is found. Returns: false if parse error, outputs error string in this case. offsets to position right after last character consumed.
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="offset"></param>
        /// <param name="value"></param>
        /// <param name="error"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static bool Parse<T>(string jsonStr, ref int offset, out T value, out string error, OptionFlags flags = OptionFlags.None)
        {
            // A length limit means nothing for reading, so maxlen is set to Int32.MaxValue.
            var context = new ReadContext(jsonStr, offset, new Options(flags, Int32.MaxValue));
            object objValue;
            var isok = parseObjectInitial(context, typeof(T), out objValue);
            // If parsing produced something not assignable to T, including null, value becomes
            // default(T) instead of the cast throwing.
            value = objValue is T ? (T)objValue : default(T);
            // error is copied even on success, so a logged but non-fatal problem such as a
            // duplicate dictionary key can arrive here together with a true result.
            error = context.error;
            // offset moves to just after the last character consumed, so a caller can parse
            // several values from one string in a row.
            offset = context.pos;
            return isok;
        }

        /// <summary>
        /// Non-generic overloads for when the type is only known at runtime; they all end in the
        /// overload that takes both offset and error.
        /// </summary>
        public static bool Parse(string jsonStr, Type expectedType, OptionFlags flags, out object obj)
        {
            var offset = 0;
            string error;
            return Parse(jsonStr, offset, expectedType, flags, out obj, out error);
        }
        public static bool Parse(string jsonStr, int offset, Type expectedType, OptionFlags flags, out object obj)
        {
            string error;
            return Parse(jsonStr, offset, expectedType, flags, out obj, out error);
        }

        public static bool Parse(string jsonStr, Type expectedType, OptionFlags flags, out object obj, out string error)
        {
            var offset = 0;
            return Parse(jsonStr, offset, expectedType, flags, out obj, out error);
        }

        /// <summary>
        /// Parse json into an object, calls IJsonSerializeReceiver.OnAfterJsonDeserialize method if one is found. Returns: false if parse error, outputs error string in this case.
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="offset"></param>
        /// <param name="expectedType"></param>
        /// <param name="flags"></param>
        /// <param name="obj"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool Parse(string jsonStr, int offset, Type expectedType, OptionFlags flags, out object obj, out string error)
        {
            obj = null;
            var context = new ReadContext(jsonStr, offset, new Options(flags, Int32.MaxValue));
            var isok = parseObjectInitial(context, expectedType, out obj);
            // Unlike Parse<T>, error is null on success, and a failure that left no message still
            // gets the generic text "json parse error".
            error = isok ? null : !String.IsNullOrEmpty(context.error) ? context.error : "json parse error";
            return isok;
        }

        private static StringBuilder escape(StringBuilder strb, string str)
        {
            foreach (char ch in str)
            {
                switch (ch)
                {
                    case '"':
                        strb.Append("\\\"");
                        break;
                    case '\\':
                        strb.Append("\\\\");
                        break;
                    case '\n':
                        strb.Append("\\n");
                        break;
                    case '\r':
                        strb.Append("\\r");
                        break;
                    case '/':
                        strb.Append("\\/");
                        break;
                    case '\b':
                        strb.Append("\\b");
                        break;
                    case '\f':
                        strb.Append("\\f");
                        break;
                    case '\t':
                        strb.Append("\\t");
                        break;
                    default:
                        if (ch < ' ' || ch > 127)
                            strb.AppendFormat("\\u{0:x4}", (int)ch);
                        else
                            strb.Append(ch);
                        break;
                }
            }
            return strb;
        }

        /// <summary>
        /// efficiently extract the next complete object from a string
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public static int SkipNextObject(string jsonStr, int startIndex)
        {
            // Finds the end of a brace-balanced object without building anything. Quotes toggle a
            // string state in which braces are ignored, and a backslash skips the next character.
            // The index just past the brace that brings the nesting back to zero is returned.
            int nest = 0;
            bool inQuote = false;
            bool esc = false;
            for (int i = startIndex; i < jsonStr.Length; ++i)
            {
                char ch = jsonStr[i];
                if (esc)
                {
                    esc = false;
                    continue;
                }
                if (ch == '\\')
                {
                    esc = true;
                    continue;
                }
                if (ch == '"')
                {
                    inQuote = !inQuote;
                    continue;
                }
                if (inQuote)
                    continue;
                if (ch == '{')
                {
                    ++nest;
                    continue;
                }
                if (ch == '}')
                {
                    --nest;
                    // Example: for {"a":{}}x from index 0 the nesting goes 1, 2, 1, 0 and the
                    // result is 8, the index of x.
                    if (nest == 0)
                    {
                        return i + 1;
                    }
                }
            }
            // Reaching the end of the string without closing the object gives -1.
            return -1;
        }

        /// <summary>
        /// extract a known type from a dictionary
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="error"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static bool TryGetValue<T>(Dictionary<string, object> dict, string key, out T value, out string error)
        {
            // The type test is an exact is-check on the boxed value, with no numeric conversion.
            // If dict["n"] holds a boxed int 5, TryGetValue<long> fails with a message naming
            // System.Int32 while TryGetValue<int> succeeds. This matters for dictionaries from
            // parseUnknownValue, which stores small integers as int and large ones as long.
            value = default(T);
            error = null;
            object obj;
            if (dict.TryGetValue(key, out obj))
            {
                if (obj is T)
                {
                    value = (T)obj;
                    return true;
                }

                // A key present with a null value fails too, since null is never T; the message
                // then shows an empty type name.
                Type type = null;
                if (obj != null)
                    type = obj.GetType();

                error = string.Format("value with key: {0} has type: {1}. Expected: {2}", key, type, typeof(T));
                return false;
            }
            error = string.Format("Failed to find key: {0}", key);
            return false;
        }

        /// <summary>
        /// Loads a JSON text asset from the game-data resource folder through Unity's
        /// Resources.Load, logs the load and parse times, and parses the text into T. The flags
        /// default to versioned parsing.
        /// </summary>
        public static T FromJsonResouceFile<T>(string resourcePath, bool required = true, OptionFlags jsonParseFlags = OptionFlags.PerformVersioning) where T : class
        {
            string fullPath = FileSystem.PathCombine(FileSystem.GameDataResourcePath, resourcePath);

            DateTime now = DateTime.UtcNow;
            // Resources.Load returns null when no asset is at the path, and the as-cast gives null
            // for an asset that is not a TextAsset; both end with a null result.
            TextAsset textFile = Resources.Load(fullPath) as TextAsset;
            XDebug.Log("Read {0} from disk in {1}", fullPath, DateTime.UtcNow - now);

            string jsonText = null;

            // With required set, a missing file is reported through XDebug.Verify; with required
            // false, a missing file just gives null.
            if (required == true)
            {
                if (XDebug.Verify(textFile != null, "Json resource file " + fullPath + " not found."))
                {
                    // check that the files that are referenced as being in resources will be read
                    VerifyJsonIncludedInServerInstallerScript(FileSystem.PathCombine(Application.dataPath, ".."), fullPath);
                }
            }

            if (textFile != null)
            {
                jsonText = textFile.text;
            }

            T fileContents = null;
            if (jsonText != null)
            {
                DateTime jsonTime = DateTime.UtcNow;
                string error;
                // A parse failure is reported through XDebug.Verify with the error text, but the
                // method still returns whatever Parse left in fileContents.
                XDebug.Verify(Parse(jsonText, out fileContents, out error, jsonParseFlags), "Failed to parse json resource file '{0}' with error '{1}'", resourcePath, error);
                XDebug.Log("Parsed {0} as json {1}", fullPath, DateTime.UtcNow - jsonTime);
            }
            return fileContents;
        }

        private static void VerifyJsonIncludedInServerInstallerScript(string ccgRoot, string filename)
        {
        }

        /////////////////////////////////////////////////////////////////////////////////
        // file generation:
        /////////////////////////////////////////////////////////////////////////////////
        private static bool write(WriteContext context, object obj, Type expectedType)
        {
            // Central writer: appends the JSON for obj to context.strb and returns false on a
            // reported failure. Every container writer calls back into it for each element, so it
            // runs once per value in the tree. A null value is written as null whatever the
            // expected type.
            if (obj == null)
            {
                context.strb.Append("null");
                return true;
            }

            // Dispatch is on the runtime type; expectedType only reaches writeClassOrStruct, where
            // it decides whether a "$type" key is needed.
            Type type = obj.GetType();
            if (type == typeof(bool))
            {
                // Each non-object branch checks that WriteVersion is already cleared, which
                // writeVersion does when the first class or struct is written. A top-level value
                // that is not a class or struct, written with WriteVersion set, fails that check.
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                context.strb.Append((bool)obj ? "true" : "false");
                return true;
            }

            if (type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) ||
                type == typeof(sbyte) || type == typeof(short) || type == typeof(int) ||
                type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                // IConvertible with the invariant culture keeps '.' as the decimal mark on any
                // machine locale, so 1.5f is written as 1.5 and never 1,5.
                string str = ((IConvertible)obj).ToString(CultureInfo.InvariantCulture);
                context.strb.Append(str);
                return true;
            }

            if (type == typeof(long))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                // WriteLongsAsStrings quotes the value, so 42L becomes "42"; otherwise it is a
                // bare number.
                if ((context.options.flags & OptionFlags.WriteLongsAsStrings) != 0)
                    context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", (long)obj);
                else
                {
                    string str = ((long)obj).ToString(CultureInfo.InvariantCulture);
                    context.strb.Append(str);
                }
                return true;
            }

            if (type == typeof(ulong))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                // A ulong is always written as a quoted lowercase hex string, e.g. 255 becomes
                // "0xff"; GUID and DBID below are converted to ulong and written the same way.
                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"0x{0:x}\"", (ulong)obj);
                return true;
            }

            if (type == typeof(GUID))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"0x{0:x}\"", (ulong)(GUID)obj);
                return true;
            }

            if (type == typeof(DBID))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"0x{0:x}\"", (ulong)(DBID)obj);
                return true;
            }

            if (type == typeof(IID))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                // An IID is converted to uint and written as a quoted decimal string.
                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", (uint)(IID)obj);
                return true;
            }

            if (type == typeof(DateTime))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);

                // DateTime becomes a millisecond timestamp through XTime and is written as a bare
                // number; parseDateTime reverses it with XTime.TimestampMillisecondsToDateTime.
                long val = XTime.ToTimestampMilliseconds((DateTime)obj);
                string str = val.ToString(CultureInfo.InvariantCulture);
                context.strb.Append(str);
                return true;
            }

            if (type == typeof(TimeSpan))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                // The "c" format gives [-][d.]hh:mm:ss[.fffffff], so 90 minutes becomes "01:30:00"
                // and one day two hours becomes "1.02:00:00"; parseTimeSpan reads the same format.
                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0:c}\"", (TimeSpan)obj);
                return true;
            }

            // string is tested before the collection branch because string is itself IEnumerable.
            if (type == typeof(string))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                return writeString(context, (string)obj);
            }

            // Enums go to writeEnum, which either writes a name or recurses into this method with
            // the underlying integer.
            if (type.IsEnum)
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                return writeEnum(context, obj);
            }

            // The array's element type becomes the expected type of each item, so items of exactly
            // that type get no "$type" key.
            if (type.IsArray)
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                return writeArray(context, obj, type.GetElementType() ?? typeof(object));
            }

            // Types implementing IJsonCustomSerialize write themselves, and this test comes before
            // the collection tests, so a custom collection type is not written as a list.
            if (typeof(IJsonCustomSerialize).IsAssignableFrom(type))
            {
                XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                return writeCustom(context, obj as IJsonCustomSerialize);
            }

            // Collection order matters. IList<T> is tested before IDictionary, so a type
            // implementing both is written as a list, and HashSet<T> is tested before the general
            // ICollection<T> branch so its items can be sorted.
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                Type genericInterfaceType;

                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(IList<>))) != null)
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    return WriteList(context, obj as System.Collections.IList, genericInterfaceType.GetGenericArguments()[0]);
                }

                // A non-generic IList gives no element type, so each item is written with object
                // as its expected type and every class or struct item gets a "$type" key.
                if (obj is System.Collections.IList)
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    return WriteList(context, obj as System.Collections.IList, typeof(object));
                }

                // Generic dictionaries pass their key and value types on, so
                // WriteGenericDictionary can choose between an object with keys and an array of
                // key/value pairs.
                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(IDictionary<,>))) != null)
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    return WriteGenericDictionary(context, obj as System.Collections.IDictionary,
                        genericInterfaceType.GetGenericArguments()[0], genericInterfaceType.GetGenericArguments()[1]);
                }
                // A non-generic IDictionary is always written as an array of
                // {"key":...,"value":...} pairs, with object as both expected types.
                if (obj is System.Collections.IDictionary)
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    return writeDictionaryAsArray(context, obj as System.Collections.IDictionary, typeof(object), typeof(object));
                }

                // HashSet items are copied into an ArrayList and sorted when the element type
                // implements the non-generic IComparable, so a comparable set always gives the
                // same text whatever its hash order. Items are written with object as expected
                // type.
                if (Reflection.IsGenericType(type, typeof(HashSet<>)))
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    var hashList = new System.Collections.ArrayList();
                    foreach (var item in (System.Collections.IEnumerable)obj)
                        hashList.Add(item);
                    var typ = type.GetGenericArguments()[0];
                    if (Array.FindIndex(typ.GetInterfaces(), (ii) => ii == typeof(IComparable)) >= 0)
                        hashList.Sort();
                    return WriteList(context, hashList, typeof(object));
                }

                // Any other ICollection<T> is written as a list in enumeration order.
                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(ICollection<>))) != null)
                {
                    XDebug.Verify((context.options.flags & OptionFlags.WriteVersion) == 0);
                    return WriteList(context, obj as System.Collections.ICollection, genericInterfaceType.GetGenericArguments()[0]);
                }
            }


            // Whatever remains and is not primitive is written field by field. Primitives that
            // reach this point, such as char, are not handled and fail with "Unhandled type."
            if (type.IsClass || !type.IsPrimitive)
            {
                return writeClassOrStruct(context, obj, expectedType);
            }

            context.Error = "Unhandled type.";
            XDebug.LogWarning(context.Error);
            return false;
        }

        private static bool writeString(WriteContext context, string str)
        {
            context.strb.Append('"');
            escape(context.strb, str);
            context.strb.Append('"');
            return true;
        }

        /// <summary>
        /// With WriteEnumsAsStrings, a non-flags enum is written as its quoted name; [Flags] enums,
        /// and all enums when the flag is off, are written as their underlying number. Example:
        /// Green in enum Color { Red, Green } is "Green" or 1.
        /// </summary>
        private static bool writeEnum(WriteContext context, object obj)
        {
            Type type = obj.GetType();
            if ((context.options.flags & OptionFlags.WriteEnumsAsStrings) != 0 && !Attribute.IsDefined(type, typeof(FlagsAttribute)))
            {
                // Enum.GetName returns null for a value with no declared name, such as (Color)7;
                // then null is written and the whole write fails.
                string str = Enum.GetName(type, obj);
                if (str == null)
                {
                    context.Error = "Non-flags enumeration with invalid value.";
                    context.strb.Append("null");
                    return false;
                }
                context.strb.AppendFormat("\"{0}\"", str);
                return true;
            }
            else
            {
                // Convert.ChangeType turns the boxed enum into a boxed integer of the underlying
                // type, which write then prints through its integer branch.
                Type enumBaseType = Enum.GetUnderlyingType(type);
                return write(context, Convert.ChangeType(obj, enumBaseType), enumBaseType);
            }
        }

        /// <summary>
        /// Delegates to the object's own IJsonCustomSerialize.Write, which receives the whole
        /// WriteContext and appends to its builder directly.
        /// </summary>
        private static bool writeCustom(WriteContext context, IJsonCustomSerialize obj)
        {
            return obj.Write(context);
        }

        /// <summary>
        /// Writes the items comma-separated inside brackets, with the line separator after each
        /// comma. The first failing item stops the array and returns false, leaving a partial array
        /// in the builder.
        /// </summary>
        private static bool writeArray(WriteContext context, object obj, Type expectedValueType)
        {
            int storeIndex;
            // Once the store has been written, an array that is itself a store entry is written as
            // the string "$sitemN" instead of its contents; the same check appears in every
            // container writer.
            if (obj != null && context.storeLookup != null && context.writingStore == 2 && context.storeLookup.TryGetValue(obj, out storeIndex))
            {
                context.strb.AppendFormat("\"$sitem{0}\"", storeIndex);
                return true;
            }

            context.strb.Append('[');

            var array = (Array)obj;
            if (array.Length > 0)
            {
                if (!write(context, array.GetValue(0), expectedValueType))
                    return false;
                for (int i = 1; i < array.Length; ++i)
                {
                    context.strb.Append(',');
                    context.strb.Append(context.options.lineSeparator);
                    if (!write(context, array.GetValue(i), expectedValueType))
                        return false;
                }
            }

            context.strb.Append(']');
            return true;
        }

        /// <summary>
        /// Public, taking the same WriteContext that IJsonCustomSerialize.Write receives; a null
        /// list is written as [].
        /// </summary>
        public static bool WriteList(WriteContext context, System.Collections.IEnumerable list, Type expectedValueType)
        {
            int storeIndex;
            if (list != null && context.storeLookup != null && context.writingStore == 2 && context.storeLookup.TryGetValue(list, out storeIndex))
            {
                context.strb.AppendFormat("\"$sitem{0}\"", storeIndex);
                return true;
            }

            // count only decides whether a comma and line separator go before the item.
            int count = 0;
            context.strb.Append('[');
            if (list != null)
                foreach (object item in list)
                {
                    if (count == 0)
                    {
                        write(context, item, expectedValueType);
                    }
                    else
                    {
                        context.strb.Append(',');
                        context.strb.Append(context.options.lineSeparator);
                        write(context, item, expectedValueType);
                    }

                    count++;
                }
            context.strb.Append(']');
            return true;
        }

        /// <summary>
        /// Key types that can be written as a JSON object key string: non-pointer primitives,
        /// enums, string, GUID, IID, DBID and XVersion. Any other key type makes a dictionary use
        /// the pair-array form, on both write and read.
        /// </summary>
        private static bool isKeySimple(Type keytype)
        {
            if ((keytype.IsPrimitive && !keytype.IsPointer) || keytype.IsEnum || keytype == typeof(string) || keytype == typeof(GUID) || keytype == typeof(IID) || keytype == typeof(DBID) || keytype == typeof(XVersion))
                return true;
            return false;
        }

        /// <summary>
        /// Writes a dictionary with simple keys as a JSON object whose entries are sorted by key,
        /// so equal dictionaries give equal text; a null dictionary is written as null.
        /// </summary>
        public static bool WriteGenericDictionary(WriteContext context, System.Collections.IDictionary dict, Type keyType, Type valueType)
        {
            if (!isKeySimple(keyType))
                return writeDictionaryAsArray(context, dict, keyType, valueType);

            if (dict != null)
            {
                int storeIndex;
                if (dict != null && context.storeLookup != null && context.writingStore == 2 && context.storeLookup.TryGetValue(dict, out storeIndex))
                {
                    context.strb.AppendFormat("\"$sitem{0}\"", storeIndex);
                    return true;
                }

                bool firstItem = true;
                context.strb.Append('{');

                // add all entries to list and sort them.
                List<System.Collections.DictionaryEntry> list = new List<System.Collections.DictionaryEntry>(dict.Count);
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    list.Add(entry);
                }
                // Sorting uses Comparer.Default, so the keys must be comparable. Otherwise an
                // exception is thrown, which ends in the Write catch that logs it and returns
                // null.
                list.Sort(DictionaryEntryCompare);

                // write the sorted dictionary
                foreach (System.Collections.DictionaryEntry entry in list)
                {
                    if (!firstItem)
                    {
                        context.strb.Append(',');
                        context.strb.Append(context.options.lineSeparator);
                    }
                    firstItem = false;
                    // Keys always go through writeGenericKey and come out as strings, so an int
                    // key 5 appears as "5"; a null key stops the write.
                    if (!writeGenericKey(context, entry.Key))
                        return false;
                    context.strb.Append(':');

                    // A null value is written as null directly, without calling write.
                    if (entry.Value == null)
                        context.strb.Append("null");
                    else
                    {
                        if (!write(context, entry.Value, valueType))
                            return false;
                    }
                }
                context.strb.Append('}');
            }
            else
                context.strb.Append("null");
            return true;
        }

        // order dictionary by key
        private static int DictionaryEntryCompare(System.Collections.DictionaryEntry a, System.Collections.DictionaryEntry b)
        {
            return System.Collections.Comparer.Default.Compare(a.Key, b.Key);
        }

        /// <summary>
        /// Writes one dictionary key as a quoted string. String keys are escaped, GUID keys use the
        /// same hex form as values and IID keys a decimal. Enum keys are a name or underlying
        /// number by the same rule as writeEnum, and any other key is its invariant ToString in
        /// quotes.
        /// </summary>
        private static bool writeGenericKey(WriteContext context, object key)
        {
            Type type;
            if (key == null)
            {
                context.Error = "Null key in dictionary";
                return false;
            }

            type = key.GetType();
            if (type == typeof(string))
                return writeString(context, (string)key);

            if (type == typeof(GUID))
            {
                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"0x{0:x}\"", (ulong)(GUID)key);
                return true;
            }

            if (type == typeof(IID))
            {
                context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", (uint)(IID)key);
                return true;
            }

            if (type.IsEnum)
            {
                if ((context.options.flags & OptionFlags.WriteEnumsAsStrings) != 0 && !Attribute.IsDefined(type, typeof(FlagsAttribute)))
                {
                    string str = Enum.GetName(type, key);
                    if (str == null)
                    {
                        context.Error = "Enum key in dictionary with invalid value";
                        return false;
                    }

                    context.strb.AppendFormat("\"{0}\"", str);
                }
                else
                {
                    // Example: key (Color)1 without WriteEnumsAsStrings becomes "1".
                    var convertedenum = Convert.ChangeType(key, Enum.GetUnderlyingType(type));
                    context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", convertedenum);
                }
                return true;
            }

            // Fallback formatting: an int key 5 becomes "5" and a ulong key 255 becomes "255",
            // unlike ulong values, which are written in hex.
            context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\"", key);
            return true;
        }

        /// <summary>
        /// Pair-array form for dictionaries whose keys cannot be JSON object keys. Each entry
        /// becomes {"key":k, "value":v}, with k and v written by write against the given key and
        /// value types, in the dictionary's own enumeration order.
        /// </summary>
        private static bool writeDictionaryAsArray(WriteContext context, System.Collections.IDictionary dict, Type keyType, Type valueType)
        {
            if (dict != null)
            {
                int storeIndex;
                if (dict != null && context.storeLookup != null && context.writingStore == 2 && context.storeLookup.TryGetValue(dict, out storeIndex))
                {
                    context.strb.AppendFormat("\"$sitem{0}\"", storeIndex);
                    return true;
                }

                bool firstItem = true;
                context.strb.Append('[');

                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    if (!firstItem)
                    {
                        context.strb.Append(',');
                        context.strb.Append(context.options.lineSeparator);
                    }

                    firstItem = false;

                    context.strb.Append("{\"key\":");
                    if (!write(context, entry.Key, keyType))
                        return false;
                    context.strb.Append(", \"value\":");
                    if (!write(context, entry.Value, valueType))
                        return false;
                    context.strb.Append("}");
                }
                context.strb.Append(']');
            }
            return true;
        }

        /// <summary>
        /// Writes "$version" with XVersion.Current only if WriteVersion is still set, then clears
        /// the flag, so in a nested tree only the outermost class or struct carries a version.
        /// </summary>
        private static bool writeVersion(WriteContext context)
        {
            if ((context.options.flags & OptionFlags.WriteVersion) == 0)
                return false;
            context.options.flags &= ~OptionFlags.WriteVersion;
            context.strb.AppendFormat(CultureInfo.InvariantCulture, "\"$version\":{0}", XVersion.Current);
            return true;
        }

        /// <summary>
        /// Writes a class or struct as a JSON object. It runs the OnBeforeJsonSerialize hook,
        /// writes a store reference if the object is a store entry, and otherwise writes the meta
        /// keys in fixed order ($version, $store, $type) before the fields. firstField tracks
        /// whether a comma is needed before the next key.
        /// </summary>
        private static bool writeClassOrStruct(WriteContext context, object obj, Type expectedType)
        {
            // requestor can prepare the object before serialization using IJsonSerializeReceiver.OnBeforeJsonSerialize
            var receiver = obj as IJsonSerializeReceiver;
            // The hook runs before the store check, so it also runs for objects that end up
            // written only as a "$sitemN" reference.
            if (receiver != null)
                receiver.OnBeforeJsonSerialize(context.options.flags);

            int storeIndex;
            if (((context.writingStore == 2) && (context.storeLookup != null) && (context.storeLookup.TryGetValue(obj, out storeIndex))))
            {
                context.strb.AppendFormat("\"$sitem{0}\"", storeIndex);
                return true;
            }

            context.strb.Append('{');

            var fields = Reflection.GetFieldInfo(obj.GetType());
            var firstField = true;
            var objtype = obj.GetType();

            //version must be the first field written
            if (writeVersion(context))
                firstField = false;

            //store must be the second field written
            if (context.writingStore == 0 && writeObjectStore(context, firstField))
                firstField = false;

            // Example: Write<Animal>(dog) writes "$type" with the namespace-qualified name from
            // Type.ToString, because the runtime type differs from the expected one, while
            // Write(dog) writes no "$type". The reader's getType must be able to resolve that
            // name.
            if (objtype != expectedType)
            {
                if (!firstField)
                {
                    context.strb.Append(',');
                    context.strb.Append(context.options.lineSeparator);
                }

                context.strb.AppendFormat("\"$type\":\"{0}\"", objtype.ToString());
                firstField = false;
            }

            // loop over all fields
            var fieldValues = new List<Reflection.ExFieldInfo>(fields.Values);
            // WriteKeysSorted orders the fields by name with string.CompareTo, which is
            // culture-sensitive; without it, fields come out in the enumeration order of the
            // dictionary returned by Reflection.GetFieldInfo.
            if ((context.options.flags & OptionFlags.WriteKeysSorted) != 0)
                fieldValues.Sort((k1, k2) => { return k1.FI.Name.CompareTo(k2.FI.Name); });

            foreach(var ef in fieldValues)
            {
                // don't export certain types of fields...
                var excluded = ef.Obsolete;
                // Obsolete fields are always skipped; DoNotTransmit and DoNotPersist fields are
                // skipped only when the matching Transmit or Persistence flag is set.
                excluded |= context.Transmit && ef.DoNotTransmit;
                excluded |= context.Persistence && ef.DoNotPersist;
                if ((excluded))
                    continue;

                // don't export null fields
                var fieldValue = ef.FI.GetValue(obj);
                // Null-valued fields are left out entirely. When reading, a field with no key
                // keeps whatever value the freshly created instance had.
                if (fieldValue == null)
                    continue;

                // OmitIfDefault fields are left out when their value Equals the field's recorded
                // default, e.g. an int field whose default is 0 and that holds 0.
                if (ef.OmitIfDefault && fieldValue.Equals(ef.DefaultValue))
                    continue;

                if (firstField)
                {
                    context.strb.Append('"');
                    firstField = false;
                }
                else
                {
                    context.strb.Append(',');
                    context.strb.Append(context.options.lineSeparator);
                    context.strb.Append('"');
                }

                // write the field as 
                context.strb.Append(ef.FI.Name);
                context.strb.Append("\":");
                // Password fields are written as the string "*" unless DoNotMask is set, so output
                // written with LogFlags hides them.
                if (context.DoNotMask || !ef.PasswordField)
				{
					if (!write(context, fieldValue, ef.FI.FieldType))
						return false;
				}
				else
				{
					context.strb.Append("\"*\"");
				}
			}

            context.strb.Append('}');
            return true;
        }

        /// <summary>
        /// Writes the "$store" array once, as the second meta key of the first class or struct
        /// reached. Each entry is {"$type":name,"$obj":value}, with the value written against its
        /// own runtime type, so it carries no inner "$type". Entries are separated by ",\n"
        /// whatever NewLineSeparator says.
        /// </summary>
        private static bool writeObjectStore(WriteContext context, bool first)
        {
            if (context.store == null || context.writingStore != 0)
                return false;

            if (!first)
            {
                context.strb.Append(',');
                context.strb.Append(context.options.lineSeparator);
            }

            // While writingStore is 1, entries and everything inside them are written in full;
            // setting it to 2 afterwards turns references on for the rest of the document.
            context.writingStore = 1;
            context.strb.Append("\"$store\":[");
            var firstItem = true;
            foreach (var obj in context.store)
            {
                if (!firstItem)
                    context.strb.Append(",\n");
                context.strb.AppendFormat("{{\"$type\":\"{0}\",", obj.GetType().ToString());
                context.strb.AppendFormat("\"$obj\":");
                write(context, obj, obj.GetType());
                context.strb.Append("}");
                firstItem = false;
            }

            context.strb.Append("]\n");

            context.writingStore = 2;

            return true;
        }

        /////////////////////////////////////////////////////////////////////////////////
        // file parsing:
        /////////////////////////////////////////////////////////////////////////////////
        private static bool parseValueBool(ReadContext context, out object obj)
        {
            // Accepts true/false, 1/0, or a quoted string equal to any of those ignoring case,
            // such as "TRUE" or "0"; anything else fails with "Expected bool".
            if (JsonUtil.GetToken(context, "true") || JsonUtil.GetToken(context, "1"))
            {
                obj = true;
                return true;
            }

            if (JsonUtil.GetToken(context, "false") || JsonUtil.GetToken(context, "0"))
            {
                obj = false;
                return true;
            }

            string str = JsonUtil.GetString(context);
            if (str != null)
            {
                if (String.Compare(str, "1", true) == 0 || String.Compare(str, "true", true) == 0)
                {
                    obj = true;
                    return true;
                }

                if (String.Compare(str, "0", true) == 0 || String.Compare(str, "false", true) == 0)
                {
                    obj = false;
                    return true;
                }
            }

            context.error = string.Format("Expected bool  {0}.", JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            obj = null;
            return false;
        }

        /// <summary>
        /// The unsigned small types are read through JsonUtil.ParseUlong and then range-checked, so
        /// 256 fails for byte with "Byte value out of range". The signed types below use ParseLong
        /// and check both ends.
        /// </summary>
        private static bool parseValueByte(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            if (val > byte.MaxValue)
            {
                context.error = string.Format("Byte value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (byte)val;
            return true;
        }

        private static bool parseValueSbyte(ReadContext context, out object obj)
        {
            long val;

            if (!JsonUtil.ParseLong(context, out val))
            {
                obj = null;
                return false;
            }

            // Example: -129 and 128 are both rejected for sbyte.
            if (val < sbyte.MinValue || val > sbyte.MaxValue)
            {
                context.error = string.Format("Sbyte value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (sbyte)val;
            return true;
        }

        private static bool parseValueUshort(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            // Range check: 65536 is the first value rejected for ushort.
            if (val > ushort.MaxValue)
            {
                context.error = string.Format("Ushort value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (ushort)val;
            return true;
        }

        private static bool parseValueShort(ReadContext context, out object obj)
        {
            long val;

            if (!JsonUtil.ParseLong(context, out val))
            {
                obj = null;
                return false;
            }

            // Range check: -32769 and 32768 are rejected for short.
            if (val < short.MinValue || val > short.MaxValue)
            {
                context.error = string.Format("Short value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (short)val;
            return true;
        }

        private static bool parseValueUint(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            // Range check: any value above 4294967295 is rejected for uint.
            if (val > uint.MaxValue)
            {
                context.error = string.Format("Uint value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (uint)val;
            return true;
        }

        private static bool parseValueInt(ReadContext context, out object obj)
        {
            long val;

            if (!JsonUtil.ParseLong(context, out val))
            {
                obj = null;
                return false;
            }

            // Range check against the int limits, so 2147483648 is rejected after ParseLong has
            // read it.
            if (val < int.MinValue || val > int.MaxValue)
            {
                context.error = string.Format("Int value out of range  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = (int)val;
            return true;
        }

        /// <summary>
        /// ulong and long need no range check because the JsonUtil parsers already produce that
        /// width.
        /// </summary>
        private static bool parseValueUlong(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            obj = val;
            return true;
        }

        private static bool parseValueLong(ReadContext context, out object obj)
        {
            long val;

            if (!JsonUtil.ParseLong(context, out val))
            {
                obj = null;
                return false;
            }

            obj = val;
            return true;
        }

        /// <summary>
        /// A GUID is read as an unsigned number and wrapped.
        /// </summary>
        private static bool parseValueGuid(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            obj = new GUID(val);
            return true;
        }

        /// <summary>
        /// A DBID is accepted either as a bare unsigned number or in the object form {"value":n};
        /// each step of the object form reports "Error parsing DBID" on a mismatch.
        /// </summary>
        private static bool parseValueDbid(ReadContext context, out object obj)
        {
            ulong val;

            if (JsonUtil.GetChar(context, '{'))
            {
                if (!JsonUtil.GetToken(context, "\"value\":"))
                {
                    context.error = string.Format("Error parsing DBID {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }

                if (!JsonUtil.ParseUlong(context, out val))
                {
                    context.error = string.Format("Error parsing DBID {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }

                if (!JsonUtil.GetChar(context, '}'))
                {
                    context.error = string.Format("Error parsing DBID {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }
            }
            else if (!JsonUtil.ParseUlong(context, out val))
            {
                context.error = string.Format("Error parsing DBID {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = new DBID(val);
            return true;
        }

        private static bool parseValueXVersion(ReadContext context, out object obj)
        {
            int ret;
            var isint = parseValueXVersion(context, out ret);
            obj = ret; // do this because we need to return Int32 not XVersion
            return isint;
        }

        /// <summary>
        /// Maps the known dotted version strings to ordinals in the listed order, "000.000.000" to
        /// 0 up to "000.001.000" to 3. An unknown string fails Verify and gives XVersion.Invalid,
        /// while a non-string value is read as a plain int version.
        /// </summary>
        private static bool parseValueXVersion(ReadContext context, out int obj)
        {
            string str = JsonUtil.GetString(context);

            if (str != null)
            {
                switch (str)
                {
                    case "000.000.000":
                        obj = 0;
                        return true;
                    case "000.000.001":
                        obj = 1;
                        return true;
                    case "000.000.002":
                        obj = 2;
                        return true;
                    case "000.001.000":
                        obj = 3;
                        return true;
                    default:
                        XDebug.Verify(false, "Unknown version string: {0}", str);
                        obj = XVersion.Invalid;
                        return false;
                }
            }

            // No string was present, so the version is read as an int; "$version":2 gives 2.
            obj = 0;
            object intValue;
            if (parseValueInt(context, out intValue) && intValue is int)
            {
                obj = (int)intValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An IID is read as an unsigned number and narrowed to uint.
        /// </summary>
        private static bool parseValueIid(ReadContext context, out object obj)
        {
            ulong val;

            if (!JsonUtil.ParseUlong(context, out val))
            {
                obj = null;
                return false;
            }

            obj = new IID((uint)val);
            return true;
        }

        /// <summary>
        /// Reverses the DateTime writer: a signed millisecond timestamp converted back by XTime.
        /// </summary>
        private static bool parseDateTime(ReadContext context, out object obj)
        {
            long val;

            if (!JsonUtil.ParseLong(context, out val))
            {
                obj = null;
                return false;
            }

            obj = XTime.TimestampMillisecondsToDateTime(val);
            return true;
        }

        /// <summary>
        /// Expects a quoted "c"-format string such as "01:30:00"; a missing string or another
        /// format returns false.
        /// </summary>
        private static bool parseTimeSpan(ReadContext context, out object obj)
        {
            TimeSpan val;

            if (!TimeSpan.TryParseExact(JsonUtil.GetString(context), "c", CultureInfo.InvariantCulture, out val))
            {
                obj = null;
                return false;
            }

            obj = val;
            return true;
        }

        /// <summary>
        /// Shared number reader for float and double. It takes the text from
        /// JsonUtil.GetTokenOrInsideString and strips one leading minus. A 0x prefix marks an
        /// integer written in hex; otherwise the text is a decimal with optional exponent and
        /// thousands separators. The sign is applied at the end.
        /// </summary>
        private static bool parseValueDouble(ReadContext context, out double value)
        {
            string str = JsonUtil.GetTokenOrInsideString(context);
            if (str == null)
            {
                context.error = string.Format("Expected floating point value  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                value = 0;
                return false;
            }

            bool neg = false;
            if (str.Length > 0 && str[0] == '-')
            {
                neg = true;
                str = str.Substring(1);
            }
            value = 0.0;

            // Example: "-0x10" loses its sign and prefix, parses as 16 and becomes -16.0; the
            // prefix test ignores case, so "0X10" is accepted too.
            if (String.Compare("0x", 0, str, 0, 2, true) == 0)
            {
                ulong hexVal;
                if (!UInt64.TryParse(str.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexVal))
                {
                    context.error = string.Format("Expected hexadecimal floating-point value  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return false;
                }
                value = hexVal;
            }
            else
            {
                // Example: "1,234.5" parses as 1234.5 because AllowThousands accepts the comma,
                // and "2.5e3" parses as 2500.
                const NumberStyles floatStyles = NumberStyles.Float | NumberStyles.AllowThousands;
                if (!Double.TryParse(str, floatStyles, CultureInfo.InvariantCulture, out value))
                {
                    context.error = string.Format("Expected floating-point value  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }

            if (neg)
                value = -value;
            return true;
        }

        private static bool parseValueSingle(ReadContext context, out object obj)
        {
            double doubleVal;

            if (!parseValueDouble(context, out doubleVal))
            {
                obj = null;
                return false;
            }

            // The double is narrowed to float after parsing, so float range and precision apply.
            obj = (float)doubleVal;
            return true;
        }

        private static bool parseValueDouble(ReadContext context, out object obj)
        {
            double doubleVal;

            if (!parseValueDouble(context, out doubleVal))
            {
                obj = null;
                return false;
            }

            obj = doubleVal;
            return true;
        }

        /// <summary>
        /// NumberStyles.Number allows a sign, thousands separators and a decimal point but no
        /// exponent, so "1,234.50" parses and "1e3" fails.
        /// </summary>
        private static bool parseValueDecimal(ReadContext context, out object obj)
        {
            string str = JsonUtil.GetTokenOrInsideString(context);
            decimal decimalVal;

            if (str == null || !Decimal.TryParse(str, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalVal))
            {
                obj = null;
                return false;
            }

            obj = decimalVal;
            return true;
        }

        /// <summary>
        /// A literal null gives a null string and success; otherwise JsonUtil.GetString must
        /// produce a string, or the parse fails with "Expected string value".
        /// </summary>
        private static bool parseValueString(ReadContext context, out object obj)
        {
            if (JsonUtil.GetToken(context, "null"))
            {
                obj = null;
                return true;
            }

            string str = JsonUtil.GetString(context);

            if (str == null)
            {
                context.error = string.Format("Expected string value  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }

            obj = str;
            return true;
        }

        /// <summary>
        /// Converts a long to the enum's underlying integer type so that Enum.IsDefined and
        /// Enum.ToObject get a value of the exact type; it returns null only if the underlying type
        /// matches none of the eight integer types.
        /// </summary>
        private static object convertLongToUnderlyingType(Type type, long value)
        {
            Type underlyingType = Enum.GetUnderlyingType(type);

            if (underlyingType == typeof(byte)) return (byte)value;
            if (underlyingType == typeof(sbyte)) return (sbyte)value;
            if (underlyingType == typeof(short)) return (short)value;
            if (underlyingType == typeof(ushort)) return (ushort)value;
            if (underlyingType == typeof(int)) return (int)value;
            if (underlyingType == typeof(uint)) return (uint)value;
            if (underlyingType == typeof(long)) return value;
            if (underlyingType == typeof(ulong)) return (ulong)value;

            return null;
        }

        /// <summary>
        /// Adds one flag token to value: a declared member name ORs in that member's constant, an
        /// integer literal ORs in itself, and anything else fails with "Unrecognized enum value".
        /// </summary>
        private static bool parseValueEnumFlag(ReadContext context, Dictionary<string, Reflection.ExFieldInfo> db, string tok, ref long value)
        {
            if (db.ContainsKey(tok))
            {
                value |= (long)Convert.ChangeType(db[tok].FI.GetRawConstantValue(), typeof(long));
                return true;
            }

            long otherLong;
            if (Int64.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out otherLong))
            {
                value |= otherLong;
                return true;
            }

            context.error = string.Format("Unrecognized enum value '{0}'  {1}.", tok, JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return false;
        }

        /// <summary>
        /// Reads a [Flags] enum as one or more pieces joined by '|' outside strings, each either a
        /// quoted string, itself split on '|', or a bare token. Example with A = 1 and B = 4: "A|B"
        /// and "A"|"B" both give 5.
        /// </summary>
        private static bool parseValueEnumFlags(ReadContext context, Type type, out object obj)
        {
            Dictionary<string, Reflection.ExFieldInfo> db = Reflection.GetFieldInfo(type);
            long value = 0;

            do
            {
                string str = JsonUtil.GetString(context);
                if (str == null)
                {
                    if (context.error != null)
                    {
                        obj = null;
                        return false;
                    }

                    // Not a string: if GetString left an error that failure is passed up;
                    // otherwise a bare token is read, and no token means no value was present.
                    string tok = JsonUtil.GetToken(context);
                    if (tok == null)
                    {
                        context.error = string.Format("Expected enum flag value {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!parseValueEnumFlag(context, db, tok, ref value))
                    {
                        context.error = string.Format("Unrecognized enum flag value {0}.", tok);
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }
                }
                else
                {
                    // Splits the quoted text on '|', skipping whitespace after each name, so "A |
                    // B" works; any other character between names fails with "Expected '|'".
                    int offset = 0;
                    string tok = JsonUtil.GetToken(str, ref offset);

                    while (tok != null)
                    {
                        if (!parseValueEnumFlag(context, db, tok, ref value))
                        {
                            obj = null;
                            return false;
                        }

                        JsonUtil.SkipWhitespace(str, ref offset);
                        if (offset >= str.Length)
                            break;

                        if (str[offset] != '|')
                        {
                            context.error = string.Format("Expected '|' in flags enum  {0}.", JsonUtil.GetErrorLine(context));
                            XDebug.LogWarning(context.error);
                            obj = null;
                            return false;
                        }
                        offset++;

                        tok = JsonUtil.GetToken(str, ref offset);
                    }
                }
            } while (JsonUtil.GetChar(context, '|'));

            // The accumulated bits are narrowed to the underlying type before Enum.ToObject, so
            // bits from integer tokens that match no member are kept.
            obj = Enum.ToObject(type, convertLongToUnderlyingType(type, value));
            return true;
        }
        /// <summary>
        /// Creates a default instance of the custom type and lets its IJsonCustomSerialize.Parse
        /// read from the current position. If no instance can be created, the Verify check fails
        /// and false is returned.
        /// </summary>
        private static bool parseCustom(ReadContext context, Type type, out object obj)
        {
            obj = Reflection.CreateInstance(type);
            IJsonCustomSerialize customParser = obj as IJsonCustomSerialize;
            if (!XDebug.Verify(customParser != null))
            {
                obj = null;
                return false;
            }
            return customParser.Parse(context);
        }
        /// <summary>
        /// Reads a non-flags enum from a name or an integer: "Green" and 1 both give Color.Green,
        /// while 7 fails because no member has that value. [Flags] enums go to parseValueEnumFlags.
        /// </summary>
        private static bool parseValueEnum(ReadContext context, Type type, out object obj)
        {
            bool flags;
            if (!context.isEnumFlags.TryGetValue(type, out flags))
            {
                flags = Attribute.IsDefined(type, typeof(FlagsAttribute));
                context.isEnumFlags[type] = flags;
            }

            if (flags)
            {
                return parseValueEnumFlags(context, type, out obj);
            }

            Dictionary<string, Reflection.ExFieldInfo> db = Reflection.GetFieldInfo(type);
            string str = JsonUtil.GetTokenOrInsideString(context);

            // Empty or missing text gives the enum's default value from Reflection.CreateInstance
            // instead of an error.
            if (String.IsNullOrEmpty(str))
            {
                // null enums handled as defaults
                obj = Reflection.CreateInstance(type);
                return obj != null;
            }

            if (db.ContainsKey(str))
            {
                obj = Enum.ToObject(type, db[str].FI.GetRawConstantValue());
                return true;
            }

            long value;
            // The integer is converted to the underlying type before Enum.IsDefined, which needs a
            // value of exactly that type.
            if (Int64.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                object obj2 = convertLongToUnderlyingType(type, value);
                if (Enum.IsDefined(type, obj2))
                {
                    obj = Enum.ToObject(type, value);
                    return true;
                }
            }

            context.error = string.Format("Unrecognized enum value '{0}' of type '{1}'  {2}.", str, type.ToString(), JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            obj = null;
            return false;
        }

        /// <summary>
        /// Parses a JSON array into an array of the element type, and null gives a null array.
        /// Elements are first collected in a List&lt;object&gt;, because the length is only known
        /// at the closing bracket.
        /// </summary>
        public static bool ParseArray(ReadContext context, Type type, out object obj)
        {
            if (JsonUtil.GetToken(context, "null"))
            {
                obj = null;
                return true;
            }

            if (!JsonUtil.GetChar(context, '['))
            {
                context.error = string.Format("Missing '[' while parsing array  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }
            obj = null;
            List<object> list = new List<object>();

            if (!JsonUtil.GetChar(context, ']'))
            {
                int count = 0;
                do
                {
                    object objElement;
                    if (!parseValue(context, type.GetElementType(), out objElement))
                    {
                        context.error = string.Format("Error parsing array element  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    list.Add(objElement);
                    count++;
                } while (JsonUtil.GetChar(context, ','));

                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Missing ']' while parsing array  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }

            // With no elements obj stays null, so [] reads back as null, not as a zero-length
            // array.
            if (list.Count > 0)
            {
                Array array = Array.CreateInstance(type.GetElementType(), list.Count);
                obj = array;
                for (int i = 0; i < list.Count; ++i)
                    array.SetValue(list[i], i);
            }
            return true;
        }

        /// <summary>
        /// Delegate shape used to bind ICollection&lt;T&gt;.Add on a concrete collection when T is
        /// only known at runtime.
        /// </summary>
        private delegate void CollectionAdd<T>(T element);

        /// <summary>
        /// Parses a JSON array into a collection reached only through ICollection&lt;T&gt;, such as
        /// HashSet&lt;T&gt;. The instance is created first; then each element is parsed as T and
        /// added through a delegate bound to the interface's Add method.
        /// </summary>
        private static bool parseGenericCollection(ReadContext context, Type type, Type interfaceType, out object obj)
        {
            obj = null;
            if (JsonUtil.GetToken(context, "null"))
                return true;

            if (!JsonUtil.GetChar(context, '['))
            {
                context.error = string.Format("Missing '[' while parsing list  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            obj = Reflection.CreateInstance(type);
            if (obj == null)
                return false;

            if (!JsonUtil.GetChar(context, ']'))
            {
                Type genericArg = interfaceType.GetGenericArguments()[0];
                var genericAdd = interfaceType.GetMethod("Add");
                // MakeGenericType closes CollectionAdd<> over T and CreateDelegate binds it to
                // obj; DynamicInvoke then calls Add per element, so the collection's own Add rules
                // apply, e.g. a HashSet<T> keeps one copy of a duplicate.
                var fd = System.Delegate.CreateDelegate(typeof(CollectionAdd<>).MakeGenericType(interfaceType.GetGenericArguments()), obj, genericAdd);

                do
                {
                    object objElement;
                    if (!parseValue(context, genericArg, out objElement))
                    {
                        obj = null;
                        return false;
                    }
                    fd.DynamicInvoke(objElement);
                } while (JsonUtil.GetChar(context, ','));

                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Missing ']' while parsing list  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }
            }

            // OnAfterJsonDeserialize runs once the collection is complete, also for an empty [].
            tryCallJsonSerializeReceiver(obj, context.options.flags);
            return true;
        }

        /// <summary>
        /// Parses a JSON array into an IList&lt;T&gt; implementation by creating it and adding each
        /// element through the non-generic IList.Add. The concrete type must therefore also
        /// implement System.Collections.IList, as List&lt;T&gt; does.
        /// </summary>
        private static bool parseGenericList(ReadContext context, Type type, Type interfaceType, out object obj)
        {
            obj = null;

            if (JsonUtil.GetToken(context, "null"))
                return true;

            Type elementType = interfaceType.GetGenericArguments()[0];
            if (!JsonUtil.GetChar(context, '['))
            {
                context.error = string.Format("Missing '[' while parsing list  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            obj = Reflection.CreateInstance(type);
            if (obj == null)
                return false;

            if (!JsonUtil.GetChar(context, ']'))
            {
                do
                {
                    object objElement;
                    if (!parseValue(context, elementType, out objElement))
                    {
                        obj = null;
                        return false;
                    }
                    ((System.Collections.IList)obj).Add(objElement);
                } while (JsonUtil.GetChar(context, ','));

                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Missing ']' while parsing list  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }
            }
            tryCallJsonSerializeReceiver(obj, context.options.flags);
            return true;
        }

        /// <summary>
        /// Parses a dictionary written either as a JSON object (simple key types) or as the pair
        /// array. When the key type is not simple, or the text does not start with '{', it falls
        /// back to parseDictionaryAsArray, so both writer forms read back.
        /// </summary>
        public static bool ParseGenericDictionary(ReadContext context, Type type, Type interfaceType, out object obj)
        {
            obj = null;
            if (JsonUtil.GetToken(context, "null"))
                return true;

            Type keyType = interfaceType.GetGenericArguments()[0];
            if (!isKeySimple(keyType))
            {
                return parseDictionaryAsArray(context, type, out obj);
            }
            Type valueType = interfaceType.GetGenericArguments()[1];

            if (!JsonUtil.GetChar(context, '{'))
            {
                return parseDictionaryAsArray(context, type, out obj);
            }

            obj = Reflection.CreateInstance(type);
            if (obj == null)
                return false;

            if (!JsonUtil.GetChar(context, '}'))
            {
                do
                {
                    object objkey;
                    if (!parseValue(context, keyType, out objkey))
                    {
                        context.error = string.Format("Missing key while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ':'))
                    {
                        context.error = string.Format("Missing ':' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    object objValue;
                    if (!parseValue(context, valueType, out objValue))
                    {
                        context.error = string.Format("Missing value while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    System.Collections.IDictionary dict = (System.Collections.IDictionary)obj;
                    // A repeated key keeps the first value and records the problem in
                    // context.error without failing the parse.
                    if (dict.Contains(objkey))
                    {
                        context.error = string.Format("Duplicate key [{0}] while parsing dictionary  {1}.", objkey.ToString(), JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                    }
                    else
                        dict.Add(objkey, objValue);
                } while (JsonUtil.GetChar(context, ','));

                if (!JsonUtil.GetChar(context, '}'))
                {
                    context.error = string.Format("Missing '}}' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }
            }

            tryCallJsonSerializeReceiver(obj, context.options.flags);
            return true;
        }

        /// <summary>
        /// Reads the {"key":k, "value":v} array form. Key and value types come from the concrete
        /// type's own generic arguments, so the type must itself be a two-argument generic such as
        /// Dictionary&lt;K,V&gt;.
        /// </summary>
        private static bool parseDictionaryAsArray(ReadContext context, Type type, out object obj)
        {
            obj = null;

            if (JsonUtil.GetToken(context, "null"))
                return true;

            Type keyType = type.GetGenericArguments()[0];
            Type valueType = type.GetGenericArguments()[1];

            if (!JsonUtil.GetChar(context, '['))
            {
                context.error = string.Format("Missing '[' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            obj = Reflection.CreateInstance(type);
            if (obj == null)
                return false;

            if (!JsonUtil.GetChar(context, ']'))
            {
                do
                {
                    // An element that does not start with '{' ends the loop, and then the closing
                    // ']' is required.
                    if (!JsonUtil.GetChar(context, '{'))
                        break;

                    if (!JsonUtil.GetToken(context, "\"key\""))
                    {
                        context.error = string.Format("Missing '\"key\"' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ':'))
                    {
                        context.error = string.Format("Missing ':' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    object objkey;
                    if (!parseValue(context, keyType, out objkey))
                    {
                        context.error = string.Format("Missing key value while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ','))
                    {
                        context.error = string.Format("Missing ',' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!JsonUtil.GetToken(context, "\"value\""))
                    {
                        context.error = string.Format("Missing '\"value\"' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ':'))
                    {
                        context.error = string.Format("Missing ':' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    object objValue;
                    if (!parseValue(context, valueType, out objValue))
                    {
                        context.error = string.Format("Missing value while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }

                    System.Collections.IDictionary dict = (System.Collections.IDictionary)obj;

                    // As in the object form, a repeated key keeps the first value and only records
                    // the error.
                    if (dict.Contains(objkey))
                    {
                        context.error = string.Format("Duplicate key [{0}] while parsing dictionary  {1}.", objkey.ToString(), JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                    }
                    else
                        dict.Add(objkey, objValue);

                    if (!JsonUtil.GetChar(context, '}'))
                    {
                        context.error = string.Format("Missing '}}' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        obj = null;
                        return false;
                    }
                } while (JsonUtil.GetChar(context, ','));


                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Missing ']' while parsing dictionary  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    obj = null;
                    return false;
                }
            }

            tryCallJsonSerializeReceiver(obj, context.options.flags);
            return true;
        }

        /// <summary>
        /// Returns HashSet&lt;T&gt; closed over the type's single generic argument when that set
        /// type can hold the given type: HashSet&lt;int&gt; for HashSet&lt;int&gt;, and null for
        /// List&lt;int&gt; or for types with zero or two arguments.
        /// </summary>
        private static Type canParseAsHashSet(Type type)
        {
            Type[] arr = type.GetGenericArguments();
            if (arr != null && arr.Length == 1)
            {
                Type hashType = typeof(HashSet<>).MakeGenericType(arr);
                if (hashType.IsAssignableFrom(type))
                {
                    return hashType;
                }
            }
            return null;
        }

        /// <summary>
        /// Central reader: chooses a parser from the expected type, not from the JSON text. The
        /// exceptions are a "$sitem" reference, which is resolved against the store first, and
        /// object, which goes to parseUnknownValue. The order follows write: scalars, identifiers,
        /// custom types, enums, arrays, Nullable, collections, then classes and structs.
        /// </summary>
        private static bool parseValue(ReadContext context, Type type, out object obj)
        {
            // Only checked once a store has been read, so without "$store" a "$sitemN" string is
            // read like any other string.
            if(context.store != null && JsonUtil.GetToken(context, "\"$sitem"))
            {
                return parseObjectStoreItem(context, type, out obj);
            }

            if (type == typeof(bool))
                return parseValueBool(context, out obj);
            if (type == typeof(byte))
                return parseValueByte(context, out obj);
            if (type == typeof(sbyte))
                return parseValueSbyte(context, out obj);
            if (type == typeof(ushort))
                return parseValueUshort(context, out obj);
            if (type == typeof(short))
                return parseValueShort(context, out obj);
            if (type == typeof(uint))
                return parseValueUint(context, out obj);
            if (type == typeof(int))
                return parseValueInt(context, out obj);
            if (type == typeof(ulong))
                return parseValueUlong(context, out obj);
            if (type == typeof(long))
                return parseValueLong(context, out obj);
            if (type == typeof(float))
                return parseValueSingle(context, out obj);
            if (type == typeof(double))
                return parseValueDouble(context, out obj);
            // char has no parser and always fails.
            if (type == typeof(char))
            {
                XDebug.LogWarning("NYI: fields of type char");
                obj = null;
                return false;
            }

            if (type == typeof(decimal))
                return parseValueDecimal(context, out obj);
            if (type == typeof(string))
                return parseValueString(context, out obj);
            if (type == typeof(GUID))
                return parseValueGuid(context, out obj);
            if (type == typeof(DBID))
                return parseValueDbid(context, out obj);
            if (type == typeof(IID))
                return parseValueIid(context, out obj);
            if (type == typeof(XVersion))
                return parseValueXVersion(context, out obj);
            if (type == typeof(DateTime))
                return parseDateTime(context, out obj);
            if (type == typeof(TimeSpan))
                return parseTimeSpan(context, out obj);

            if (typeof(IJsonCustomSerialize).IsAssignableFrom(type))
                return parseCustom(context, type, out obj);
            // An object-typed field or element takes whatever the JSON holds: string, int, long,
            // double, bool, null, List<object> or Dictionary<string, object>.
            if (type == typeof(object))
                return parseUnknownValue(context, out obj);
            if (type.IsEnum)
                return parseValueEnum(context, type, out obj);
            if (type.IsArray)
                return ParseArray(context, type, out obj);

            // Nullable<T> accepts null, and otherwise parses T; the boxed T is then assigned to
            // the field as T?.
            if (Reflection.IsGenericType(type, typeof(Nullable<>)))
            {
                if (JsonUtil.GetToken(context, "null"))
                {
                    obj = null;
                    return true;
                }
                return parseValue(context, type.GetGenericArguments()[0], out obj);
            }

            // Same precedence as the writer: IList<T>, then IDictionary<K,V>, then any other
            // ICollection<T>. An IEnumerable that matches none of these is read as a class or
            // struct.
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                Type genericInterfaceType;

                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(IList<>))) != null)
                    return parseGenericList(context, type, genericInterfaceType, out obj);

                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(IDictionary<,>))) != null)
                    return ParseGenericDictionary(context, type, genericInterfaceType, out obj);

                if ((genericInterfaceType = Reflection.HasGenericInterface(type, typeof(ICollection<>))) != null)
                    return parseGenericCollection(context, type, genericInterfaceType, out obj);
            }

            // Remaining non-primitive types, structs included, are read field by field by
            // parseClassOrStruct.
            if (type.IsClass || !type.IsPrimitive)
                return parseClassOrStruct(context, type, out obj);

            XDebug.LogWarning("Unhandled type");
            obj = null;
            return false;
        }

        private static bool isValidName(string name)
        {
            if (name.Length < 1)
                return false;

            if (!(Char.IsLetter(name[0])))
                return true;

            for (int i = 1; i < name.Length; ++i)
            {
                if (!(Char.IsLetterOrDigit(name[i])))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Get the text of an int, hex, or floating point number at the current scan position without advancing position.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="isHex"></param>
        /// <param name="isFloatingPoint"></param>
        /// <returns></returns>
        private static string getNumberText(ReadContext context, out bool isHex, out bool isFloatingPoint)
        {
            // Peeks at a number, consuming only leading whitespace. It scans a local copy of pos
            // over an optional minus, then 0x with hex digits, a lone 0, or digits starting 1-9,
            // then an optional fraction or exponent. At -12.5 it returns "-12.5" with
            // isFloatingPoint set, and at 0x1F "0x1F" with isHex set; the caller adds the length
            // to context.pos.
            JsonUtil.SkipWhitespace(context);
            string str = context.jsonStr;
            var pos = context.pos;

            isHex = false;
            isFloatingPoint = false;

            JsonUtil.GetChar(str, ref pos, '-');          // there can be a '-' at the start of a number

            // A leading 0 is taken alone unless x and at least one hex digit follow, so 012 yields
            // just "0".
            if (JsonUtil.GetChar(str, ref pos, '0'))
            {
                if (JsonUtil.GetChar(str, ref pos, 'x'))
                {
                    if (JsonUtil.GetHexDigit(str, ref pos))
                    {
                        isHex = true;
                        while (JsonUtil.GetHexDigit(str, ref pos))
                        {
                        }
                    }
                }
            }
            else if (JsonUtil.GetDigit19(str, ref pos))
            {
                while (JsonUtil.GetDigit(str, ref pos))
                {
                }
            }
            else
                return null;

            // A fraction marks the text as floating point; an exponent is scanned only when there
            // is no fraction and the number is not hex.
            if (JsonUtil.GetChar(str, ref pos, '.'))
            {
                isFloatingPoint = true;
                for (; ; )
                {
                    if (!isHex && !JsonUtil.GetDigit(str, ref pos))
                        break;
                    if (isHex && !JsonUtil.GetHexDigit(str, ref pos))
                        break;
                }
            }
            else if (!isHex && (JsonUtil.GetChar(str, ref pos, 'e') || JsonUtil.GetChar(str, ref pos, 'E')))
            {
                if (!JsonUtil.GetChar(str, ref pos, '+'))
                    JsonUtil.GetChar(str, ref pos, '-');
                for (; ; )
                {
                    if (!isHex && !JsonUtil.GetDigit(str, ref pos))
                        break;
                    if (isHex && !JsonUtil.GetHexDigit(str, ref pos))
                        break;
                }
            }

            // return string beginning at context.pos but not exceeding pos
            return str.Substring(context.pos, pos - context.pos);
        }
        /// <summary>
        /// Parse unknown object with previously extracted open brace character.
        /// </summary>
        /// <param name="context"></param>
        private static object parseUnknownObject(ReadContext context)
        {
            // Reads an object body into Dictionary<string, object> after the caller consumed '{'.
            // {} gives an empty dictionary; otherwise the first key is read here, the rest of the
            // body by resumeParseUnknownObjectBody, and then the closing brace is required.
            var obj = new Dictionary<string, object>();

            if (!JsonUtil.GetChar(context, '}'))
            {
                // content found, parse first key
                var key = JsonUtil.GetString(context);
                if (key == null)
                {
                    context.error = string.Format("Error parsing unknown object string  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return null;
                }

                obj = resumeParseUnknownObjectBody(context, key, obj);
                if (!JsonUtil.ExpectChar(context, '}'))
                    return null;
            }
            return obj;
        }
        /// <summary>
        /// Reads ':' and a value for the first key already read and for each key after a comma,
        /// returning null on the first failure.
        /// </summary>
        private static Dictionary<string, object> resumeParseUnknownObjectBody(ReadContext context, string key, Dictionary<string, object> obj)
        {
            if (!parseUnknownObjectColonValue(context, key, obj))
                return null;

            while (JsonUtil.GetChar(context, ','))
            {
                key = JsonUtil.GetString(context);
                if (!parseUnknownObjectColonValue(context, key, obj))
                    return null;
            }
            return obj;
        }
        private static bool parseUnknownObjectColonValue(ReadContext context, string key, Dictionary<string, object> obj)
        {
            if (!JsonUtil.GetChar(context, ':'))
            {
                context.error = string.Format("Error parsing unknown object ':'  {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            object value;
            if (!parseUnknownValue(context, out value))
                return false;

            // Unlike typed dictionaries, an untyped object with a repeated key fails the parse.
            if (obj.ContainsKey(key))
            {
                context.error = string.Format("Duplicate key ':'  {0}. {1}", key, JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            obj.Add(key, value);

            return true;
        }

        /// <summary>
        /// Parse unknown list with previously extracted open bracket character.
        /// </summary>
        /// <param name="context"></param>
        private static List<object> parseUnknownList(ReadContext context)
        {
            // Reads a list body after the caller consumed '['; [] gives an empty list, and any
            // failing element gives null.
            var objs = new List<object>();
            if (!JsonUtil.GetChar(context, ']'))
            {
                do
                {
                    object obj;
                    if (!parseUnknownValue(context, out obj))
                        return null;
                    objs.Add(obj);
                } while (JsonUtil.GetChar(context, ','));
                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Error parsing unknown arrray, missing ']'  {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return null;
                }
            }
            return objs;
        }

        /// <summary>
        /// Parses a value of unknown type, trying in order a string, a number, an object, a list
        /// and the literals true, false and null. Numbers become int when they fit, then long, and
        /// a number with a fraction becomes double.
        /// </summary>
        private static bool parseUnknownValue(ReadContext context, out object obj)
        {
            bool isHex, isFloatingPoint;
            string numberText;
            
            obj = JsonUtil.GetString(context);
            if (obj != null)
                return true;

            numberText = getNumberText(context, out isHex, out isFloatingPoint);
            if (numberText != null)
            {
                if (isFloatingPoint)
                {
                    double floatValue;
                    const NumberStyles floatStyles = NumberStyles.Float | NumberStyles.AllowThousands;
                    if (Double.TryParse(numberText, floatStyles, CultureInfo.InvariantCulture, out floatValue))
                    {
                        obj = floatValue;
                        context.pos += numberText.Length;
                        return true;
                    }
                    context.error = string.Format("Error parsing unknown object double value {0}: {1}.", numberText, JsonUtil.GetErrorLine(context));
                    return false;
                }
                else
                {
                    // Example: 42 gives int 42, 3000000000 does not fit an int and gives long, and
                    // 0x1F has its prefix removed and parses as hex 31; pos moves by the full text
                    // length, prefix included.
                    int textLength = numberText.Length;
                    NumberStyles style = NumberStyles.Integer;
                    if (isHex)
                    {
                        style = NumberStyles.HexNumber;
                        numberText = numberText.Substring(2);   // strip off the "0x"
                    }
                    int intValue;
                    if (Int32.TryParse(numberText, style, CultureInfo.InvariantCulture, out intValue))
                    {
                        obj = intValue;
                        context.pos += textLength;
                        return true;
                    }

                    long longValue;
                    if (Int64.TryParse(numberText, style, CultureInfo.InvariantCulture, out longValue))
                    {
                        obj = longValue;
                        context.pos += textLength;
                        return true;
                    }
                }
            }

            // The opening brace or bracket is consumed here, so parseUnknownObject and
            // parseUnknownList start inside the container.
            if (JsonUtil.GetChar(context, '{'))
            {
                obj = parseUnknownObject(context);
                return obj != null;
            }
            if (JsonUtil.GetChar(context, '['))
            {
                obj = parseUnknownList(context);
                return obj != null;
            }
            if (JsonUtil.GetToken(context, "true"))
            {
                obj = true;
                return true;
            }
            if (JsonUtil.GetToken(context, "false"))
            {
                obj = false;
                return true;
            }
            if (JsonUtil.GetToken(context, "null"))
            {
                obj = null;
                return true;
            }

            context.error = string.Format("Error parsing unknown object  {0}.", JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return false;
        }
        /// <summary>
        /// Calls OnAfterJsonDeserialize with the parse flags when the finished object implements
        /// IJsonSerializeReceiver; callers invoke it only after the whole value, closing bracket or
        /// brace included, has been read.
        /// </summary>
        private static void tryCallJsonSerializeReceiver(object obj, Json.OptionFlags flags)
        {
            // requestor can defer actions until after Deserialization using IJsonSerializeReceiver.OnAfterJsonDeserialize
            var receiver = obj as IJsonSerializeReceiver;
            if (receiver != null)
                receiver.OnAfterJsonDeserialize(flags);
        }
        /// <summary>
        /// Parses {...} into an instance of objtype, or reads null. {} creates a default instance.
        /// A non-empty body goes through parseClassOrStructBody, which may swap objtype on "$type",
        /// and is followed by the closing brace and the OnAfterJsonDeserialize hook.
        /// </summary>
        private static bool parseClassOrStruct(ReadContext context, Type objtype, out object obj)
        {
            obj = null;

            if (!JsonUtil.GetChar(context, '{'))
            {
                if (JsonUtil.GetToken(context, "null"))
                {
                    // In version-only mode a null or empty object counts as unversioned,
                    // XVersion.Zero.
                    if (context.ParseVersionOnly)
                        context.version = XVersion.Zero;
                    return true;
                }

                context.error = string.Format("Error parsing object of type '{0}'  {1}.", objtype.ToString(), JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (JsonUtil.GetChar(context, '}'))
            {
                if (context.ParseVersionOnly)
                {
                    context.version = XVersion.Zero;
                    return true;
                }
                return createEmptyObject(context, objtype, ref obj, context.options.flags);
            }

            if (!parseClassOrStructBody(context, objtype, ref obj))
                return false;

            // In version-only mode the body parser returns right after the meta keys, so no
            // closing brace is looked for.
            if (context.ParseVersionOnly)
                return true;

            if (!JsonUtil.GetChar(context, '}'))
            {
                context.error = string.Format("Missing '}}' in object  {0}", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                obj = null;
                return false;
            }
            tryCallJsonSerializeReceiver(obj, context.options.flags);
            return true;
        }

        /// <summary>
        /// Reads the key after a meta key. No comma means the object ends here and name becomes
        /// null, which callers treat as an object holding only meta keys.
        /// </summary>
        private static bool parseClassOrStructBodyReadNextName(ReadContext context, Type objtype, ref string name)
        {
            if (!JsonUtil.GetChar(context, ','))
            {
                name = null;
                return true;
            }

            name = JsonUtil.GetString(context);
            if (name == null)
            {
                context.error = string.Format("Error parsing name {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads ':' and the value of a "$version" key inside an object, then the next key; the
        /// value is checked but not kept, since parseObjectInitial reads the top-level version
        /// itself.
        /// </summary>
        private static bool parseClassOrStructBodyReadVersion(ReadContext context, Type objtype, ref string name, ref object obj)
        {
            if (!JsonUtil.GetChar(context, ':'))
            {
                context.error = string.Format("Missing value specification after version {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            int temp;
            if (!parseValueXVersion(context, out temp))
            {
                context.error = string.Format("Missing version specification after version {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            return parseClassOrStructBodyReadNextName(context, objtype, ref name);
        }
        /// <summary>
        /// Reads the "$store" array written by writeObjectStore into context.store. Each entry must
        /// be {"$type":name,"$obj":value}; the type name is resolved by getType and the value
        /// parsed against it. The key fails for untrusted input and for a second store, and a null
        /// store is skipped.
        /// </summary>
        private static bool parseObjectStore(ReadContext context, Type objtype, ref string name)
        {
            if (context.store != null)
            {
                context.error = string.Format("Store already read {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (context.Untrusted)
            {
                context.error = string.Format("Store not accepted from client {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (!JsonUtil.GetChar(context, ':'))
            {
                context.error = string.Format("Missing value specification after store {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (JsonUtil.GetToken(context, "null"))
                return parseClassOrStructBodyReadNextName(context, objtype, ref name);

            if (!JsonUtil.GetChar(context, '['))
            {
                context.error = string.Format("Missing '[' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            // The store list is set before the entries are parsed, so an entry can resolve
            // "$sitemN" for an entry added before it.
            context.store = new List<object>();

            if (!JsonUtil.GetChar(context, ']'))
            {
                do
                {
                    if (!JsonUtil.GetChar(context, '{'))
                    {
                        context.error = string.Format("Expected '{{' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (JsonUtil.GetString(context)  != "$type")
                    {
                        context.error = string.Format("Expected $type while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ':'))
                    {
                        context.error = string.Format("Expected ':' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    var ts = JsonUtil.GetString(context);
                    if(ts == null)
                    {
                        context.error = string.Format("Error parsing type name while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    Type typ;
                    // The entry's value is parsed against the named type without an isTypeAccepted
                    // check; untrusted input has already been turned away above.
                    if (!getType(context, ts, out typ))
                        return false;

                    if (!JsonUtil.GetChar(context, ','))
                    {
                        context.error = string.Format("Expected ',' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (JsonUtil.GetString(context) != "$obj")
                    {
                        context.error = string.Format("Expected $obj while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (!JsonUtil.GetChar(context, ':'))
                    {
                        context.error = string.Format("Expected ':' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    object obj;
                    if (!parseValue(context, typ, out obj))
                        return false;

                    context.store.Add(obj);

                    if (!JsonUtil.GetChar(context, '}'))
                    {
                        context.error = string.Format("Expected ':' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                } while (JsonUtil.GetChar(context, ','));

                if (!JsonUtil.GetChar(context, ']'))
                {
                    context.error = string.Format("Missing ']' while parsing store {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    context.store = null;
                    return false;
                }
            }

            return parseClassOrStructBodyReadNextName(context, objtype, ref name);
        }
        /// <summary>
        /// Resolves "$sitemN" after parseValue consumed the opening quote and the $sitem prefix. It
        /// reads the integer N and requires the closing quote. It then returns store[N] if that
        /// entry exists, is not null and is assignable to the expected type. "$sitem2" with a
        /// three-entry store gives the third entry.
        /// </summary>
        private static bool parseObjectStoreItem(ReadContext context, Type objtype, out object obj)
        {
            obj = null;

            if(context.store == null)
            {
                context.error = string.Format("Null store {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            bool isHex, isFloatingPoint;
            var numberText = getNumberText(context, out isHex, out isFloatingPoint);
            if (numberText == null)
            {
                context.error = string.Format("Unable to  get object index after sitem {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            // getNumberText only peeks, so pos is moved past the digits here before the closing
            // quote is checked.
            context.pos += numberText.Length;

            if (!JsonUtil.GetChar(context, '"'))
            {
                context.error = string.Format("Expected closing quote for sitem.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (isFloatingPoint || isHex)
            {
                context.error = string.Format("Expected integer sitem index {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            NumberStyles style = NumberStyles.Integer;
            int index;
            if (!int.TryParse(numberText, style, CultureInfo.InvariantCulture, out index))
            {
                context.error = string.Format("Expected integer sitem index {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (index < 0 || index >= context.store.Count)
                return false;

            var storeItem = context.store[index];

            if (storeItem == null)
            {
                context.error = string.Format("Expected null store item [{0}] {1}.",index ,  JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            // The stored object's type must be assignable to the expected type, so a reference
            // cannot place an unrelated object into a field.
            if (!objtype.IsAssignableFrom(storeItem.GetType()))
            {
                context.error = string.Format("Unexpected store item type [{0}] {1}.", index, JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }
            obj = context.store[index];
            return true;
        }
        /// <summary>
        /// Finds the first delimiter at bracket depth 0 from start, passing over the brackets of
        /// nested generic arguments, and returns -1 if there is none. Scanning
        /// "List`1[System.Int32]]" for ']' from just after "List", the '[' raises depth to 1, the
        /// first ']' is passed over and lowers it to 0, and the second ']' is returned.
        /// </summary>
        static int getParameterTypeEnd(string typestr, int start, char delimeter)
        {
            int depth = 0;
            for (var idm = start; idm < typestr.Length; idm++)
            {
                if (typestr[idm] == delimeter && depth == 0)
                    return idm;

                if (typestr[idm] == '[')
                    depth++;
                else if (typestr[idm] == ']')
                    depth--;
            }
            return -1;
        }

        /// <summary>
        /// Only untrusted input is restricted: there a "$type" must name the expected type or a
        /// subtype. Otherwise any resolvable type is accepted, and a null expected type accepts
        /// anything.
        /// </summary>
        private static bool isTypeAccepted(ReadContext context, Type expectedType, Type objtype)
        {
            if (!context.Untrusted || expectedType == null || expectedType.IsAssignableFrom(objtype))
                return true;

            context.error = string.Format("Type {0} is not assignable to {1} {2}.", objtype, expectedType, JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return false;
        }

        /// <summary>
        /// Resolves a type name as written by Type.ToString, using Type.GetType first. If that
        /// fails and the name is generic (a backtick followed by '['), the generic definition and
        /// each argument are resolved separately, the arguments recursively, and combined with
        /// MakeGenericType.
        /// </summary>
        private static bool getType(ReadContext context, string typestr, out Type objtype)
        {
            objtype = Type.GetType(typestr);
            if (objtype == null)
            {

                // objtype may not be found if it is a templated type, and assembly name has version and public key token
                // try to associate special case templated types by brute force here
                int startGenerics = typestr.IndexOf('`');
                // Example: for System.Collections.Generic.Dictionary`2[System.String,System.Int32]
                // the definition is Dictionary`2, with two arguments. The first is read up to the
                // next ',' at depth 0, giving System.String, and the last up to the closing ']',
                // giving System.Int32.
                int endGenerics = startGenerics >= 0 ? typestr.IndexOf('[', startGenerics) : -1;
                if (startGenerics > 0 && endGenerics > 0)
                {
                    Type genericType = Type.GetType(typestr.Substring(0, endGenerics));
                    if (genericType == null)
                    {
                        context.error = string.Format("Error associating generic type name:{0}; genericType:{1}; line: {2}.", typestr, genericType, JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    Int32 parameterCount = genericType.GetGenericArguments().Length;
                    Type[] parameterTypes = new Type[parameterCount];

                    int offsetParamStr = endGenerics + 1;
                    for (int i = 0; i < parameterCount; ++i)
                    {
                        char closeChar = i < parameterCount - 1 ? ',' : ']';

                        int parameterEnd = getParameterTypeEnd(typestr, offsetParamStr + 1, closeChar);
                        // A missing delimiter gives -1, which is below offsetParamStr and fails
                        // the parse.
                        if (parameterEnd < offsetParamStr)
                        {
                            context.error = string.Format("Error parsing generic parameter name:{0}; genericType:{1}; line: {2}.", typestr, genericType, JsonUtil.GetErrorLine(context));
                            XDebug.LogWarning(context.error);
                            return false;
                        }

                        string parameterType_str = typestr.Substring(offsetParamStr, parameterEnd - offsetParamStr);
                        if (!getType(context, parameterType_str, out parameterTypes[i]))
                        {
                            context.error = string.Format("Error associating generic parameter name:{0}; genericType:{1}; line: {2}.", typestr, genericType, JsonUtil.GetErrorLine(context));
                            XDebug.LogWarning(context.error);
                            return false;
                        }

                        offsetParamStr = parameterEnd + 1;
                    }

                    objtype = genericType.MakeGenericType(parameterTypes);
                    if (objtype == null)
                    {
                        context.error = string.Format("Error creating generic type:{0}; genericType:{1}; line: {2}.", typestr, genericType, JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }
                }
            }
            if (objtype == null)
            {
                context.error = string.Format("Error associating type name {0}: {1}.", typestr, JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles "$type" inside an object. It reads the name and, unless only the version is
        /// wanted, resolves it and checks it against the type expected so far. It then replaces
        /// objtype, so the instance is created as the named type.
        /// </summary>
        private static bool parseClassOrStructBodyReadType(ReadContext context, object obj, ref Type objtype, ref string name)
        {
            if (obj != null)
            {
                context.error = string.Format("Unexpected $type qualifier {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            if (!JsonUtil.GetChar(context, ':'))
            {
                context.error = string.Format("Missing value specification after $type {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            string typestr = JsonUtil.GetString(context);
            if (typestr == null)
            {
                context.error = string.Format("Error parsing type name {0}.", JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }

            Type expectedType = objtype;
            if (!context.ParseVersionOnly && !getType(context, typestr, out objtype))
                return false;

            if (!context.ParseVersionOnly && !isTypeAccepted(context, expectedType, objtype))
                return false;

            return parseClassOrStructBodyReadNextName(context, objtype, ref name);
        }
        /// <summary>
        /// Creates a default instance for an object with no ordinary fields, such as {} or one
        /// holding only meta keys, and runs OnAfterJsonDeserialize on it.
        /// </summary>
        private static bool createEmptyObject(ReadContext context, Type objtype, ref object obj, OptionFlags flags)
        {
            obj = Reflection.CreateInstance(objtype);
            if (obj == null)
            {
                context.error = string.Format("Error creating object of type: {0}", objtype);
                return false;
            }

            // requestor can defer actions until after Deserialization using IJsonSerializeReceiver.OnAfterJsonDeserialize
            var receiver = obj as IJsonSerializeReceiver;
            if (receiver != null)
                receiver.OnAfterJsonDeserialize(flags);

            return true;
        }

        /// <summary>
        /// Reads the leading meta keys in any order: "$version" and "$type" at most once each,
        /// "$store" once per document. It then creates an instance of the possibly updated objtype
        /// and hands the first ordinary key to resumeParseClassOrStructBody. Meta keys after the
        /// first ordinary key are treated as ordinary field names.
        /// </summary>
        private static bool parseClassOrStructBody(ReadContext context, Type objtype, ref object obj)
        {
            string name = null;
            {
                name = JsonUtil.GetString(context);
                if (name == null)
                {
                    context.error = string.Format("Error parsing name {0}.", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return false;
                }
            }
            bool versionRead = false;
            bool typeRead = false;
            while (true)
            {
                if (name == "$version")
                {
                    if (versionRead)
                    {
                        context.error = string.Format("Version already read {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (!parseClassOrStructBodyReadVersion(context, objtype, ref name, ref obj))
                        return false;

                    if (context.ParseVersionOnly)
                        return true;

                    if (name == null)
                        return createEmptyObject(context, objtype, ref obj, context.options.flags);

                    versionRead = true;
                    continue;
                }

                if (name == "$store")
                {
                    if (!parseObjectStore(context, objtype, ref name))
                        return false;

                    if (name == null)
                        return createEmptyObject(context, objtype, ref obj, context.options.flags);

                    continue;
                }

                if (name == "$type")
                {
                    if (typeRead)
                    {
                        context.error = string.Format("Type already read {0}.", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    if (!parseClassOrStructBodyReadType(context, obj, ref objtype, ref name))
                        return false;

                    if (name == null)
                        return createEmptyObject(context, objtype, ref obj, context.options.flags);

                    typeRead = true;
                    continue;
                }
                break;
            }

            // In version-only mode, reaching an ordinary key means no version came first, so the
            // version is XVersion.Zero.
            if (context.ParseVersionOnly)
            {
                context.version = XVersion.Zero;
                return true;
            }

            // Creation waits until after the meta keys because "$type" may have changed the type
            // to create.
            obj = Reflection.CreateInstance(objtype);
            if (obj == null)
            {
                context.error = string.Format("Failed to create instance of {0}. {1}", objtype, JsonUtil.GetErrorLine(context));
                return false;
            }

            return resumeParseClassOrStructBody(context, objtype, name, obj);
        }

        /// <summary>
        /// Reads "key": value pairs into obj until no comma follows, leaving the closing brace to
        /// the caller; a failed key read keeps any error the string reader already set.
        /// </summary>
        private static bool resumeParseClassOrStructBody(ReadContext context, Type objtype, string name, object obj)
        {
            var fields = Reflection.GetFieldInfo(objtype);
            if (!parseClassOrStructColonValue(context, fields, name, obj))
                return false;

            while (JsonUtil.GetChar(context, ','))
            {
                name = JsonUtil.GetString(context);
                if (name == null)
                {
                    context.error = context.error ?? string.Format("Failed to parse object key {0}", JsonUtil.GetErrorLine(context));
                    XDebug.LogWarning(context.error);
                    return false;
                }

                if (!parseClassOrStructColonValue(context, fields, name, obj))
                    return false;
            }
            return true;
        }

        private static bool parseClassOrStructColonValue(ReadContext context, Dictionary<string, Reflection.ExFieldInfo> fields, string key, object obj)
        {
            if (!JsonUtil.GetChar(context, ':'))
            {
                context.error = string.Format("Missing value specification after name: {0}  {1}", key, JsonUtil.GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }
            Reflection.ExFieldInfo exfield;
            // A known field is parsed against its declared type and set by reflection, which also
            // works for a struct because obj is the boxed instance being filled.
            if (fields.TryGetValue(key, out exfield))
            {
                object objTemp;
                if (!parseValue(context, exfield.FI.FieldType, out objTemp))
                    return false;

                fields[key].FI.SetValue(obj, objTemp);
            }
            else
            {
                // Unknown keys fail the parse unless IgnoreExtraFields is set; in that case the
                // value is read as an untyped value and dropped, so the parser stays in step with
                // the text.
                if (!context.IsIgnoringExtraFields)
                {
                    context.error = string.Format("Unknown field: {0} in {1} {2}", key, obj.GetType(), JsonUtil.GetErrorLine(context));
                    return false;
                }

                object objTemp;
                if (!parseUnknownValue(context, out objTemp))
                    return false;

                return true;
            }

            return true;
        }
        /// <summary>
        /// Parse initial json object of specific type.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="objtype"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool parseObjectInitial(ReadContext context, Type objtype, out object obj)
        {
            // Entry point for every Parse and ParseVersion call. With PerformVersioning it reads
            // "$version", then optional "$store" and "$type". It parses straight into the type
            // when the version is current or the type has no versioning; otherwise it reads the
            // body as a dictionary and lets XVersion.PerformVersioning build the object. Without
            // versioning, Dictionary<string, object> is parsed untyped, version-only scans read
            // just the first key, and all else goes to parseClassOrStruct.
            obj = null;
            if (context.jsonStr == null)
            {
                context.error = "jsonStr is null";
                return false;
            }

            // ParseVersionOnly is tested first because ParseVersion passes a null type, which the
            // other two tests would dereference; a primitive expected type such as int is rejected
            // with "Class or struct expected."
            if (context.ParseVersionOnly || objtype.IsClass || !objtype.IsPrimitive)
            {
                if (context.IsPerformingVersioning)
                {
                    if (!JsonUtil.ExpectChar(context, '{'))
                        return false;

                    // {} counts as unversioned: version becomes XVersion.Zero and a default
                    // instance is created.
                    if (JsonUtil.GetChar(context, '}'))
                    {
                        context.version = XVersion.Zero;
                        if (context.ParseVersionOnly)
                            return true;
                        return createEmptyObject(context, objtype, ref obj, context.options.flags);
                    }

                    // only supporting version at very start followed by everything else
                    var name = JsonUtil.GetString(context);
                    if (name == null)
                    {
                        context.error = string.Format("Expected object key: {0}", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    // we do not call parseClassOrStructBodyReadVersion, because we don't find out the name of the class being populated until later on
                    if (name == "$version")
                    {
                        // version is a value, not a class or struct
                        if (!JsonUtil.ExpectChar(context, ':'))
                            return false;

                        // The top-level version is stored in context.version, where ParseVersion
                        // reads it and from where it is passed to XVersion.PerformVersioning.
                        if (!parseValueXVersion(context, out context.version))
                            return false;

                        // if we're just extracting the version field, return with context.version populated.
                        if (context.ParseVersionOnly)
                            return true;

                        // version-only file with no type specified
                        if (!JsonUtil.GetChar(context, ','))
                        {
                            // An object holding only "$version" is handed to versioning with an
                            // empty dictionary.
                            if (!JsonUtil.ExpectChar(context, '}'))
                                return false;

                            return XVersion.PerformVersioning(context.version, objtype, new Dictionary<string, object>(), out obj, out context.error);
                        }

                        name = JsonUtil.GetString(context);
                        if (name == null)
                        {
                            context.error = string.Format("Expected object key: {0}", JsonUtil.GetErrorLine(context));
                            XDebug.LogWarning(context.error);
                            return false;
                        }

                        // if next key is the object store, scoop it up - the scan for $types will then continue
                        if (name == "$store")
                        {
                            // A "$store" directly after "$version" is read here, so its entries
                            // are available to "$sitemN" references in the fields that follow; an
                            // object that ends right after the store fails.
                            if (!parseObjectStore(context, objtype, ref name))
                                return false;

                            if (name == null)
                            {
                                context.error = string.Format("Expected object key: {0}", JsonUtil.GetErrorLine(context));
                                XDebug.LogWarning(context.error);
                                return false;
                            }
                        }

                        // Here "$type" is recognised only directly after "$version" or "$store".
                        // It is resolved and checked like a "$type" inside an object and replaces
                        // objtype for all that follows.
                        if (name == "$type")
                        {
                            if (!JsonUtil.ExpectChar(context, ':'))
                                return false;

                            string objtypestr = JsonUtil.GetString(context);
                            if (objtypestr == null)
                            {
                                context.error = string.Format("Error parsing type name {0}.", JsonUtil.GetErrorLine(context));
                                XDebug.LogWarning(context.error);
                                return false;
                            }

                            Type expectedType = objtype;
                            if (!getType(context, objtypestr, out objtype))
                                return false;

                            if (!isTypeAccepted(context, expectedType, objtype))
                                return false;

                            if (!JsonUtil.GetChar(context, ','))
                            {
                                if (!JsonUtil.ExpectChar(context, '}'))
                                    return false;

                                // version only file - just fill in the $type field
                                var typeDict = new Dictionary<string, object>();
                                typeDict["$type"] = objtypestr;
                                // An object with only "$version" and "$type" is versioned from a
                                // dictionary that holds just the type name.
                                return XVersion.PerformVersioning(context.version, objtype, typeDict, out obj, out context.error);
                            }

                            // type's already been set. now it should either be complete or within an observed object key
                            name = JsonUtil.GetString(context);
                        }
                    }
                    else
                    {
                        // no $version field was specified as being first
                        context.version = XVersion.Zero; // its really invalid, but zero means there's no versioning - it will create an object and invoke serialize receiver
                        // Without a leading "$version" the object counts as version XVersion.Zero,
                        // and name already holds its first ordinary key.
                        if (context.ParseVersionOnly)
                            return true;
                    }

                    // now if object type doesn't have versioning - don't scan for $version, just parse everything up to and including the closing brace in this object as a possible class or dictionary
                    if (context.version == XVersion.Current || !XVersion.HasVersioning(objtype))
                    {
                        // Direct path: the object is filled field by field from the current key
                        // on, then the closing brace is required and OnAfterJsonDeserialize runs.
                        obj = Reflection.CreateInstance(objtype);
                        if (obj == null)
                            return false;

                        if (!resumeParseClassOrStructBody(context, objtype, name, obj))
                            return false;

                        if (!JsonUtil.ExpectChar(context, '}'))
                            return false;

                        // user can defer actions until after Deserialization using IJsonSerializeReceiver.OnAfterJsonDeserialize
                        var receiver = obj as IJsonSerializeReceiver;
                        if (receiver != null)
                            receiver.OnAfterJsonDeserialize(context.options.flags);

                        return true;
                    }

                    // we are reading versioned json. we have to read as a dictionary even if thats not used later.
                    var obj1 = resumeParseUnknownObjectBody(context, name, new Dictionary<string, object>());
                    // Versioned path: the rest of the body is read as an untyped dictionary
                    // whatever the target type. XVersion.PerformVersioning then builds the object
                    // from it and receives context.error as its error output.
                    if (!JsonUtil.ExpectChar(context, '}'))
                        return false;

                    // versioning may involve a change in $type, create object of type, then call the versioning to populate it
                    return XVersion.PerformVersioning(context.version, objtype, obj1, out obj, out context.error);
                }

                // Without versioning, a Dictionary<string, object> target is parsed untyped and
                // must actually be a JSON object; a list, number or null fails with a message
                // naming the type found.
                if (objtype == typeof(Dictionary<string, object>))
                {
                    // special case for parsing a dictionary
                    if (!parseUnknownValue(context, out obj))
                        return false;

                    object value = null;
                    if (obj != null)
                        value = obj.GetType();

                    if (value != typeof(Dictionary<string, object>))
                    {
                        obj = null;
                        context.error = string.Format("Expected Dictionary<string, object>. Got {0}", value);
                        return false;
                    }
                    return true;
                }

                // only need to scan for the version number
                if (context.ParseVersionOnly)
                {
                    // Version-only scan without PerformVersioning: only the first key is
                    // inspected, giving its version when it is "$version" and XVersion.Zero
                    // otherwise.
                    if (!JsonUtil.ExpectChar(context, '{'))
                        return false;

                    if (JsonUtil.GetChar(context, '}'))
                    {
                        context.version = XVersion.Zero;
                        return true;
                    }

                    var nam = JsonUtil.GetString(context);
                    if (nam == null)
                    {
                        context.error = string.Format("Expected object key: {0}", JsonUtil.GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return false;
                    }

                    // we do not call parseClassOrStructBodyReadVersion, because we don't find out the name of the class being populated until later on
                    if (nam == "$version")
                    {
                        if (!JsonUtil.ExpectChar(context, ':'))
                            return false;

                        // version is a value, not a class or struct
                        if (!parseValueXVersion(context, out context.version))
                            return false;

                        return true;
                    }

                    context.version = XVersion.Zero;
                    return true;
                }

                // Plain path with no top-level version handling, though the object's own meta keys
                // are still handled by parseClassOrStructBody.
                return parseClassOrStruct(context, objtype, out obj);
            }

            context.error = string.Format("Class or struct expected.");
            XDebug.LogWarning(context.error);
            obj = null;
            return false;
        }
    }
}
