namespace UnityEngine { } namespace UnityEngine.Rendering { }
