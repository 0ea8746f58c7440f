/*
 * Holds fixed geometry for a left and a right chain side as read-only statics, with every position
 * multiplied by 0.01 to turn centimetres into metres. Each side pairs one pivot and one bob with
 * ten points, and the point arrays line up by index with their share and clearance arrays.
 */
using UnityEngine;

namespace Yuletide.Items.Armor
{
	internal static class ChainSwingData
	{
		// Per side: chain pivot, bob centre and points (given in centimetres),
		// the points' shares and their left/right clearances.
		public static readonly Vector3 PivotL = new Vector3(-0.1422f, 0.012f, 1.1019f) * 0.01f;
		public static readonly Vector3 BobL = new Vector3(-0.2808f, -0.0083f, 0.8176f) * 0.01f;
		/// <summary>
		/// Ten points; index i here matches index i in ShareL, ClearLeftL and ClearRightL, so
		/// adding or removing a point means editing all four arrays.
		/// </summary>
		public static readonly Vector3[] PointsL = new Vector3[]
		{
			new Vector3(-0.2366f, 0.0251f, 0.6879f) * 0.01f,
			new Vector3(-0.1682f, -0.1842f, 1.055f) * 0.01f,
			new Vector3(-0.1426f, 0.2075f, 1.0562f) * 0.01f,
			new Vector3(-0.169f, -0.1366f, 0.8322f) * 0.01f,
			new Vector3(-0.1583f, 0.1747f, 0.8322f) * 0.01f,
			new Vector3(-0.2919f, 0.0608f, 0.8401f) * 0.01f,
			new Vector3(-0.2769f, -0.0604f, 0.7993f) * 0.01f,
			new Vector3(-0.1881f, 0.185f, 0.9465f) * 0.01f,
			new Vector3(-0.2106f, -0.1723f, 0.9353f) * 0.01f,
			new Vector3(-0.2026f, 0.13f, 0.7393f) * 0.01f,
		};
		/// <summary>
		/// The first point's share is 1 and the others lie between 0.162 and 0.88.
		/// </summary>
		public static readonly float[] ShareL = new float[]
		{
			1f, 0.162f, 0.167f, 0.704f, 0.653f, 0.66f, 0.7f, 0.317f, 0.417f, 0.88f,
		};
		/// <summary>
		/// On this side each left clearance, 0.1284 to 0.2205, is below the right clearance at the
		/// same index, 0.3025 to 0.3997; the right side has this the other way round.
		/// </summary>
		public static readonly float[] ClearLeftL = new float[]
		{
			0.1284f, 0.2078f, 0.1976f, 0.1762f, 0.1547f, 0.1883f, 0.1927f, 0.1837f, 0.2205f, 0.134f,
		};
		public static readonly float[] ClearRightL = new float[]
		{
			0.3456f, 0.3352f, 0.313f, 0.3208f, 0.3025f, 0.3997f, 0.3945f, 0.3357f, 0.37f, 0.3249f,
		};
		public static readonly Vector3 PivotR = new Vector3(0.1404f, 0.008f, 1.1103f) * 0.01f;
		public static readonly Vector3 BobR = new Vector3(0.277f, -0.0091f, 0.817f) * 0.01f;
		/// <summary>
		/// Same layout as PointsL with every x positive; keep its ten entries aligned with ShareR,
		/// ClearLeftR and ClearRightR.
		/// </summary>
		public static readonly Vector3[] PointsR = new Vector3[]
		{
			new Vector3(0.237f, 0.0433f, 0.689f) * 0.01f,
			new Vector3(0.1605f, -0.1853f, 1.0527f) * 0.01f,
			new Vector3(0.1419f, 0.2058f, 1.0562f) * 0.01f,
			new Vector3(0.155f, -0.1421f, 0.8178f) * 0.01f,
			new Vector3(0.1454f, 0.1754f, 0.842f) * 0.01f,
			new Vector3(0.2889f, -0.0449f, 0.8248f) * 0.01f,
			new Vector3(0.2793f, 0.1092f, 0.8483f) * 0.01f,
			new Vector3(0.201f, -0.1884f, 0.9286f) * 0.01f,
			new Vector3(0.2148f, -0.0753f, 0.7309f) * 0.01f,
			new Vector3(0.2027f, 0.1556f, 0.7406f) * 0.01f,
		};
		/// <summary>
		/// Again the first share is 1; the rest run from 0.162 to 0.9.
		/// </summary>
		public static readonly float[] ShareR = new float[]
		{
			1f, 0.162f, 0.168f, 0.688f, 0.629f, 0.682f, 0.659f, 0.424f, 0.9f, 0.876f,
		};
		public static readonly float[] ClearLeftR = new float[]
		{
			0.3458f, 0.3298f, 0.3114f, 0.3126f, 0.2919f, 0.4022f, 0.3942f, 0.3709f, 0.3412f, 0.3334f,
		};
		public static readonly float[] ClearRightR = new float[]
		{
			0.1283f, 0.2067f, 0.1958f, 0.1779f, 0.1523f, 0.1965f, 0.1912f, 0.2309f, 0.1535f, 0.1533f,
		};
	}
}
