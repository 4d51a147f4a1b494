/*
 * Produces random names for game entities and tracks which generator serves each style key. Init
 * loads per-generator word tables from a JSON resource first, then builds one generator instance
 * per style key, because each constructor reads its tables through GetTableFromData. The static
 * Generate looks up the style and hands off to a subclass. Subclasses combine the shared helpers
 * Pick, GenerateSingle, GenerateCompound and GenerateFirstLast. Within a table set, words are
 * keyed by trait strings, so the same trait text steers every part of a name.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec
{
  namespace Ccg
  {
    //------------------------------------------
    public abstract class NameGenerator
    {
      //----------------------------------------
      // from file

      class NameGeneratorsData
      {
				// name generator -> setId -> tableId -> [table]
				public Dictionary<string, Dictionary<int, Dictionary<string, string[]>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, string[]>>>();
      }

			class NameGeneratorsCsv
			{
				// name generator -> setId -> tableId -> [table]
				public Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>>();
			}


			/// <summary>
			/// Retry limit for the helper loops and for NorseNameGenerator.Generate.
			/// </summary>
			public const int MaxAttempts = 20;
      /// <summary>
      /// Length limit for compound and first-last names. After MaxAttempts tries the last built
      /// name is kept even if it is longer.
      /// </summary>
      public const int MaxNameLen = 18;
			public const string filename = "NameGenerators";

      public abstract string ExportName { get; }

      /// <summary>
      /// traits is matched by substring against table keys, and level is ignored except by
      /// HolcanNameGenerator.
      /// </summary>
      public abstract string Generate(IRng rng, string traits, int level);

      public static Dictionary<string, NameGenerator> s_lookup = null;
      public static System.Object s_lock = new System.Object();

      /// <summary>
      /// LoadFromResource must run before the generators are built, since their constructors pull
      /// tables from the loaded data. Several style keys share a class and so read the same tables
      /// by that class's ExportName: "circus" and "muse" get vampire tables, "trollemental",
      /// "valkyrie" and "viking" get norse tables, and "fey" gets slavic tables. Each key still
      /// gets its own instance.
      /// </summary>
      public static void Init()
      {
        lock (s_lock)
        {
          if (s_lookup == null)
          {
            LoadFromResource();

            s_lookup = new Dictionary<string, NameGenerator>();
            s_lookup.Add("vampire", new VampireNameGenerator());

            s_lookup.Add("beast", new BeastNameGenerator());
            s_lookup.Add("demon", new DemonNameGenerator());
            s_lookup.Add("meso", new MesoNameGenerator());
            s_lookup.Add("slavic", new SlavicNameGenerator());

            s_lookup.Add("circus", new VampireNameGenerator());
            s_lookup.Add("trollemental", new NorseNameGenerator());
            s_lookup.Add("valkyrie", new NorseNameGenerator());
            s_lookup.Add("muse", new VampireNameGenerator());
            s_lookup.Add("viking", new NorseNameGenerator());
            s_lookup.Add("fey", new SlavicNameGenerator());

            s_lookup.Add("holcan", new HolcanNameGenerator());
          }
        }
      }

      /// <summary>
      /// Returns null, after a failed verify, when the style has no registered generator.
      /// </summary>
      public static string Generate(IRng rng, string style, string traits, int level)
      {
        Init();

        NameGenerator gen = null;
        s_lookup.TryGetValue(style, out gen);

        if (!XDebug.Verify(gen != null, "Missing name style: {0}", style))
          return null;

        return gen.Generate(rng, traits, level);
      }

      //----------------------------------------
      static string[] getRandomTable(IRng rng, Dictionary<string, string[]> table)
      {
        string[] result = null;
        int r = rng.GenerateInt(table.Count);
        foreach (var item in table)
        {
          if (item.Value != null && item.Value.Length > 0)
          {
            result = item.Value;
          }
          if (r-- <= 0) break;
        }
        return result;
      }

      /// <summary>
      /// Considers only entries whose key is empty or occurs in traits. Among those it chooses one
      /// word with reservoir weighting: a running total of list lengths is kept, and a new list's
      /// word replaces the current pick when a draw below the total lands inside that list. Each
      /// word ends up equally likely whatever the order. Example: lists of 3 and 2 give a total of
      /// 3, so the first list always picks, then a total of 5, where the second replaces it with
      /// chance 2/5. If nothing matched, any non-empty list is used via getRandomTable.
      /// </summary>
      public static string Pick(IRng rng, Dictionary<string, string[]> table, string traits)
      {
        string result = null;

        int total = 0;
        foreach (var kvp in table)
        {
          string key = kvp.Key;
          // Example: key "m" matches traits "m" and also any longer trait string containing m.
          if (string.IsNullOrEmpty(key) || (!string.IsNullOrEmpty(traits) && traits.Contains(key)))
          {
            string[] cur = kvp.Value;
            // Empty or null lists are skipped so they cannot skew the running total.
            if (!XDebug.Verify(cur != null && cur.Length > 0)) continue;

            total += cur.Length;

            int r = rng.GenerateInt(total);
            if (r < cur.Length)
            {
              result = cur[r];
            }
          }
        }
        if (result == null && table.Count > 0)
        {
          var curTable = getRandomTable(rng, table);
          if (curTable != null && curTable.Length > 0)
          {
            result = curTable[rng.GenerateInt(curTable.Length)];
          }
        }
        XDebug.Verify(result != null);

        return result;
      }

      /// <summary>
      /// Stops at the first attempt where Pick returns a word. Returns an empty string if all
      /// attempts fail.
      /// </summary>
      public static string GenerateSingle(IRng rng, Dictionary<string, string[]> table, string traits)
      {
        StringBuilder strb = new StringBuilder();
        for (int i = 0; i < MaxAttempts; ++i)
        {
          string w1 = Pick(rng, table, traits);
          if (!XDebug.Verify(w1 != null)) continue;

          strb.Length = 0;
          strb.Append(w1);
          break;
        }
        XDebug.Verify(strb.Length > 0);
        return strb.ToString();
      }

      /// <summary>
      /// Concatenates one word from each table with no separator. A pair is rejected and redrawn
      /// when CompareN over three characters returns 0. The loop ends as soon as the built name
      /// fits MaxNameLen.
      /// </summary>
      public static string GenerateCompound(IRng rng, Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
      {
        StringBuilder strb = new StringBuilder();
        for (int i = 0; i < MaxAttempts; ++i)
        {
          string w1 = Pick(rng, table1, traits);
          string w2 = Pick(rng, table2, traits);

          if (XDebug.Verify(w1 != null && w2 != null))
          {
            // continue skips the length check, so a rejected pair always costs another attempt.
            if (XString.CompareN(w1, w2, 3) == 0) continue;

            strb.Length = 0;
            strb.Append(w1);
            strb.Append(w2);
          }
          if (strb.Length <= MaxNameLen)
          {
            break;
          }
        }
        XDebug.Verify(strb.Length > 0);
        return strb.ToString();
      }

      /// <summary>
      /// Same loop as GenerateCompound, but the two words are joined by a single space, and the
      /// space counts toward MaxNameLen.
      /// </summary>
      public static string GenerateFirstLast(IRng rng, Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
      {
        StringBuilder strb = new StringBuilder();
        for (int i = 0; i < MaxAttempts; ++i)
        {
          string w1 = Pick(rng, table1, traits);
          string w2 = Pick(rng, table2, traits);

          if (XDebug.Verify(w1 != null && w2 != null))
          {
            if (XString.CompareN(w1, w2, 3) == 0) continue;

            strb.Length = 0;
            strb.Append(w1);
            strb.Append(' ');
            strb.Append(w2);
          }
          if (strb.Length <= MaxNameLen)
          {
            break;
          }
        }
        XDebug.Verify(strb.Length > 0);
        return strb.ToString();
      }

      /// <summary>
      /// Variant that passes each picked word through an optional mutator before the prefix
      /// comparison and length check. A mutator that lengthens a word, such as a feminine suffix,
      /// can therefore push the name over the limit and force a redraw.
      /// </summary>
      public static string GenerateFirstLast(IRng rng,
        Dictionary<string, string[]> table1, Func<IRng, string, string, string> mutate1,
        Dictionary<string, string[]> table2, Func<IRng, string, string, string> mutate2,
        string traits)
      {
        StringBuilder strb = new StringBuilder();
        for (int i = 0; i < MaxAttempts; ++i)
        {
          string w1 = Pick(rng, table1, traits);
          if (mutate1 != null)
            w1 = mutate1(rng, w1, traits);

          string w2 = Pick(rng, table2, traits);
          if (mutate2 != null)
            w2 = mutate2(rng, w2, traits);

          if (XDebug.Verify(w1 != null && w2 != null))
          {
            if (XString.CompareN(w1, w2, 3) == 0) continue;

            strb.Length = 0;
            strb.Append(w1);
            strb.Append(' ');
            strb.Append(w2);
          }

          if (strb.Length <= MaxNameLen)
          {
            break;
          }
        }
        XDebug.Verify(strb.Length > 0);
        return strb.ToString();
      }

      //----------------------------------------
      public void Test(StringBuilder strb)
      {
        // A fixed seed of 0 gives each run the same sequence of draws for a given generator.
        Rng rng = new Rng(0);

        for (int i = 0; i < 1000; i++)
        {
          strb.AppendFormat("{0}: {1}\n", i, Generate(rng, "m", rng.GenerateInt(1, 10)));
        }
        for (int i = 0; i < 1000; i++)
        {
          strb.AppendFormat("{0}: {1}\n", i, Generate(rng, "f", rng.GenerateInt(1, 10)));
        }
      }

      /// <summary>
      /// Generators that share an ExportName, such as the three norse keys, are tested and logged
      /// once.
      /// </summary>
      public static void TestAll()
      {
        Init();
        
        var done = new HashSet<string>();
        foreach (var kvp in s_lookup)
        {
          if (done.Contains(kvp.Value.ExportName)) continue;

          StringBuilder strb = new StringBuilder();

          strb.AppendFormat("Test name generator: {0}\n", kvp.Value.ExportName);
          kvp.Value.Test(strb);

          XDebug.Log(strb.ToString());

          done.Add(kvp.Value.ExportName);
        }
      }

      static NameGeneratorsData data = null;

      //----------------------------------------
      public static void LoadFromResource()
      {
				data = Json.FromJsonResouceFile<NameGeneratorsData>(filename, required: true);
			}

			/// <summary>
			/// Returns null, after a failed verify, if the generator name, set index or table is
			/// absent. Callers then pass null tables on to Pick.
			/// </summary>
			protected static Dictionary<string, string[]> GetTableFromData(string namegen, int index)
      {
        if (!XDebug.Verify(
          data != null && data.data != null && data.data.ContainsKey(namegen) &&
          data.data[namegen] != null && data.data[namegen].ContainsKey(index) &&
          data.data[namegen][index] != null))
        {
          return null;
        }
        return data.data[namegen][index];
      }
    }

    //------------------------------------------
    public class VampireNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "vampire"; } }
      Dictionary<string, string[]> table1;
      Dictionary<string, string[]> table2;

      /// <summary>
      /// Set 0 supplies first names and set 1 supplies surnames, joined by GenerateFirstLast.
      /// </summary>
      public VampireNameGenerator()
      {
        table1 = GetTableFromData(ExportName, 0);
        table2 = GetTableFromData(ExportName, 1);
      }

      public override string Generate(IRng rng, string traits, int level)
      {
        return GenerateFirstLast(rng, table1, table2, traits);
      }
    }

    //------------------------------------------
    public class DemonNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "demon"; } }
      Dictionary<string, string[]> table1;
      Dictionary<string, string[]> table2;
      Dictionary<string, string[]> table3;
      Dictionary<string, string[]> table4;

      public DemonNameGenerator()
      {
        table1 = GetTableFromData(ExportName, 0);
        table2 = GetTableFromData(ExportName, 1);
        table3 = GetTableFromData(ExportName, 2);
        table4 = GetTableFromData(ExportName, 3);

      }
      /// <summary>
      /// Only table1 is used for the name.
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        return GenerateSingle(rng, table1, traits);
      }
    }

    //------------------------------------------
    public class SlavicNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "slavic"; } }
      Dictionary<string, string[]> table1;
      Dictionary<string, string[]> table2Rus;
      Dictionary<string, string[]> table2Pol;

      public SlavicNameGenerator()
      {
        table1 = GetTableFromData(ExportName, 0);
        table2Rus = GetTableFromData(ExportName, 1);
        table2Pol = GetTableFromData(ExportName, 2);
      }

      /// <summary>
      /// Mutates only the surname, and only names of three or more letters. Any 'f' in traits means
      /// feminine. The checks run in order, and the first match wins. Examples: "Kalin" becomes
      /// "Kalina". "Brovoy" becomes "Brovaya" rather than taking the later y rule. "Kovalski"
      /// becomes "Kovalska" when feminine and "Kovalskj" otherwise. "Beliy" becomes "Beliaya".
      /// </summary>
      string femRUS(IRng rng, string name, string traits)
      { 
        if (name == null || name.Length < 3) return name;
        char last = name[name.Length - 1];
        char last1 = name[name.Length - 2];
        char last2 = name[name.Length - 3];
        bool fem = traits != null && traits.IndexOf('f') >= 0;

        if (name != null)
        {
          if(fem
            && (last1 == 'o' || last1 == 'e')
            && last2 == 'v')
          {
            return name + "a";
          }
          if(fem
            && last1 == 'i'
            && last == 'n')
          {
            return name + "a";
          }
          if(fem
            && last1== 'o'
            && last == 'y')
          {
            return name.Substring(0, name.Length - 2) + "aya";
          }
          if (last2 == 's'
            && last1 == 'k'
            && last == 'i')
          {
            if (fem)
            {
              return name.Substring(0, name.Length - 1) + "a";
            }
            return name.Substring(0, name.Length - 1) + "j";
          }
          if(fem 
            && last == 'y')
          {
            return name.Substring(0, name.Length - 1) + "aya";
          }
        }

        return name;
      }

      /// <summary>
      /// Only a feminine "-ski" surname changes, for example "Kowalski" becomes "Kowalskaya". Other
      /// names pass through unchanged.
      /// </summary>
      string femPOL(IRng rng, string name, string traits)
      {
        if (name == null || name.Length < 3) return name;
        char last = name[name.Length - 1];
        char last1 = name[name.Length - 2];
        char last2 = name[name.Length - 3];
        bool fem = traits != null && traits.IndexOf('f') >= 0;

        if (name != null)
        {
          if (last2 == 's'
              && last1 == 'k'
              && last == 'i')
          {
            if (fem)
            {
              return name.Substring(0, name.Length - 1) + "aya";
            }
          }
        }

        return name;
      }

      /// <summary>
      /// Picks the Polish surname set with chance 1 in 20, assuming the draw yields 0 to 19.
      /// Otherwise it uses the Russian set. First names come from a shared table and are never
      /// mutated.
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        if (rng.GenerateInt(20) == 0)
        {
          return GenerateFirstLast(rng, table1, null, table2Pol, femPOL, traits);
        }
        return GenerateFirstLast(rng, table1, null, table2Rus, femRUS, traits);
      }
    }

    //------------------------------------------
    public class NorseNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "norse"; } }

      Dictionary<string, string[]> table1;
      Dictionary<string, string[]> table2;
      Dictionary<string, string[]> table3;

      public NorseNameGenerator()
      {
        table1 = GetTableFromData(ExportName, 0);
        table2 = GetTableFromData(ExportName, 1);
        table3 = GetTableFromData(ExportName, 2);
      }

      /// <summary>
      /// An empty name is replaced by "Ek" so the indexing below stays in range. Short names read a
      /// space in place of the missing letters.
      /// </summary>
      string femNOR(IRng rng, string name, string traits)
      {
        if (!XDebug.Verify(!string.IsNullOrEmpty(name))) name = "Ek";
        char last = name[name.Length - 1];
        char last1 = name.Length > 1 ? name[name.Length - 2] : ' ';
        char last2 = name.Length > 2 ? name[name.Length - 3] : ' ';
        bool fem = traits != null && traits.IndexOf('f') >= 0;

        // A feminine "-son" or "-sen" surname loses those three letters and takes a suffix from a
        // draw of 0 to 7. Draws 0 and 1 add "dóttir", 2 adds "datter" and 3 adds "dotter". Draws 4
        // to 7 keep the name unchanged. Example: "Halvarson" becomes "Halvardóttir".
        if (last2 == 's'
          && (last1 == 'o' || last1 == 'e')
          && last == 'n'
          && fem)
        {
          var rngVal = rng.GenerateInt(8);

          if (rngVal < 2)
          { 
            return name.Substring(0, name.Length - 3) + "dóttir";
          }
          if (rngVal == 2)
          {
            return name.Substring(0, name.Length - 3) + "datter";
          }
          if (rngVal == 3)
          {
            return name.Substring(0, name.Length - 3) + "dotter";
          }
          return name;
        }

        // Other feminine names under 10 characters lose a trailing 's' and take the same weighted
        // suffixes. Example: "Ulfs" becomes "Ulfdóttir". Draws 4 to 7 fall through unchanged.
        if(fem 
          && name.Length < 10)
        {
          int end = name.Length - (last == 's' ? 1 : 0);
          var rngVal = rng.GenerateInt(8);

          if (rngVal < 2)
          {
            return name.Substring(0, end) + "dóttir";
          }
          if (rngVal == 2)
          {
            return name.Substring(0, end) + "datter";
          }
          if (rngVal == 3)
          {
            return name.Substring(0, end) + "dotter";
          }
        }
        return name;
      }

      public override string Generate(IRng rng, string traits, int level)
      {
        for (int i = 0; i < MaxAttempts; ++i)
        { 
          // From a draw of 0 to 99, values 0 to 49 give first name plus mutated patronymic from
          // table2. Values 50 to 89 give first name plus a table3 word. Values 90 to 99 give a
          // single first name.
          int r = rng.GenerateInt(100);

          if (r < 50)
          {
            string result = GenerateFirstLast(rng, table1, null, table2, femNOR, traits);
            if (result != null)
            {
              return result;
            }
          }
          else if (r < 90)
          {
            string result = GenerateFirstLast(rng, table1, table3, traits);
            if (result != null)
            {
              return result;
            }
          }
          else
          {
            string result = GenerateSingle(rng, table1, traits);
            if (result != null)
            {
              return result;
            }
          }
        }

        XDebug.Verify(false);
        return "No Name";
      }
    }

    //------------------------------------------
    public class BeastNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "beast"; } }
      Dictionary<string, string[]> table1;
      Dictionary<string, string[]> table2;

      public BeastNameGenerator()
      {
        table1 = GetTableFromData(ExportName, 0);
        table2 = GetTableFromData(ExportName, 1);
      }

      /// <summary>
      /// Builds one run-together word from two parts, for example a prefix and a suffix, with no
      /// space.
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        return GenerateCompound(rng, table1, table2, traits);
      }
    }

    //------------------------------------------
    public class MesoNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "meso"; } }
      Dictionary<string, string[]> tableQ1;
      Dictionary<string, string[]> tableQ2;
      Dictionary<string, string[]> tableT;

      public MesoNameGenerator()
      {
        tableQ1 = GetTableFromData(ExportName, 0);
        tableQ2 = GetTableFromData(ExportName, 1);
        tableT = GetTableFromData(ExportName, 2);
      }

      /// <summary>
      /// Joins the two Q tables as first and last names.
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        return GenerateFirstLast(rng, tableQ1, tableQ2, traits);
      }
    }
    
    //------------------------------------------
    public class HolcanNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "holcan"; } }

      /// <summary>
      /// Needs no tables. Levels below 5 get the "UH-" prefix and higher levels get "UHA-". The
      /// number is zero-padded to three digits, so 7 prints as "UH-007".
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        if (level < 5)
        {
          return string.Format("UH-{0:000}", rng.GenerateInt(1, 999));
        }
        else
        {
          return string.Format("UHA-{0:000}", rng.GenerateInt(1, 999));
        }
      }
    }
	
    public class TemplateNameGenerator : NameGenerator
    {
      public override string ExportName { get { return "template"; } }

      /// <summary>
      /// Built in memory rather than loaded from the resource. It is not registered in Init.
      /// </summary>
      Dictionary<string, string[]> table1 = new Dictionary<string, string[]>();

      public TemplateNameGenerator()
      {
        if (table1.Count > 0) return;

        table1.Add("", new string[] { "Name" });

        table1.Add("m", new string[] { "Male name" });
        table1.Add("f", new string[] { "Female name" });
      }


      /// <summary>
      /// Example: with traits "f", the empty key and "f" both match, each holding one word. Pick
      /// keeps "Name" first with a total of 1, then replaces it with "Female name" when a draw
      /// below 2 is 0. Each outcome has chance 1/2.
      /// </summary>
      public override string Generate(IRng rng, string traits, int level)
      {
        return GenerateSingle(rng, table1, traits);
      }
    }
  }
}
