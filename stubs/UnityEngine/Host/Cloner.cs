// Engine stand-in: Instantiate. Clones a GameObject hierarchy with its components: the serialized fields of each
// script (public or [SerializeField], of serializable types) are copied, engine components copy all their fields
// but [NonSerialized] ones; delegates (listeners added from code) are not copied; references to objects inside the
// cloned hierarchy point to the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly object Skip = new object();
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? placement)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Type type = original.GetType();
                var copy = (Object)Activator.CreateInstance(type, true);
                map[original] = copy;
                CopyFields(original, copy, type, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Messages.Call(copy, "Awake");
                    Messages.Call(copy, "OnEnable");
                }
                return copy;
            }

            var pairs = new List<(Component source, Component copy)>();
            Scene scene = parent != null ? parent.root.gameObject.m_Scene : SceneManager.SceneForNewObjects;
            GameObject root = CreateCopy(sourceRoot, scene, map, pairs);
            root.name = sourceRoot.name + "(Clone)";
            foreach (var (source, copy) in pairs)
            {
                CopyFields(source, copy, source.GetType(), map);
                if (source is Transform st) ((Transform)copy).CopyLocal(st);
                if (source is Behaviour sb) ((Behaviour)copy).m_Enabled = sb.m_Enabled;
            }

            Transform rootTransform = root.transform;
            if (parent != null)
            {
                rootTransform.m_Parent = parent;
                parent.m_Children.Add(rootTransform);
            }
            if (placement.HasValue)
            {
                rootTransform.position = placement.Value.position;
                rootTransform.rotation = placement.Value.rotation;
            }
            else if (parent != null && worldPositionStays)
            {
                rootTransform.position = sourceRoot.transform.position;
                rootTransform.rotation = sourceRoot.transform.rotation;
                Vector3 world = sourceRoot.transform.lossyScale, parentScale = parent.lossyScale;
                rootTransform.localScale = new Vector3(world.x / parentScale.x, world.y / parentScale.y, world.z / parentScale.z);
            }

            foreach (var (_, copy) in pairs) PlayerLoop.Added(copy);
            return (Object)map[original];
        }

        static GameObject CreateCopy(GameObject source, Scene scene, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, scene) { tag = source.tag, layer = source.layer };
            go.m_ActiveSelf = source.m_ActiveSelf;
            map[source] = go;
            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (copy is Transform t) go.SetTransform(t);
                else
                {
                    copy.m_GameObject = go;
                    go.m_Components.Add(copy);
                }
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject childCopy = CreateCopy(child.m_GameObject, scene, map, pairs);
                childCopy.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(childCopy.transform);
            }
            return go;
        }

        static bool IsCoreBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) ||
            t == typeof(Transform) || t == typeof(ScriptableObject);

        static void CopyFields(object source, object copy, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(object) && !IsCoreBase(t); t = t.BaseType)
            {
                bool engine = t.Assembly == EngineAssembly;
                foreach (FieldInfo field in t.GetFields(Flags))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || (!engine && !IsSerialized(field))) continue;
                    object value = CopyValue(field.GetValue(source), engine, map);
                    if (value != Skip) field.SetValue(copy, value);
                }
            }
        }

        static bool IsSerialized(FieldInfo field) =>
            !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));

        static object CopyValue(object value, bool engine, Dictionary<object, object> map)
        {
            // A null field of a custom serializable class stays null in the copy here, unlike
            // Unity, whose serializer (without [SerializeReference]) gives the clone a new default
            // instance of that class.
            if (value == null) return null;
            // Here an object reached through several fields or elements maps to one shared copy,
            // so sharing and cycles carry over to the clone; Unity's serializer (without
            // [SerializeReference]) copies each such field separately, so the clone's fields point
            // to distinct objects.
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (value is Delegate) return Skip;
            if (value is Array array && array.Rank == 1)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    object item = Element(array.GetValue(i), engine, map);
                    if (item != Skip) copy.SetValue(item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value)
                {
                    object element = Element(item, engine, map);
                    if (element != Skip) copy.Add(element);
                }
                return copy;
            }
            bool ownType = type.Assembly == EngineAssembly || (type.IsDefined(typeof(SerializableAttribute), false) && !IsSystem(type));
            if (ownType)
            {
                object copy = type.GetConstructor(Flags, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, type, map);
                return copy;
            }
            if (!engine) return Skip;
            // Another collection of an engine component (a dictionary of parameters...): a copy of it, not the same one.
            if (value is IEnumerable && type.GetConstructor(new[] { type }) != null) return Activator.CreateInstance(type, value);
            return value;
        }

        // An element of an array or list: what can't be copied is shared, but delegates are left out.
        static object Element(object item, bool engine, Dictionary<object, object> map)
        {
            object copy = CopyValue(item, engine, map);
            return copy == Skip && !(item is Delegate) ? item : copy;
        }

        static bool IsSystem(Type type)
        {
            string assembly = type.Assembly.GetName().Name;
            return assembly == "System.Private.CoreLib" || assembly.StartsWith("System.", StringComparison.Ordinal);
        }
    }
}
