using System.Collections.Generic;
using UnityEngine;

using Jotunn.Configs;

namespace Yuletide.Pieces;

/// <summary>
/// A sleigh definition: a 3D model, a stock, and the rules for turning it into a piece
/// that stands on the ground, carries reindeer, and gets up when it tips.
///
/// This file holds plain data only and talks to nothing in the game.
/// </summary>
internal class SleighDef
{
    public string Id;                 // asset and file stem, e.g. "yule_sledwood"
    public string Prefab;             // prefab name, e.g. "Yule_Sledwood"
    public string Key;                // piece key, e.g. "piece_yule_sledwood"
    public float Scale = 1f;
    public string Model;
    public string Placeholder;        // stand-in prefab to clone the visual from
    public int Seats = 1;             // driver plus passengers
    public int ReindeerSlots = 1;     // how many harness anchors the hull ships with
    public float MassFactor = 1f;
    public int StorageW, StorageH;
    public string Station;            // crafting station prefab
    public RequirementConfig[] Recipe;

    public Dictionary<string, Vector3> PlaceholderAnchors = new();
}

/// <summary>One collision box cut out of a model (passenger cabin, floor, hull, beam...).</summary>
internal class SleighBox
{
    public string Name;
    public Vector3 Center;
    public Vector3 Size;
}

/// <summary>
/// A loaded model: the named points and collision boxes baked into it, and the mesh and textures
/// of its visuals. The points are looked up by name, ignoring case; a missing one reads as zero.
/// </summary>
internal class SleighModel
{
    public string Source = "";                       // where the model was read from
    public bool IsUser;
    public readonly Dictionary<string, Vector3> Points = new(System.StringComparer.OrdinalIgnoreCase);
    public readonly List<SleighBox> Boxes = new();
    public Mesh Mesh;
    public Texture2D Albedo, Normal;
    public float Scale = 1f;
    public Bounds Bounds;

    public Vector3 Point(string name) => Points.TryGetValue(name, out Vector3 v) ? v : Vector3.zero;
}
