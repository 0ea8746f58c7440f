// Stand-in for UnityEngine.Object: names, instance ids, the destroyed-is-null rule, Destroy, Instantiate and Find.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public class Object
    {
        private static int s_nextInstanceId;

        private readonly int m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => m_name;

        internal virtual void SetObjectName(string value) => m_name = value ?? "";

        public int GetInstanceID() => m_instanceId;

        public override int GetHashCode() => m_instanceId;

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return m_destroyed;
            }
            return ReferenceEquals(this, other);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed;
            bool yNull = y is null || y.m_destroyed;
            if (x is null || y is null)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_destroyed;

        // Hook for stand-ins whose state needs more than the field copy that Instantiate makes.
        protected internal virtual void OnCloned(Object source)
        {
        }

        // Tears the object down now; GameObject and Component extend it with their callbacks.
        internal virtual void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            EngineLoop.CallMessage(this, EngineLoop.Messages.For(GetType()).OnDisable);
            EngineLoop.CallMessage(this, EngineLoop.Messages.For(GetType()).OnDestroy);
            m_destroyed = true;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed)
            {
                return;
            }
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so an asset is torn down like any other
        /// object; Unity refuses to destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_destroyed)
            {
                return;
            }
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null)
            {
                return;
            }
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            }
            else
            {
                target.m_dontDestroyOnLoad = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in FindLive(typeof(T), includeInactive))
            {
                result.Add((T)o);
            }
            return result.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                Array.Sort(found, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found;
        }

        // Live GameObjects (in creation order) and the components on them that are of the type.
        private static List<Object> FindLive(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    result.Add(go);
                    continue;
                }
                foreach (Component c in go.m_components)
                {
                    if (!c.m_destroyed && type.IsInstanceOfType(c))
                    {
                        result.Add(c);
                    }
                }
            }
            return result;
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)ObjectCloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)ObjectCloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)ObjectCloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)ObjectCloner.Clone(original, null, true, position, rotation);
    }

    // Stand-in for UnityEngine.ScriptableObject: a data object that gets Awake/OnEnable when created.
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.WakeLoose(so);
            return so;
        }
    }
}
