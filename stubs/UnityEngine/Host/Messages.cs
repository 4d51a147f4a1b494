// Engine stand-in: finds and calls the life-cycle messages (Awake, Start, Update ...) of scripts by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Cache = new Dictionary<(Type, string, int), MethodInfo>();

        // The most derived instance method of that name and number of parameters.
        internal static MethodInfo Find(Type type, string name, int parameters)
        {
            if (s_Cache.TryGetValue((type, name, parameters), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(Object); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(Flags))
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == parameters) { found = m; break; }
            s_Cache[(type, name, parameters)] = found;
            return found;
        }

        // Calls the message if the script has it; an exception is logged, as the engine does.
        internal static object Call(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name, 0);
            return m == null ? null : Invoke(target, m, null);
        }

        internal static void Call(Object target, string name, bool argument)
        {
            MethodInfo m = Find(target.GetType(), name, 1);
            if (m != null) Invoke(target, m, new object[] { argument });
        }

        static object Invoke(Object target, MethodInfo m, object[] arguments)
        {
            try
            {
                return m.Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
