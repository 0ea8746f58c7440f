// Stand-in for UnityEngine.Component: something attached to a GameObject, with look-ups that forward to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal int m_sequence;
        internal int m_executionOrder;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableCalled;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        internal override string GetObjectName() => m_gameObject != null ? m_gameObject.name : base.GetObjectName();

        internal override void SetObjectName(string value)
        {
            if (m_gameObject != null)
            {
                m_gameObject.name = value;
            }
            else
            {
                base.SetObjectName(value);
            }
        }

        // Behaviours say whether they are switched on; every other component always is.
        internal virtual bool IsSwitchedOn => true;

        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);

        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            m_gameObject.GetComponentInChildren(type, includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            m_gameObject.GetComponentsInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) =>
            m_gameObject.GetComponentsInChildren(includeInactive, results);

        public Component GetComponentInParent(Type type, bool includeInactive = false) =>
            m_gameObject.GetComponentInParent(type, includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) =>
            m_gameObject.GetComponentsInParent(type, includeInactive);

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        // Destroying a component: OnDisable, OnDestroy, then it leaves its GameObject.
        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            EngineLoop.DeactivateComponent(this, false);
            EngineLoop.CallOnDestroy(this);
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }
}
