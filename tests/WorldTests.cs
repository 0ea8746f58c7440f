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
            List<Piece> festive = hammer.m_pieces.Select(p => p.GetComponent<Piece>())
                .Where(p => hammer.m_categoryLabels[hammer.m_categories.IndexOf(p.m_category)] == "Festive").ToList();
            Assert.True(festive.Count > 30, festive.Count + " festive pieces");
            Assert.All(festive, p => Assert.True(p.m_craftingStation != null && p.m_resources.Length > 0, p.name));
            Piece wall = festive.Single(p => p.name == "YuleGingerWall");
            Assert.Equal(("piece_workbench", "YuleGingerbread:2 Wood:2"), (wall.m_craftingStation.name,
                string.Join(" ", wall.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))));

            GameObject placed = Spawn("YuleGingerWall", 8f, 0f);
            try
            {
                Run(2.5f);
                Assert.True(placed != null);
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 100000f;
                placed.GetComponent<WearNTear>().Damage(hit);
                Run(0.1f);
                Assert.Equal((2, 2), (Drops("YuleGingerbread").Sum(d => d.m_itemData.m_stack), Drops("Wood").Sum(d => d.m_itemData.m_stack)));
            }
            finally { Clean(placed); }
        }

        [Fact]
        public void AdventCalendarGivesOneTreatADay()
        {
            GameObject calendar = Spawn("YuleAdventCalendar", 8f, 0f);
            try
            {
                Run(0.1f);
                int Treats() => ItemDrop.GetAllInstances().Count(d => d != null && Vector3.Distance(d.transform.position, calendar.transform.position) < 2f);
                Assert.True(Me.Interact(calendar, false, false));
                Run(0.1f);
                Assert.Equal(1, Treats());
                Assert.False(Me.Interact(calendar, false, false));
                Run(0.1f);
                Assert.Equal(1, Treats());
            }
            finally { Clean(calendar); }
        }

        [Fact]
        public void RaidsAreOfferedAtABaseWithTheirBossKeyAndNightRaidsOnlyAtNight()
        {
            GameObject bench = Spawn("piece_workbench", 6f, 0f);
            List<string> keys = Traverse.Create(ZoneSystem.instance).Field("m_globalKeys").GetValue<List<string>>();
            try
            {
                bool Offered(string raid) => RandEventSystem.instance.GetPossibleRandomEvents().Any(p => p.Key.m_name == raid);
                Assert.False(Offered("YuleGingerbreadUprising"));
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                Assert.True(Offered("YuleGingerbreadUprising"));

                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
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
