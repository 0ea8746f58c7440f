/*
 * Holds rope shapes and anchor tables for four strands labelled LA, LB, RA and RB, as read-only
 * statics built once when the class is first used. Nodes gives each strand 25 points, multiplied
 * by 0.01 to turn centimetres into metres, in the strand order LA, LB, RA, RB. AnchorBones and
 * AnchorWeights are jagged tables with identical nesting: four outer entries, each holding two
 * lists, with one weight for each bone name. SkirtSwing.Fit walks strand indexes 0 to 3 in the
 * same LA, LB, RA, RB order when it looks up the YuleLink cards it hands to ChainRope.
 */
using UnityEngine;

namespace Yuletide.Items.Armor
{
	/// <summary>
	/// Every strand in Nodes has exactly 25 nodes, so a node index valid for one strand is valid
	/// for all four. LA and RA start at the same point mirrored in x, (∓0.1546, −0.1468, 1.151)
	/// before scaling. SkirtSwing.WithLinks adds 24 Link names per strand label, one fewer than the
	/// node count here.
	/// </summary>
	internal static class RopeData
	{
		// Node positions per strand (given in centimetres).
		public static readonly Vector3[][] Nodes = new Vector3[][]
		{
			new Vector3[] { // LA
				new Vector3(-0.1546f, -0.1468f, 1.151f) * 0.01f,
				new Vector3(-0.157f, -0.1573f, 1.113f) * 0.01f,
				new Vector3(-0.1621f, -0.1651f, 1.0749f) * 0.01f,
				new Vector3(-0.1658f, -0.1668f, 1.0356f) * 0.01f,
				new Vector3(-0.1745f, -0.1689f, 0.9971f) * 0.01f,
				new Vector3(-0.1859f, -0.1694f, 0.9593f) * 0.01f,
				new Vector3(-0.1996f, -0.1677f, 0.9223f) * 0.01f,
				new Vector3(-0.2167f, -0.1616f, 0.8874f) * 0.01f,
				new Vector3(-0.2368f, -0.1447f, 0.8584f) * 0.01f,
				new Vector3(-0.2525f, -0.114f, 0.8395f) * 0.01f,
				new Vector3(-0.2631f, -0.0785f, 0.8259f) * 0.01f,
				new Vector3(-0.2747f, -0.0417f, 0.8179f) * 0.01f,
				new Vector3(-0.2851f, -0.0037f, 0.8151f) * 0.01f,
				new Vector3(-0.285f, 0.0354f, 0.819f) * 0.01f,
				new Vector3(-0.2771f, 0.073f, 0.8277f) * 0.01f,
				new Vector3(-0.2663f, 0.1085f, 0.8413f) * 0.01f,
				new Vector3(-0.2529f, 0.141f, 0.8592f) * 0.01f,
				new Vector3(-0.2362f, 0.1689f, 0.8814f) * 0.01f,
				new Vector3(-0.2163f, 0.1873f, 0.9098f) * 0.01f,
				new Vector3(-0.1945f, 0.1957f, 0.9415f) * 0.01f,
				new Vector3(-0.1752f, 0.1933f, 0.9757f) * 0.01f,
				new Vector3(-0.159f, 0.1891f, 1.0115f) * 0.01f,
				new Vector3(-0.1446f, 0.1874f, 1.0483f) * 0.01f,
				new Vector3(-0.1317f, 0.1852f, 1.0855f) * 0.01f,
				new Vector3(-0.12f, 0.1801f, 1.1229f) * 0.01f,
			},
			new Vector3[] { // LB
				new Vector3(-0.2283f, -0.1319f, 0.9605f) * 0.01f,
				new Vector3(-0.214f, -0.1363f, 0.9401f) * 0.01f,
				new Vector3(-0.2008f, -0.1418f, 0.917f) * 0.01f,
				new Vector3(-0.1894f, -0.1454f, 0.8916f) * 0.01f,
				new Vector3(-0.1809f, -0.1443f, 0.8645f) * 0.01f,
				new Vector3(-0.177f, -0.1385f, 0.8361f) * 0.01f,
				new Vector3(-0.1791f, -0.1301f, 0.8067f) * 0.01f,
				new Vector3(-0.191f, -0.1204f, 0.7778f) * 0.01f,
				new Vector3(-0.209f, -0.1045f, 0.7534f) * 0.01f,
				new Vector3(-0.2212f, -0.0789f, 0.7344f) * 0.01f,
				new Vector3(-0.2272f, -0.048f, 0.7209f) * 0.01f,
				new Vector3(-0.2339f, -0.016f, 0.7104f) * 0.01f,
				new Vector3(-0.2389f, 0.0173f, 0.7041f) * 0.01f,
				new Vector3(-0.2364f, 0.0512f, 0.7063f) * 0.01f,
				new Vector3(-0.2286f, 0.0825f, 0.7175f) * 0.01f,
				new Vector3(-0.2195f, 0.1097f, 0.7363f) * 0.01f,
				new Vector3(-0.2076f, 0.1344f, 0.7569f) * 0.01f,
				new Vector3(-0.1918f, 0.1538f, 0.7803f) * 0.01f,
				new Vector3(-0.1758f, 0.1648f, 0.8084f) * 0.01f,
				new Vector3(-0.1652f, 0.1668f, 0.8409f) * 0.01f,
				new Vector3(-0.1596f, 0.1654f, 0.8748f) * 0.01f,
				new Vector3(-0.1551f, 0.1654f, 0.9087f) * 0.01f,
				new Vector3(-0.1499f, 0.1688f, 0.9413f) * 0.01f,
				new Vector3(-0.1442f, 0.1767f, 0.9721f) * 0.01f,
				new Vector3(-0.1388f, 0.1881f, 1.0008f) * 0.01f,
			},
			new Vector3[] { // RA
				new Vector3(0.1546f, -0.1468f, 1.151f) * 0.01f,
				new Vector3(0.1573f, -0.1572f, 1.1116f) * 0.01f,
				new Vector3(0.1614f, -0.1647f, 1.0719f) * 0.01f,
				new Vector3(0.1664f, -0.1668f, 1.0315f) * 0.01f,
				new Vector3(0.1771f, -0.1693f, 0.9922f) * 0.01f,
				new Vector3(0.1885f, -0.1693f, 0.953f) * 0.01f,
				new Vector3(0.2029f, -0.1669f, 0.9149f) * 0.01f,
				new Vector3(0.2216f, -0.1587f, 0.8797f) * 0.01f,
				new Vector3(0.2433f, -0.1378f, 0.8529f) * 0.01f,
				new Vector3(0.2591f, -0.1054f, 0.8343f) * 0.01f,
				new Vector3(0.2683f, -0.0677f, 0.8219f) * 0.01f,
				new Vector3(0.275f, -0.0279f, 0.8158f) * 0.01f,
				new Vector3(0.2789f, 0.0126f, 0.816f) * 0.01f,
				new Vector3(0.2774f, 0.0529f, 0.8223f) * 0.01f,
				new Vector3(0.2687f, 0.0909f, 0.834f) * 0.01f,
				new Vector3(0.2554f, 0.1254f, 0.8511f) * 0.01f,
				new Vector3(0.239f, 0.156f, 0.8725f) * 0.01f,
				new Vector3(0.2191f, 0.1787f, 0.8996f) * 0.01f,
				new Vector3(0.1959f, 0.189f, 0.9315f) * 0.01f,
				new Vector3(0.1772f, 0.1914f, 0.9676f) * 0.01f,
				new Vector3(0.161f, 0.1891f, 1.0051f) * 0.01f,
				new Vector3(0.1464f, 0.1876f, 1.0432f) * 0.01f,
				new Vector3(0.1337f, 0.1847f, 1.0819f) * 0.01f,
				new Vector3(0.1225f, 0.1742f, 1.1195f) * 0.01f,
				new Vector3(0.1196f, 0.1534f, 1.1542f) * 0.01f,
			},
			new Vector3[] { // RB
				new Vector3(0.1447f, -0.1629f, 1.0051f) * 0.01f,
				new Vector3(0.1506f, -0.1567f, 0.9722f) * 0.01f,
				new Vector3(0.1495f, -0.1539f, 0.9378f) * 0.01f,
				new Vector3(0.147f, -0.1528f, 0.9031f) * 0.01f,
				new Vector3(0.1481f, -0.1508f, 0.868f) * 0.01f,
				new Vector3(0.1546f, -0.1456f, 0.8339f) * 0.01f,
				new Vector3(0.1661f, -0.137f, 0.8018f) * 0.01f,
				new Vector3(0.1828f, -0.1237f, 0.774f) * 0.01f,
				new Vector3(0.2034f, -0.1039f, 0.7535f) * 0.01f,
				new Vector3(0.2202f, -0.0779f, 0.737f) * 0.01f,
				new Vector3(0.2298f, -0.0467f, 0.7242f) * 0.01f,
				new Vector3(0.2349f, -0.0134f, 0.7139f) * 0.01f,
				new Vector3(0.2384f, 0.0206f, 0.7059f) * 0.01f,
				new Vector3(0.2362f, 0.0555f, 0.7049f) * 0.01f,
				new Vector3(0.2269f, 0.0878f, 0.7148f) * 0.01f,
				new Vector3(0.2169f, 0.1168f, 0.732f) * 0.01f,
				new Vector3(0.2042f, 0.1434f, 0.751f) * 0.01f,
				new Vector3(0.184f, 0.1604f, 0.774f) * 0.01f,
				new Vector3(0.1664f, 0.1696f, 0.8028f) * 0.01f,
				new Vector3(0.1545f, 0.1737f, 0.8356f) * 0.01f,
				new Vector3(0.1472f, 0.1748f, 0.87f) * 0.01f,
				new Vector3(0.1436f, 0.1752f, 0.905f) * 0.01f,
				new Vector3(0.1423f, 0.1785f, 0.9393f) * 0.01f,
				new Vector3(0.143f, 0.1864f, 0.9726f) * 0.01f,
				new Vector3(0.143f, 0.198f, 1.0046f) * 0.01f,
			},
		};

