// Stand-in for UnityEngine.Component: something attached to a GameObject, with look-ups that forward to it.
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

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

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
