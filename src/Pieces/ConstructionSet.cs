/*
 * Registers the festive construction pieces with Jotunn's piece manager, each one a clone of a
 * vanilla piece restyled with a custom model. Register first adds the English texts through
 * PieceTexts, then hands rows of name, vanilla source, model, text key, station and costs to
 * GingerbreadSet.Add. The door, gate and shutter go through AddWithLeaf instead, which styles the
 * fixed frame and the swinging child separately. The key in each row is the same suffix PieceTexts
 * uses, so a piece's name and description tokens resolve to the texts registered here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;

namespace Yuletide.Pieces
{
    /// <summary>The festive construction set: gingerbread building material, candy-cane structure and a sugary stoneset.</summary>
    internal static class ConstructionSet
    {
        /// <summary>
        /// Prefab names of the festive materials that the costs below are built from.
        /// </summary>
        private const string G = "YuleGingerbread"; private const string I = "YuleIcing"; private const string C = "YuleCandyCane"; private const string S = "YuleSugar";
        /// <summary>
        /// Shorthand that forwards to GingerbreadSet.Req, so every cost line here builds its
        /// requirements the same way as the rest of the gingerbread set.
        /// </summary>
        private static RequirementConfig R(string item, int amount) => GingerbreadSet.Req(item, amount);

        /// <summary>
        /// Must run before pieces are used, and each piece is registered once per call. The
        /// translation table is filled first, ahead of any piece creation.
        /// </summary>
        public static void Register()
        {
            // Jotunn's constant names for the vanilla Workbench, Forge and Stonecutter, used as
            // each piece's crafting station.
            string WB = CraftingStations.Workbench, FORGE = CraftingStations.Forge, ST = CraftingStations.Stonecutter;
            // Adds every "$piece_yule_<key>" token used below in one English table.
            PieceTexts.Register();
            // Gingerbread roofs, cloned from the vanilla roof family.
            foreach (var r in new[] {
                new[]{"YuleGingerRoofICorner26", "wood_roof_icorner", "icorner26", "gingerrooficorner26"},
                new[]{"YuleGingerRoofOCorner26", "wood_roof_ocorner", "ocorner26", "gingerroofocorner26"},
                new[]{"YuleGingerRoofICorner45", "wood_roof_icorner_45", "icorner45", "gingerrooficorner45"},
                new[]{"YuleGingerRoofOCorner45", "wood_roof_ocorner_45", "ocorner45", "gingerroofocorner45"},
                new[]{"YuleGingerRoof67", "wood_roof_67", "roof67", "gingerroof67"},
                new[]{"YuleGingerRidge67", "wood_roof_top_67", "ridge67", "gingerridge67"},
                new[]{"YuleGingerRoofICorner67", "wood_roof_icorner_67", "icorner67", "gingerrooficorner67"},
                new[]{"YuleGingerRoofOCorner67", "wood_roof_ocorner_67", "ocorner67", "gingerroofocorner67"},
            }) GingerbreadSet.Add(r[0], r[1], r[2], r[3], WB, R(G, 2), R(I, 1), R("Wood", 1));

            // Gingerbread triangles that close the gap under a roof.
            foreach (var r in new[] {
                new[]{"YuleGingerWallRoof26", "wood_wall_roof", "wallroof26", "gingerwallroof26"},
                new[]{"YuleGingerWallRoof26Down", "wood_wall_roof_upsidedown", "wallroof26ud", "gingerwallroof26ud"},
                new[]{"YuleGingerWallRoofTop26", "wood_wall_roof_top", "wallrooftop26", "gingerwallrooftop26"},
                new[]{"YuleGingerWallRoof45", "wood_wall_roof_45", "wallroof45", "gingerwallroof45"},
                new[]{"YuleGingerWallRoof45Down", "wood_wall_roof_45_upsidedown", "wallroof45ud", "gingerwallroof45ud"},
                new[]{"YuleGingerWallRoofTop45", "wood_wall_roof_top_45", "wallrooftop45", "gingerwallrooftop45"},
                new[]{"YuleGingerWallRoof67", "wood_wall_roof_67_a", "wallroof67", "gingerwallroof67"},
                new[]{"YuleGingerWallRoof67Down", "wood_wall_roof_67_upsidedown", "wallroof67ud", "gingerwallroof67ud"},
                new[]{"YuleGingerWallRoofTop67", "wood_wall_roof_top_67", "wallrooftop67", "gingerwallrooftop67"},
            }) GingerbreadSet.Add(r[0], r[1], r[2], r[3], WB, R(G, 2), R("Wood", 1));

            // Gingerbread beams, flooring and ladder.
            GingerbreadSet.Add("YuleGingerBeam1", "wood_beam_1", "beam1", "gingerbeam1", WB, R(G, 1));
            // Sloped beams cost twice the 1 gingerbread of the straight 1m beam.
            GingerbreadSet.Add("YuleGingerBeam26", "wood_beam_26", "beam26", "gingerbeam26", WB, R(G, 2));
            GingerbreadSet.Add("YuleGingerBeam45", "wood_beam_45", "beam45", "gingerbeam45", WB, R(G, 2));
            GingerbreadSet.Add("YuleGingerBeam67", "wood_beam_67", "beam67", "gingerbeam67", WB, R(G, 2));
            GingerbreadSet.Add("YuleGingerFloorSmall", "wood_floor_1x1", "floor1x1", "gingerfloor1x1", WB, R(G, 1));
            GingerbreadSet.Add("YuleGingerLadder", "wood_stepladder", "stepladder", "gingerladder", WB, R(G, 2));

            // Candy cane poles.
            GingerbreadSet.Add("YuleCandyCanePole1", "wood_pole", "canepole1", "candycanepole1", WB, R(C, 1));
            GingerbreadSet.Add("YuleCandyCanePole2", "wood_pole2", "canepole2", "candycanepole2", WB, R(C, 2));

            // Peppermint iron beams and rolled gingerbread logs.
            GingerbreadSet.Add("YulePeppermintBeam2", "woodiron_beam", "ironbeam2", "peppermintbeam2", FORGE, R(G, 2), R("Iron", 1), R(C, 1));
            GingerbreadSet.Add("YulePeppermintBeam26", "woodiron_beam_26", "ironbeam26", "peppermintbeam26", FORGE, R(G, 2), R("Iron", 1), R(C, 1));
            GingerbreadSet.Add("YulePeppermintBeam45", "woodiron_beam_45", "ironbeam45", "peppermintbeam45", FORGE, R(G, 2), R("Iron", 1), R(C, 1));
            GingerbreadSet.Add("YulePeppermintBeam67", "woodiron_beam_67", "ironbeam67", "peppermintbeam67", FORGE, R(G, 2), R("Iron", 1), R(C, 1));
            // Rolled logs pair gingerbread with RoundLog. The 2m pole and wall cost 1 of each, and
            // every other log costs 2 of each.
            GingerbreadSet.Add("YuleGingerLog26", "wood_log_26", "log26", "gingerlog26", WB, R(G, 2), R("RoundLog", 2));
            GingerbreadSet.Add("YuleGingerLog45", "wood_log_45", "log45", "gingerlog45", WB, R(G, 2), R("RoundLog", 2));
            GingerbreadSet.Add("YuleGingerLog67", "wood_log_67", "log67", "gingerlog67", WB, R(G, 2), R("RoundLog", 2));
            GingerbreadSet.Add("YuleGingerLogPole2", "wood_pole_log", "logpole2", "gingerlogpole2", WB, R(G, 1), R("RoundLog", 1));
            GingerbreadSet.Add("YuleGingerLogPole4", "wood_pole_log_4", "logpole4", "gingerlogpole4", WB, R(G, 2), R("RoundLog", 2));
            GingerbreadSet.Add("YuleGingerLogWall2", "wood_wall_log", "logwall2", "gingerlogwall2", WB, R(G, 1), R("RoundLog", 1));
            GingerbreadSet.Add("YuleGingerLogWall4", "wood_wall_log_4x0.5", "logwall4", "gingerlogwall4", WB, R(G, 2), R("RoundLog", 2));

            // Rock sugar: stone-tough candy from the Stonecutter.
            GingerbreadSet.Add("YuleSugarStoneArch", "stone_arch", "stonearch", "sugarstonearch", ST, R(S, 2), R("Stone", 2));
            GingerbreadSet.Add("YuleSugarStoneFloor4", "stone_floor", "stonefloor4", "sugarstonefloor4", ST, R(S, 4), R("Stone", 4));
            GingerbreadSet.Add("YuleSugarStonePillar", "stone_pillar", "stonepillar", "sugarstonepillar", ST, R(S, 2), R("Stone", 3));
            GingerbreadSet.Add("YuleSugarStoneStair", "stone_stair", "stonestair", "sugarstonestair", ST, R(S, 2), R("Stone", 4));
            GingerbreadSet.Add("YuleSugarStoneWall1x1", "stone_wall_1x1", "stonewall1x1", "sugarstonewall1x1", ST, R(S, 1), R("Stone", 2));
            GingerbreadSet.Add("YuleSugarStoneWall2x1", "stone_wall_2x1", "stonewall2x1", "sugarstonewall2x1", ST, R(S, 2), R("Stone", 2));
            GingerbreadSet.Add("YuleSugarStoneWall4x2", "stone_wall_4x2", "stonewall4x2", "sugarstonewall4x2", ST, R(S, 3), R("Stone", 3));

            // Functional: gingerbread door (the swinging panel comes off the vanilla door), candy cane gate, iced shutter.
            AddWithLeaf("YuleGingerDoor", "wood_door", "door", "gingerdoor", WB, R(G, 4), R(I, 1));
            AddWithLeaf("YuleCandyCaneFenceGate", "wood_fence_gate", "fencegate", "candycanefencegate", WB, R(C, 4));
            AddWithLeaf("YuleGingerShutter", "wood_window", "shutter", "gingershutter", WB, R(G, 4), R("BronzeNails", 2));
        }

        /// <summary>Clone a vanilla piece, restyle its frame from the model and its swinging panel (the vanilla 'door' child) from &lt;model&gt;leaf, then register it.</summary>
        private static void AddWithLeaf(string name, string cloneFrom, string model, string key, string station, params RequirementConfig[] reqs)
        {
            // Any exception is caught and logged with the piece name, so one failed piece does not
            // stop the remaining registrations in Register.
            try
            {
                // The name and description are localization tokens. The key "gingerdoor" gives
                // "$piece_yule_gingerdoor" and "$piece_yule_gingerdoor_desc", which match the
                // entries PieceTexts adds without the leading "$".
                var cfg = new PieceConfig
                {
                    Name = "$piece_yule_" + key,
                    Description = "$piece_yule_" + key + "_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = "Festive",
                    CraftingStation = station,
                    Requirements = reqs
                };
                // Jotunn clones the vanilla prefab named by cloneFrom into a new prefab called
                // name.
                var piece = new CustomPiece(name, cloneFrom, cfg);
                GameObject prefab = piece.PiecePrefab;
                // If the vanilla source cannot be found, the error is logged and the piece is
                // never added to the hammer.
                if (prefab == null) { Jotunn.Logger.LogError(name + ": vanilla piece " + cloneFrom + " not found"); return; }
                // Transform.Find without a path separator looks only at direct children. A panel
                // named "door" nested deeper is therefore not found and takes the warning branch.
                Transform leaf = prefab.transform.Find("door");
                // The frame pass gets the prefab's own transform and true. The panel pass below
                // gets the leaf transform, null and false.
                PieceBody.Apply(prefab, model, null, prefab.transform, true);
                // A missing panel only logs a warning. The piece is still registered, with just
                // the frame restyled.
                if (leaf != null) PieceBody.Apply(prefab, model + "leaf", leaf, null, false);
                else Jotunn.Logger.LogWarning(name + ": no 'door' child on " + cloneFrom);
                // The icon is rendered before the piece reaches the piece manager, and the snap
                // points are logged after it is added.
                GingerbreadSet.RenderIcon(piece);
                PieceManager.Instance.AddPiece(piece);
                GingerbreadSet.LogSnapPoints(piece, cloneFrom);
            }
            catch (Exception e) { Jotunn.Logger.LogError(name + ": could not add piece. " + e); }
        }
    }

    /// <summary>English name and description for every Yuletide construction piece.</summary>
    internal static class PieceTexts
    {
        public static void Register()
        {
            // Keys are stored without the "$" that PieceConfig puts in front of its tokens.
            var t = new Dictionary<string, string>();
            // Each call writes two entries, the name under "piece_yule_<key>" and the description
            // under "piece_yule_<key>_desc". Assigning through the indexer means a repeated key
            // overwrites the earlier text instead of throwing.
            void P(string key, string name, string desc) { t["piece_yule_" + key] = name; t["piece_yule_" + key + "_desc"] = desc; }
            P("gingerrooficorner26", "Gingerbread roof inner corner 26°", "Where two 26° gingerbread roofs meet in a valley. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerroofocorner26", "Gingerbread roof outer corner 26°", "The hip where two 26° gingerbread roofs turn a corner. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerrooficorner45", "Gingerbread roof inner corner 45°", "Where two 45° gingerbread roofs meet in a valley. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerroofocorner45", "Gingerbread roof outer corner 45°", "The hip where two 45° gingerbread roofs turn a corner. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerroof67", "Gingerbread roof 67°", "A steep gingerbread shingle roof with icing along the eave. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerridge67", "Gingerbread roof ridge 67°", "The iced ridge for steep 67° gingerbread roofs. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerrooficorner67", "Gingerbread roof inner corner 67°", "Where two steep gingerbread roofs meet in a valley. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerroofocorner67", "Gingerbread roof outer corner 67°", "The hip where two steep gingerbread roofs turn a corner. Fits the gingerbread and vanilla roofs of the same angle.");
            P("gingerwallroof26", "Gingerbread wall cap 26°", "A triangle of gingerbread to close the wall under a 26° roof.");
            P("gingerwallroof26ud", "Gingerbread wall cap 26° (upside down)", "The inverted 26° wall triangle, for under eaves and dormers.");
            P("gingerwallrooftop26", "Gingerbread gable top 26°", "The pointed gingerbread gable under a 26° ridge.");
            P("gingerwallroof45", "Gingerbread wall cap 45°", "A triangle of gingerbread to close the wall under a 45° roof.");
            P("gingerwallroof45ud", "Gingerbread wall cap 45° (upside down)", "The inverted 45° wall triangle.");
            P("gingerwallrooftop45", "Gingerbread gable top 45°", "The pointed gingerbread gable under a 45° ridge.");
            P("gingerwallroof67", "Gingerbread wall cap 67°", "A tall triangle of gingerbread to close the wall under a 67° roof.");
            P("gingerwallroof67ud", "Gingerbread wall cap 67° (upside down)", "The inverted 67° wall triangle.");
            P("gingerwallrooftop67", "Gingerbread gable top 67°", "The tall pointed gable under a 67° ridge.");
            P("gingerbeam1", "Gingerbread beam 1m", "A short iced gingerbread beam.");
            P("gingerbeam26", "Gingerbread beam 26°", "An iced gingerbread beam at the 26° roof slope.");
            P("gingerbeam45", "Gingerbread beam 45°", "An iced gingerbread beam at the 45° roof slope.");
            P("gingerbeam67", "Gingerbread beam 67°", "An iced gingerbread beam at the steep 67° slope.");
            P("gingerfloor1x1", "Gingerbread floor 1x1", "A single square of baked gingerbread flooring.");
            P("gingerladder", "Gingerbread ladder", "Gingerbread rungs. Try not to nibble them on the way up.");
            // Candy cane and peppermint texts, matching the pole and iron beam rows.
            P("candycanepole1", "Candy cane pole 1m", "A straight striped candy cane pole. Good for fences, posts and porches.");
            P("candycanepole2", "Candy cane pole 2m", "A tall straight candy cane pole, twisted red and white.");
            P("peppermintbeam2", "Peppermint beam 2m", "Iron-hard peppermint-striped beam. Holds up more than it should.");
            P("peppermintbeam26", "Peppermint beam 26°", "A peppermint-striped iron beam at the 26° slope.");
            P("peppermintbeam45", "Peppermint beam 45°", "A peppermint-striped iron beam at the 45° slope.");
            P("peppermintbeam67", "Peppermint beam 67°", "A peppermint-striped iron beam at the 67° slope.");
            // Rolled log texts for the RoundLog-based pieces.
            P("gingerlog26", "Rolled gingerbread log 26°", "A thick rolled gingerbread log with iced ends, core-wood strong.");
            P("gingerlog45", "Rolled gingerbread log 45°", "A thick rolled gingerbread log at 45°.");
            P("gingerlog67", "Rolled gingerbread log 67°", "A thick rolled gingerbread log at 67°.");
            P("gingerlogpole2", "Rolled gingerbread pole 2m", "An upright rolled gingerbread log.");
            P("gingerlogpole4", "Rolled gingerbread pole 4m", "A tall upright rolled gingerbread log.");
            P("gingerlogwall2", "Rolled gingerbread log wall 2m", "A rolled gingerbread log laid flat, for log walls.");
            P("gingerlogwall4", "Rolled gingerbread log wall 4m", "A long rolled gingerbread log laid flat.");
            // Rock sugar texts for the Stonecutter pieces.
            P("sugarstonearch", "Rock sugar arch", "An arch of rock sugar with peppermint veins.");
            P("sugarstonefloor4", "Rock sugar floor 4x4", "A great slab of rock sugar.");
            P("sugarstonepillar", "Rock sugar pillar", "A pillar of rock sugar, hard as stone.");
            P("sugarstonestair", "Rock sugar stairs", "Steps cut from rock sugar.");
            P("sugarstonewall1x1", "Rock sugar wall 1x1", "A block of rock sugar with peppermint veins.");
            P("sugarstonewall2x1", "Rock sugar wall 2x1", "Rock sugar blocks, stone-strong.");
            P("sugarstonewall4x2", "Rock sugar wall 4x2", "A big wall of rock sugar blocks.");
            // Texts for the three pieces built through AddWithLeaf.
            P("gingerdoor", "Gingerbread door", "A gingerbread door with an iced heart and a gumdrop handle.");
            P("candycanefencegate", "Candy cane fence gate", "A little gate of peppermint rails on a candy cane post. Matches the candy cane fence.");
            P("gingershutter", "Gingerbread window shutter", "An iced gingerbread shutter that swings open.");
            // Takes Jotunn's localization object and adds the whole table to it under the English
            // language.
            var tex = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language name by ref, so it has to be held in a local
            // variable rather than passed as a literal.
            var en = "English"; tex.AddTranslation(ref en, t);
        }
    }
}