		// Anchor bone sets and their weights, in the same order as the set.
		public static readonly string[][][] AnchorBones = new string[][][]
		{
			new string[][] {
				new[] { "Spine", "LeftUpLeg", "Hips" }, // LA
				new[] { "LeftUpLeg", "Spine", "Hips" }, // LB
			},
			new string[][] {
				new[] { "LeftUpLeg", "Hips", "RightUpLeg", "Spine" }, // LA
				new[] { "LeftUpLeg", "Spine", "Hips" }, // LB
			},
			new string[][] {
				new[] { "Spine", "RightUpLeg", "Hips" }, // RA
				new[] { "Spine", "RightUpLeg", "Hips" }, // RB
			},
			new string[][] {
				new[] { "RightUpLeg", "Hips", "Spine" }, // RA
				new[] { "RightUpLeg", "Spine", "LeftUpLeg", "Hips" }, // RB
			},
		};
		/// <summary>
		/// Entry [s][k] here pairs with AnchorBones[s][k] bone by bone: both lists always have the
		/// same length, three or four. Each list runs from heaviest to lightest weight and sums to
		/// 1 within 0.0001; for example, the first LA list gives Spine 0.4917, LeftUpLeg 0.4226 and
		/// Hips 0.0858, which add to 1.0001. The first two outer entries label their lists LA and
		/// LB, the last two RA and RB, so each strand appears in two outer entries. Changing a bone
		/// list means changing its weights at the same position here.
		/// </summary>
		public static readonly float[][][] AnchorWeights = new float[][][]
		{
			new float[][] {
				new[] { 0.4917f, 0.4226f, 0.0858f }, // LA
				new[] { 0.509f, 0.434f, 0.0569f }, // LB
			},
			new float[][] {
				new[] { 0.7317f, 0.1499f, 0.0691f, 0.0493f }, // LA
				new[] { 0.7171f, 0.2053f, 0.0777f }, // LB
			},
			new float[][] {
				new[] { 0.4973f, 0.418f, 0.0847f }, // RA
				new[] { 0.5536f, 0.4149f, 0.0315f }, // RB
			},
			new float[][] {
				new[] { 0.6003f, 0.2986f, 0.101f }, // RA
				new[] { 0.6836f, 0.1562f, 0.0906f, 0.0696f }, // RB
			},
		};
	}
}
