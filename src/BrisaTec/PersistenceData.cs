/*
 * Serializes IPersistenceData objects to JSON as an extension method and parses them back. Writing
 * uses a fixed set of Json option flags, and every parse turns on versioning.
 */
using System;
using MoonaExt;

namespace BrisaTec
{
  public static class PersistenceData
  {
    public static string WriteToJson(this IPersistenceData data)
    {
      // Enums are written as names, values are not masked, and version information is included
      // with the persistence flag.
      return BrisaTec.Util.Json.Write(data, BrisaTec.Util.Json.OptionFlags.WriteEnumsAsStrings | BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.WriteVersion | BrisaTec.Util.Json.OptionFlags.Persistence, int.MaxValue);
    }

    public static T Parse<T>(string str) where T : class, IPersistenceData
    {
      T result;
      // A failed parse yields null, because T is a class and default(T) is null.
      return Util.Json.Parse(str, out result, BrisaTec.Util.Json.OptionFlags.PerformVersioning) == false ? default(T) : result;
    }

    public static T Parse<T>(string str, out string error) where T : class, IPersistenceData
    {
      T result;
      return Util.Json.Parse(str, out result, out error, BrisaTec.Util.Json.OptionFlags.PerformVersioning) == false ? default(T) : result;
    }

    public static object Parse(string str, Type expectedType, out string error)
    {
      object result;
      // The success flag is ignored; whatever the call leaves in result is returned, and failure
      // details stay in error.
      Util.Json.Parse(str, expectedType, BrisaTec.Util.Json.OptionFlags.PerformVersioning, out result, out error);
      return result;
    }
  }
}
