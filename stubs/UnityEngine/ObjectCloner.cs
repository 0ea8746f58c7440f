// Stand-in for Unity's Instantiate: copies a hierarchy (or a loose object) field by field, pointing inner references at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, MethodInfo> s_adders = new Dictionary<Type, MethodInfo>();

        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                return CloneLoose(original, map);
            }
            GameObject root = CloneHierarchy(source, parent, worldSpace, position, rotation, map);
            return original is GameObject ? root : (Object)map[original];
        }

        private static Object CloneLoose(Object original, Dictionary<object, object> map)
        {
            var copy = (Object)NewInstance(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            copy.OnCloned(original);
            if (copy is ScriptableObject)
            {
                EngineLoop.WakeLoose(copy);
            }
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldSpace, Vector3? position,
            Quaternion? rotation, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyObjects(source, null, map, pairs);
            foreach (var pair in pairs)
            {
                if (pair.Key is Behaviour b)
                {
                    ((Behaviour)pair.Value).m_enabled = b.m_enabled;
                }
                if (!(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            foreach (var pair in pairs)
            {
                pair.Value.OnCloned(pair.Key);
            }
            root.name = source.name + "(Clone)";

            Transform t = root.transform;
            Transform st = source.transform;
            t.AttachRaw(parent);
            if (position.HasValue)
            {
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent == null || worldSpace)
            {
                t.SetPositionAndRotation(st.position, st.rotation);
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    Vector3 ws = st.lossyScale;
                    t.localScale = new Vector3(ps.x == 0f ? 0f : ws.x / ps.x, ps.y == 0f ? 0f : ws.y / ps.y, ps.z == 0f ? 0f : ws.z / ps.z);
                }
            }
            if (root.activeInHierarchy)
            {
                EngineLoop.HierarchyActiveChanged(root, true);
            }
            return root;
        }

        // Makes the copy objects and components (no callbacks yet) and records original -> copy.
        private static GameObject CopyObjects(GameObject source, Transform parentCopy, Dictionary<object, object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(source.name)
            {
                layer = source.layer,
                tag = source.tag
            };
            copy.m_activeSelf = source.m_activeSelf;
            copy.m_dontDestroyOnLoad = false;
            copy.transform.AttachRaw(parentCopy);
            copy.transform.CopyLocalFrom(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add(new KeyValuePair<Component, Component>(source.transform, copy.transform));
            foreach (Component c in source.m_components)
            {
                if (c.m_destroyed || c is Transform)
                {
                    continue;
                }
                Component cc = copy.AddComponentRaw(c.GetType());
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in source.transform.m_children)
            {
                CopyObjects(child.gameObject, copy.transform, map, pairs);
            }
            return copy;
        }

        private static object NewInstance(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // Instance fields declared below the engine's own base classes that Unity serializes: all but [NonSerialized] ones
        // and delegates in the engine's own types; in scripts, the writable public or [SerializeField] ones of a type it
        // serializes. A copy's other fields keep the values a new instance starts with.
        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
            }
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) &&
                 t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    // A field marked [SerializeReference] is copied here only if it also passes
                    // these checks. Unity copies such fields whatever their declared type, even an
                    // interface or abstract class, and keeps the references they share.
                    if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType) && (t.Assembly == typeof(Object).Assembly
                        || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serialized(f.FieldType, true))))
                    {
                        list.Add(f);
                    }
                }
            }
            FieldInfo[] result = list.ToArray();
            lock (s_fields)
            {
                s_fields[type] = result;
            }
            return result;
        }

        // Primitives, enums, strings, engine objects and [Serializable] types of the scripts or the engine, or (outermost)
        // an array or List<> of them.
        private static bool Serialized(Type type, bool outer)
        {
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                return outer && (!type.IsArray || type.GetArrayRank() == 1)
                    && Serialized(type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0], false);
            }
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                || ((type.Attributes & TypeAttributes.Serializable) != 0 && !type.IsAbstract && !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal));
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out object mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || value is Type || value is MemberInfo)
            {
                return value;
            }
            if (type.IsValueType)
            {
                if (FieldsOf(type).Length == 0 || !HasReferences(type))
                {
                    return value;
                }
                object boxed = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dict)
                {
                    copy[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                }
                return copy;
            }
            if (value is IEnumerable items && type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null && AdderOf(type) != null)
            {
                object copy = Activator.CreateInstance(type);
                map[value] = copy;
                MethodInfo add = AdderOf(type);
                foreach (object item in items)
                {
                    add.Invoke(copy, new[] { CopyValue(item, map) });
                }
                return copy;
            }
            // Here, a plain [Serializable] object that two fields reach stays one shared copy
            // through the map, and a null one stays null (see the null check at the top). Unity
            // serializes such values inline, so after Instantiate each field holds its own
            // instance, and a null field of such a class gets a new instance.
            if ((type.Attributes & TypeAttributes.Serializable) != 0 && !(value is IEnumerable))
            {
                object copy = NewInstance(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        private static MethodInfo AdderOf(Type type)
        {
            lock (s_adders)
            {
                if (!s_adders.TryGetValue(type, out MethodInfo add))
                {
                    Type[] args = type.GetGenericArguments();
                    add = args.Length == 1 ? type.GetMethod("Add", new[] { args[0] }) : null;
                    s_adders[type] = add;
                }
                return add;
            }
        }

        private static bool HasReferences(Type valueType)
        {
            foreach (FieldInfo f in FieldsOf(valueType))
            {
                Type ft = f.FieldType;
                if (!ft.IsPrimitive && !ft.IsEnum && (!ft.IsValueType || HasReferences(ft)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
