/*
 * Bends the upper part of a mesh toward a spring-driven point that trails the object's motion.
 * Start copies the mesh, weights each vertex by height and finds the tip; each LateUpdate steps
 * the spring, clamps its lag and rewrites the copy's vertices from the untouched base positions.
 */
using UnityEngine;

namespace Yuletide.Items.Armor
{
	// Damped-spring sway. The upper part of the mesh bends toward a spring-driven
	// tip that lags behind the object's motion.
	internal class HatSway : MonoBehaviour
	{
		public float Stiffness = 60f;
		public float Damping = 7f;
		public float MaxLag = 0.12f;
		public float Gravity = 0.6f;

		private Mesh _mesh;
		private Vector3[] _base;
		private Vector3[] _work;
		private float[] _weights;
		private Vector3 _tipLocal;
		private Vector3 _pos;
		private Vector3 _vel;
		private bool _ready;

		private void Start()
		{
			var filter = GetComponent<MeshFilter>();
			// Reading vertices needs a readable mesh; without one the component disables itself
			// and LateUpdate never runs.
			if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) { enabled = false; return; }
			// Working on a copy leaves the shared asset unchanged; OnDestroy frees the copy.
			_mesh = Instantiate(filter.sharedMesh);
			filter.sharedMesh = _mesh;
			_base = _mesh.vertices;
			_work = new Vector3[_base.Length];
			_weights = new float[_base.Length];
			var up = transform.InverseTransformDirection(Vector3.up).normalized;
			var min = float.MaxValue;
			var max = float.MinValue;
			foreach (var v in _base)
			{
				var h = Vector3.Dot(v, up);
				if (h < min) min = h;
				if (h > max) max = h;
			}
			// Vertices above 30% of the height sway, weighted quadratically; the
			// topmost ones give the tip.
			var start = min + (max - min) * 0.3f;
			var tipSum = Vector3.zero;
			var tipCount = 0;
			for (var i = 0; i < _base.Length; i++)
			{
				// With min 0 and max 1, start is 0.3, so a vertex at height 0.65 gets t 0.5 and
				// weight 0.25, and vertices above 0.895 count toward the tip.
				var t = Mathf.Clamp01((Vector3.Dot(_base[i], up) - start) / Mathf.Max(0.0001f, max - start));
				_weights[i] = t * t;
				if (t > 0.85f) { tipSum += _base[i]; tipCount++; }
			}
			// If all heights are equal, every t is 0 and none passes 0.85, so the tip falls back
			// to up times max.
			_tipLocal = tipCount > 0 ? tipSum / tipCount : up * max;
			_pos = transform.TransformPoint(_tipLocal);
			_vel = Vector3.zero;
			_ready = true;
		}

		private void LateUpdate()
		{
			if (!_ready) return;
			// Capping the step at 0.05 s keeps one long frame from overshooting the explicit
			// spring update.
			var dt = Mathf.Min(Time.deltaTime, 0.05f);
			if (dt <= 0f) return;
			var anchor = transform.TransformPoint(_tipLocal);
			var accel = (anchor - _pos) * Stiffness - _vel * Damping + Vector3.down * Gravity;
			_vel += accel * dt;
			_pos += _vel * dt;
			var lag = _pos - anchor;
			if (lag.magnitude > MaxLag) { lag = lag.normalized * MaxLag; _pos = anchor + lag; }
			var offset = transform.InverseTransformVector(lag);
			for (var i = 0; i < _base.Length; i++)
				_work[i] = _base[i] + offset * _weights[i];
			_mesh.vertices = _work;
			_mesh.RecalculateNormals();
		}

		private void OnDestroy()
		{
			if (_mesh != null) Destroy(_mesh);
		}
	}
}
