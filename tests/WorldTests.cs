/*
 * Tests placed pieces, pickables, a growing plant, the reindeer sled, decorations, world locations
 * and raids in the shared world. Each test spawns what it needs near the player through Play.
 * Time, weather, wind, input and global keys are changed only inside try, and finally restores
 * them and cleans up, because the next test uses the same world and player.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Yuletide.Tests.Play;

namespace Yuletide.Tests
{
    [Collection("game")]
    public class WorldTests
    {
        public WorldTests(GameFixture game) { }

        [Fact]
        public void GingerWallIsOnTheHammerStandsOnTheGroundAndDropsItsCostsWhenBroken()
        {
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // A piece's category is an index into m_categories, and the label at the same position
            // gives its name, which is how Festive pieces are picked out.
            List<Piece> festive = hammer.m_pieces.Select(p => p.GetComponent<Piece>())
                .Where(p => hammer.m_categoryLabels[hammer.m_categories.IndexOf(p.m_category)] == "Festive").ToList();
            Assert.True(festive.Count > 30, festive.Count + " festive pieces");
            // Every festive piece must need a crafting station and have at least one cost.
            Assert.All(festive, p => Assert.True(p.m_craftingStation != null && p.m_resources.Length > 0, p.name));
            Piece wall = festive.Single(p => p.name == "YuleGingerWall");
            Assert.Equal(("piece_workbench", "YuleGingerbread:2 Wood:2"), (wall.m_craftingStation.name,
                string.Join(" ", wall.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))));

            GameObject placed = Spawn("YuleGingerWall", 8f, 0f);
            try
            {
                // After 2.5 s the piece must still exist. Unity compares a destroyed object equal
                // to null, so a piece that fell down fails here.
                Run(2.5f);
                Assert.True(placed != null);
                HitData hit = new HitData();
                // Damage far above any piece's health breaks it in one hit.
                hit.m_damage.m_blunt = 100000f;
                placed.GetComponent<WearNTear>().Damage(hit);
                Run(0.1f);
                // The drops must match the cost checked at 469: 2 gingerbread and 2 wood.
                Assert.Equal((2, 2), (Drops("YuleGingerbread").Sum(d => d.m_itemData.m_stack), Drops("Wood").Sum(d => d.m_itemData.m_stack)));
            }
            finally { Clean(placed); }
        }

        [Fact]
        public void AdventCalendarGivesOneTreatADayThroughItsListInOrder()
        {
            // The calendar's treats in order; the test only needs them to come in sequence.
            string[] list = { "YuleCandyCane", "YuleGingerbreadCookies", "YuleRoastChestnuts", "YuleSugar", "Coins", "YuleGingerbread" };
            GameObject calendar = Spawn("YuleAdventCalendar", 8f, 0f);
            try
            {
                Run(0.1f);
                var given = new List<int>();
                for (int day = 0; day < 4; day++)
                {
                    // The first interaction gives a treat, and a second one on the same day is
                    // refused.
                    Assert.True(Me.Interact(calendar, false, false));
                    Assert.False(Me.Interact(calendar, false, false));
                    Run(0.1f);
                    // Only a drop within 2 m of the calendar counts, and there must be exactly
                    // one.
                    ItemDrop treat = Assert.Single(ItemDrop.GetAllInstances(), d => d != null && Vector3.Distance(d.transform.position, calendar.transform.position) < 2f);
                    // A treat missing from the list gives -1, which then fails the final check.
                    given.Add(System.Array.IndexOf(list, Utils.GetPrefabName(treat.gameObject)));
                    Clean();
                    // Moves the clock forward one full day length, so the next interaction counts
                    // as a new day.
                    ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec);
                }
                // The start may be any entry, but the four treats must follow on with wraparound;
                // for example, a start of 4 must give 4, 5, 0, 1.
                Assert.Equal(Enumerable.Range(given[0], 4).Select(i => i % list.Length), given);
            }
            finally { Clean(calendar); }
        }

        [Fact]
        public void WildChestnutsArePickedAndAGingerSaplingGrowsIntoACropTheGameKnows()
        {
            // The sapling stands on cultivated ground. crop starts as null so finally can clean it
            // up whether or not it grew.
            GameObject wild = Spawn("YulePickable_Chestnut", 6f, 0f), field = Spawn("cultivate", -6f, 0f), sapling = Spawn("sapling_yuleginger", -6f, 0f), crop = null;
            try
            {
                Assert.True(Me.Interact(wild, false, false));
                Assert.Equal(2, Drops("YuleChestnut").Sum(d => d.m_itemData.m_stack));
                // Five days are skipped, and 2.5 s lets the sapling notice and turn into its crop.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 5 * EnvMan.instance.m_dayLengthSec);
                Run(2.5f);
                crop = Object.FindObjectsOfType<Pickable>().Single(p => Utils.GetPrefabName(p.gameObject) == "YulePickable_GingerCrop").gameObject;
                // The grown crop's prefab name must be registered in ZNetScene.
                Assert.NotNull(ZNetScene.instance.GetPrefab(Utils.GetPrefabName(crop)));
                Assert.True(Me.Interact(crop, false, false));
                Assert.Equal(2, Drops("YuleGingerRoot").Sum(d => d.m_itemData.m_stack));
            }
            finally { Clean(wild, field, sapling, crop); }
        }

        [Fact]
        public void TamedReindeerHitchedToASledPullsItForwardWalkingOnWAndRunningWithRun()
        {
            Vector3 start = Me.transform.position;
            GameObject sled = Spawn("YuleSledReinforced", 0f, 4f), deer = Spawn("YuleReindeer", 0f, 14f);
            Vector3 from = sled.transform.position;
            try
            {
                // the reindeer looks back at the player as it comes up
                deer.transform.rotation = Quaternion.LookRotation(Vector3.back);
                // The look direction is set on the character as well as on the transform, and
                // taming lets it be hitched.
                deer.GetComponent<Character>().SetLookDir(Vector3.back);
                deer.GetComponent<Character>().SetTamed(true);
                // a sled knocked to a height that is not a number comes back onto the ground, wheels and all
                sled.transform.position = new Vector3(from.x, float.NaN, from.z);
                Run(1f);
                Assert.All(sled.GetComponentsInChildren<Rigidbody>(), rb => Assert.False(float.IsNaN(rb.position.y), rb.name));
                // Interacting with the hitch zone hitches the tamed reindeer.
                Assert.True(Me.Interact(sled.GetComponentInChildren<Yuletide.Pieces.SledHitchZone>().gameObject, false, false));
                Run(0.5f);
                // Exactly one seat is the driver's, and the player is moved beside it before
                // sitting.
                Chair seat = sled.GetComponentsInChildren<Yuletide.Pieces.SledSeat>().Single(s => s.Driver).GetComponent<Chair>();
                Me.transform.position = seat.transform.position + Vector3.left;
                Assert.True(Me.Interact(seat.gameObject, false, false));
                // Distance the sled has moved along world forward from where it was spawned.
                float Ahead() => Vector3.Dot(sled.transform.position - from, Vector3.forward);
                // The first 2 s of holding W get the team moving, so only the next 2 s are
                // measured and the start-up is left out.
                Input.SetKey(KeyCode.W, true);
                Run(2f);
                float walk0 = Ahead();
                Run(2f);
                float walked = Ahead() - walk0;
                // Run gets 1 s to speed up before its 2 s are measured.
                Input.SetKey(KeyCode.LeftShift, true);
                Run(1f);
                float run0 = Ahead();
                Run(2f);
                float ran = Ahead() - run0;
                // Running must cover at least 40% more than walking: walking 3 m means running
                // over 4.2 m.
                Assert.True(walked > 2f && ran > walked * 1.4f, $"walked {walked:0.0} m, ran {ran:0.0} m in 2 s");
                // rolled onto its side, the sled puts its rider off beside it, not along its length
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                // Keys are released and the sled gets 1.5 s to stop before it is rolled 90° about
                // its length.
                Run(1.5f);
                sled.transform.rotation *= Quaternion.Euler(0f, 0f, 90f);
                Run(0.1f);
                // The sled's length, flattened onto the ground.
                Vector3 along = Vector3.ProjectOnPlane(sled.transform.forward, Vector3.up).normalized;
                Assert.False(Me.IsAttached());
                // The rider must be off and within 0.5 m along that length, so they are set down
                // at the side.
                Assert.True(Mathf.Abs(Vector3.Dot(Me.transform.position - sled.transform.position, along)) < 0.5f);
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                // Ends any sitting left over from a failed assertion before cleaning up and moving
                // the player back.
                Me.AttachStop();
                Clean(sled, deer);
                Me.transform.position = start;
            }
        }

        [Fact]
        public void HungUnderABeamMistletoeAndLanternStayUpAndSwayTheTreeTwinklesAndTheNutcrackerGlows()
        {
            // Clear weather and no wind: the bunches hang still until knocked (rain wears the pieces, and each wear knocks them).
            EnvMan.instance.SetForceEnvironment("Clear");
            // With no wind the hung pieces stay still, so any swing must come from the knock.
            EnvMan.instance.SetDebugWind(0f, 0f);
            GameObject beam = Spawn("wood_beam", 0f, 6f), tree = Spawn("YuleTree", -3f, 6f), nut = Spawn("YuleNutcrackerViking", 3f, 6f);
            // The beam is raised 2 m, and the two poles at ±0.9 m stand under it.
            beam.transform.position += Vector3.up * 2f;
            GameObject[] hung = { Spawn("YuleMistletoe", -0.4f, 6f), Spawn("YuleLanternHang", 0.4f, 6f) };
            GameObject[] all = hung.Concat(new[] { beam, tree, nut, Spawn("wood_pole2", -0.9f, 6f), Spawn("wood_pole2", 0.9f, 6f) }).ToArray();
            try
            {
                foreach (GameObject h in hung)
                {
                    // Each hung piece is lifted to the beam's height and given the player as its
                    // creator.
                    h.transform.position += Vector3.up * 2f;
                    h.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
                }
                Renderer[] bulbs = tree.GetComponentsInChildren<Renderer>().Where(r => r.name.StartsWith("yule_tree_light")).ToArray();
                int emission = Shader.PropertyToID("_EmissionColor");
                // Reads each bulb's emission from its own property block, where per-renderer
                // twinkling is set, rather than from the shared material.
                Color[] Glow() => bulbs.Select(r => { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b); return b.GetColor(emission); }).ToArray();
                Run(0.5f);
                Color[] before = Glow();
                Run(2.5f);
                // The bulbs' glow must change over 2.5 s.
                Assert.NotEqual(before, Glow());
                // a light blow sets each swinging
                foreach (GameObject h in hung.Where(h => h != null))
                {
                    HitData knock = new HitData();
                    knock.m_damage.m_blunt = 1f;
                    h.GetComponent<WearNTear>().Damage(knock);
                }
                Run(0.1f);
                // Each hung piece must still exist after the knock, and its pivot must turn more
                // than 5°.
                Assert.All(hung, h => Assert.True(h != null && Quaternion.Angle(h.transform.Find("yule_mistletoe_pivot").localRotation, Quaternion.identity) > 5f));
                // A red emission above 1 is more than plain white.
                Assert.True(nut.transform.Find("YulePieceBody_nutcracker_viking_glow").GetComponent<Renderer>().sharedMaterial.GetColor(emission).r > 1f);
            }
            finally { EnvMan.instance.SetForceEnvironment(""); EnvMan.instance.ResetDebugWind(); Clean(all); }
        }

        [Fact]
        public void GrinchsLairHoardsFestiveLootAndSantasCampHasHisSleigh()
        {
            // A location's prefab is loaded before its asset is read.
            GameObject Location(string name)
            {
                ZoneSystem.ZoneLocation l = ZoneSystem.instance.m_locations.Single(x => x.m_prefabName == name);
                l.m_prefab.Load();
                return l.m_prefab.Asset;
            }
            // The lair's container, inactive ones included, and the items it is filled with by
            // default.
            DropTable hoard = Location("YuleGrinchLair").GetComponentInChildren<Container>(true).m_defaultItems;
            // Each of the four named items must be among the hoard's possible drops; the hoard may
            // hold more.
            Assert.Subset(hoard.m_drops.Select(d => d.m_item.name).ToHashSet(), new HashSet<string> { "YulePresent", "YuleCandyCane", "YuleSugar", "YuleElfBell" });
            // Find returns null for a missing path, so a missing sleigh fails with an exception.
            Assert.NotNull(Location("YuleSantaCamp").transform.Find("YuleCamp_Sleigh/YuleSleighModel").GetComponent<MeshFilter>().sharedMesh);
        }

        [Fact]
        public void RaidsAreOfferedAtABaseWithTheirBossKeyAndNightRaidsOnlyAtNight()
        {
            GameObject bench = Spawn("piece_workbench", 6f, 0f);
            // The global key list is read through reflection, so finally can remove the keys this
            // test sets.
            List<string> keys = Traverse.Create(ZoneSystem.instance).Field("m_globalKeys").GetValue<List<string>>();
            try
            {
                // A raid counts as offered when it is among the events possible at the player's
                // spot; the spawned bench makes that spot a base.
                bool Offered(string raid) => RandEventSystem.instance.GetPossibleRandomEvents().Any(p => p.Key.m_name == raid);
                // Without its boss key the raid is not offered; setting the key makes it offered.
                Assert.False(Offered("YuleGingerbreadUprising"));
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                Assert.True(Offered("YuleGingerbreadUprising"));

                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                // Forced times of 0.5 and 0.9 of the day: the night-only ambush is refused at the
                // first and offered at the second.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                Assert.False(Offered("YuleElfAmbush"));
                EnvMan.instance.m_debugTime = 0.9f;
                Assert.True(Offered("YuleElfAmbush"));
            }
            finally
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                keys.Remove("defeated_gdking");
                keys.Remove("defeated_bonemass");
                Clean(bench);
            }
        }
    }
}
