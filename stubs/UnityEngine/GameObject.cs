// Stand-in for UnityEngine.GameObject: a named, layered, tagged holder of components with an active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private readonly Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)AddComponentRaw(typeof(Transform));
            EngineLoop.RegisterGameObject(this);
        }

        public Transform transform => m_transform;

        /// <summary>
        /// Any int is stored as the layer here, while Unity accepts only layers 0 to 31 and reports
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag that is not defined
        /// in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                {
                    return false;
                }
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object is skipped silently here, while Unity throws
            // MissingReferenceException when SetActive is called on a destroyed GameObject.
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                EngineLoop.HierarchyActiveChanged(this, now);
            }
        }

        // Creates and attaches a component without any callback (Instantiate wakes copies itself).
        internal Component AddComponentRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            EngineLoop.RegisterComponent(c);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            // A destroyed object gives null here, while Unity throws MissingReferenceException
            // when a destroyed GameObject is used.
            if (m_destroyed)
            {
                return null;
            }
            if (componentType == typeof(Transform))
            {
                Debug.LogError("Can't add component 'Transform' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && t != typeof(Transform) && GetComponent(t) == null)
                    {
                        AddComponent(t);
                    }
                }
            }
            // DisallowMultipleComponent is not checked, so a second component of the same type is
            // always added, unlike Unity, which refuses it.
            Component c = AddComponentRaw(componentType);
            if (activeInHierarchy)
            {
                EngineLoop.ActivateComponent(c);
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// A type that is neither a Component nor an interface just finds nothing and gives null
        /// here, while Unity's GetComponent throws ArgumentException for it.
        /// </summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Component[] GetComponents(Type type)
        {
            var result = new List<Component>();
            Collect(this, type, false, true, false, result);
            return result.ToArray();
        }

        public T[] GetComponents<T>() => Cast<T>(GetComponents(typeof(T)));

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            Collect(this, type, true, includeInactive, true, result);
            return result.Count > 0 ? result[0] : null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            Collect(this, type, true, includeInactive, false, result);
            return result.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Cast<T>(GetComponentsInChildren(typeof(T), includeInactive));

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            Component[] all = GetComponentsInParent(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T GetComponentInParent<T>(bool includeInactive = false) =>
            (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Collect(t.gameObject, type, false, true, false, result);
                }
            }
            return result.ToArray();
        }

        // Depth-first: the object's own components, then each child's subtree in sibling order.
        private static bool Collect(GameObject go, Type type, bool children, bool includeInactive, bool firstOnly, List<Component> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    result.Add(c);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            if (children)
            {
                foreach (Transform child in go.m_transform.m_children.ToArray())
                {
                    if (Collect(child.gameObject, type, true, includeInactive, firstOnly, result))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static T[] Cast<T>(Component[] components)
        {
            var result = new T[components.Length];
            for (int i = 0; i < components.Length; i++)
            {
                result[i] = (T)(object)components[i];
            }
            return result;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                EngineLoop.HierarchyActiveChanged(this, false);
            }
            var tree = new List<GameObject>();
            CollectTree(tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    EngineLoop.CallOnDestroy(c);
                }
            }
            foreach (GameObject go in tree)
            {
                go.m_destroyed = true;
                EngineLoop.UnregisterGameObject(go);
                foreach (Component c in go.m_components)
                {
                    c.m_destroyed = true;
                }
            }
            Transform p = m_transform.m_parent;
            if (p != null)
            {
                p.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
        }

        private void CollectTree(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.CollectTree(tree);
            }
        }
    }
}
