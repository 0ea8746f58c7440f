using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Items.Armor
{
	// In-world spring over a skirt panel. Attached as an extra bone of the skinned
	// renderer, parented to its bone, only rotated.
	internal class SkirtSwing : MonoBehaviour
	{
		public float Length = 0.45f;
		public float Stiffness = 45f;
		public float Damping = 6f;
		public float MaxAngle = 35f;
		public float Gravity = 2f;

		// Extra bind poses of a mesh map to these names by index, so the order matters.
		public static readonly string[] Names = WithLinks(new[] {
			"SkirtFL", "SkirtFR", "SkirtBL", "SkirtBR", "Crotch", "HatTip",
			"ThighL1", "ThighL2", "ThighL3", "ThighR1", "ThighR2", "ThighR3",
			"ChainL1", "ChainL2", "ChainL3", "ChainL", "ChainR1", "ChainR2", "ChainR3", "ChainR",
			"RopeLA0", "RopeLA1", "RopeLA2", "RopeLA3", "RopeLA4", "RopeLA5", "RopeLA6", "RopeLA7",
			"RopeLB0", "RopeLB1", "RopeLB2", "RopeLB3", "RopeLB4", "RopeLB5", "RopeLB6", "RopeLB7",
			"RopeRA0", "RopeRA1", "RopeRA2", "RopeRA3", "RopeRA4", "RopeRA5", "RopeRA6", "RopeRA7",
			"RopeRB0", "RopeRB1", "RopeRB2", "RopeRB3", "RopeRB4", "RopeRB5", "RopeRB6", "RopeRB7", "LapL", "LapC", "LapR" });

		/// <summary>
		/// Keyed by shared mesh name. On a hit, the new HatTip card is moved there under its
		/// parent; on a miss, it stays at the parent's origin.
		/// </summary>
		public static readonly Dictionary<string, Vector3> HatPivot = new Dictionary<string, Vector3>();

		private Vector3 _tip;
		private Vector3 _vel;
		private bool _init;

		// Named links: chain rope nodes and the two lap corners.
		private static string[] WithLinks(string[] names)
		{
			// The base names keep their indices, followed by 4 × 24 Link names and then LapLC and
			// LapRC, giving 55 + 96 + 2 = 153 names. New names must go at the end, or existing
			// meshes' extra bind poses get the wrong cards.
			var list = new List<string>(names);
			foreach (var n in new[] { "LA", "LB", "RA", "RB" })
				for (var i = 0; i < 24; i++)
					list.Add("Link" + n + i);
			list.Add("LapLC");
			list.Add("LapRC");
			return list.ToArray();
		}

		// Local rotation is reset first; the spring keeps its state in world space.
		private void LateUpdate()
		{
			var parent = transform.parent;
			if (parent == null) return;
			var dt = Mathf.Min(Time.deltaTime, 0.05f);
			// Resetting before the world-space rotate at the end keeps each frame's swing from
			// stacking on the last.
			transform.localRotation = Quaternion.identity;
			// Rest direction is halfway between the parent's down and world down.
			var rest = -parent.up;
			// With the parent upright, rest is straight down and the anchor sits Length (0.45)
			// below. With the parent tipped so its down is horizontal, the anchor lies 45° between
			// the two.
			var anchor = transform.position + Vector3.Lerp(rest, Vector3.down, 0.5f).normalized * Length;
			// The first frame starts the tip at rest, even when dt is zero, so there is no initial
			// jerk.
			if (!_init) { _tip = anchor; _vel = Vector3.zero; _init = true; }
			if (dt <= 0f) return;
			var accel = (anchor - _tip) * Stiffness - _vel * Damping + Vector3.down * Gravity;
			_vel += accel * dt;
			_tip += _vel * dt;
			var dir = (_tip - transform.position).normalized;
			var restDir = (anchor - transform.position).normalized;
			var ang = Vector3.Angle(restDir, dir);
			// Slerp at MaxAngle/ang lands exactly on the limit; for example, ang 70 gives t 0.5
			// and 35°. Velocity is kept.
			if (ang > MaxAngle) { dir = Vector3.Slerp(restDir, dir, MaxAngle / ang); _tip = transform.position + dir * Length; }
			transform.rotation = Quaternion.FromToRotation(restDir, dir) * transform.rotation;
		}

		// Fit the bones of attached armor, then start cloth where a rule exists.
		[HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
		private static class AttachPatch
		{
			static void Postfix(VisEquipment __instance, List<GameObject> __result)
			{
				if (__result == null) return;
				foreach (var go in __result)
				{
					if (go == null) continue;
					foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
					{
						Fit(smr);
						try
						{
							// StartCoroutine needs an active, enabled behaviour, and the catch
							// keeps one failing renderer from stopping the rest.
							if (YuleCloth.HasRule(smr.sharedMesh) && __instance.isActiveAndEnabled)
								__instance.StartCoroutine(YuleCloth.Later(smr, __instance));
						}
						catch (Exception e) { Logger.LogWarning("Yuletide cloth: " + e.Message); }
					}
				}
			}
		}

		// Items attached by AttachItem get the same bone fit.
		[HarmonyPatch]
		private static class AttachItemPatch
		{
			/// <summary>
			/// Every declared AttachItem overload returning GameObject is patched; the others are
			/// left alone.
			/// </summary>
			static IEnumerable<MethodBase> TargetMethods() =>
				AccessTools.GetDeclaredMethods(typeof(VisEquipment))
					.Where(m => m.Name == "AttachItem" && m.ReturnType == typeof(GameObject)).Cast<MethodBase>();
			static void Postfix(GameObject __result)
			{
				if (__result == null) return;
				foreach (var smr in __result.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Fit(smr);
			}
		}

		// Finish a skinned renderer's bone list: missing extras become cards under
		// Hips (hat tips under Head), each with the helper its name calls for.
		internal static void Fit(SkinnedMeshRenderer smr)
		{
			if (smr == null || smr.sharedMesh == null) return;
			var bones = smr.bones;
			// Extra bind poses beyond the bones are the cards to add. Zero or fewer means none are
			// missing, and more than Names holds cannot be named, so the renderer is left as is.
			var extra = smr.sharedMesh.bindposes.Length - bones.Length;
			if (extra <= 0 || extra > Names.Length) return;
			var hips = bones.FirstOrDefault(b => b != null && b.name == "Hips");
			if (hips == null) return;
			var all = new List<Transform>(bones);
			for (var i = 0; i < extra; i++)
			{
				var parent = Names[i] == "HatTip"
					? bones.FirstOrDefault(b => b != null && b.name == "Head") ?? hips
					: hips;
				// Only HatTip cards carry the mesh name, so different hats on one head keep
				// separate springs. Other cards are shared by name under Hips, and an existing
				// card keeps the helper set up for the first renderer.
				var cardName = "Yule" + Names[i] + (Names[i] == "HatTip" ? smr.sharedMesh.name : "");
				var card = parent.Find(cardName);
				if (card == null)
				{
					var frameGo = new GameObject(cardName);
					frameGo.transform.SetParent(parent, false);
					if (Names[i] == "HatTip" && HatPivot.TryGetValue(smr.sharedMesh.name, out var pv))
						frameGo.transform.localPosition = pv;
					if (Names[i] == "Crotch")
						frameGo.AddComponent<CrotchHelper>().Setup(smr);
					else if (Names[i] == "HatTip")
					{
						var hs = frameGo.AddComponent<HatTipSpring>();
						if (smr.sharedMesh.name.IndexOf("Hood", StringComparison.OrdinalIgnoreCase) >= 0)
						{ hs.Length = 0.09f; hs.Stiffness = 60f; hs.Damping = 4.5f; hs.MaxAngle = 30f; hs.Air = 0.3f; }
					}
					else if (Names[i].StartsWith("Thigh")) frameGo.AddComponent<ThighHelper>().Setup(smr, Names[i][5] == 'L', 0.25f * (Names[i][6] - '0'));
					else if (Names[i].StartsWith("Lap")) frameGo.AddComponent<LapHelper>().Setup(smr, Names[i]);
					else if (!Names[i].StartsWith("Chain") && !Names[i].StartsWith("Rope") && !Names[i].StartsWith("Link")) frameGo.AddComponent<SkirtSwing>();
					card = frameGo.transform;
				}
				all.Add(card);
			}
			// The bone count now matches the bind pose count.
			smr.bones = all.ToArray();

			// Switch the lap helpers to this mesh's set.
			var lapSet = LapHelper.SetOf(smr.sharedMesh.name);
			if (lapSet >= 0)
				foreach (var lapName in new[] { "YuleLapL", "YuleLapC", "YuleLapR", "YuleLapLC", "YuleLapRC" })
				{
					var lc = hips.Find(lapName);
					var lh = lc != null ? lc.GetComponent<LapHelper>() : null;
					if (lh != null) lh.Use(lapSet);
				}

			// One rope per strand, on its first link card.
			if (ChainRope.Wears(smr))
				for (var i = 0; i < 4; i++)
				{
					// i 0..3 builds YuleLinkLA0, LB0, RA0 and RB0, matching RopeData order. An
					// existing rope is reused and set up again.
					var card = hips.Find("YuleLink" + (i < 2 ? "L" : "R") + ((i & 1) == 0 ? "A" : "B") + "0");
					if (card == null) continue;
					var ch = card.GetComponent<ChainRope>() ?? card.gameObject.AddComponent<ChainRope>();
					ch.Setup(smr, i);
				}
		}
	}
}
