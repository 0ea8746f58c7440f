/*
 * Exercises the plugin's items in the shared world that GameFixture starts: localization of every
 * key shown, a recipe and its look, and how presents, eaten weapons, thrown and ranged weapons, a
 * belt, cloth armour and cooked food behave in play. All the tests sit in the "game" collection,
 * so they run one at a time against the same local player. Each test ends with Play.Clean, so the
 * next one starts with empty hands and bags and no loose drops or projectiles. Run advances the
 * engine in 0.02 s steps, so every wait is simulated time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Yuletide.Tests.Play;

namespace Yuletide.Tests
{
    [Collection("game")]
    public class ItemTests
    {
        /// <summary>
        /// The fixture is taken only so xUnit creates and shares it; it is not stored.
        /// </summary>
        public ItemTests(GameFixture game) { }

        [Fact]
        public void EveryKeyTheGameShowsLocalizesToEnglish()
        {
            var keys = new List<string>();
            // Gathers the name and description keys of every item prefab whose name starts with
            // Yule; status effects, pieces, creatures and events follow.
            foreach (ItemDrop d in ObjectDB.instance.m_items.Where(g => g.name.StartsWith("Yule")).Select(g => g.GetComponent<ItemDrop>()))
                keys.AddRange(new[] { d.m_itemData.m_shared.m_name, d.m_itemData.m_shared.m_description });
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects.Where(e => e.name.Contains("Yule")))
                keys.AddRange(new[] { se.m_name, se.m_tooltip });
            foreach (GameObject go in ZNetScene.instance.m_prefabs.Where(g => g.name.StartsWith("Yule")))
            {
                if (go.TryGetComponent(out Piece p)) keys.AddRange(new[] { p.m_name, p.m_description });
                if (go.TryGetComponent(out Character c)) keys.Add(c.m_name);
            }
            foreach (RandomEvent ev in RandEventSystem.instance.m_events.Where(e => e.m_name.StartsWith("Yule")))
                keys.AddRange(new[] { ev.m_startMessage, ev.m_endMessage });
            // and every message key written in the plugin's code
            using (var pe = new PEReader(File.OpenRead(typeof(YuletidePlugin).Assembly.Location)))
            {
                MetadataReader md = pe.GetMetadataReader();
                // Walks every string literal in the plugin assembly's user-string heap, from the
                // first entry until GetNextHandle returns a nil handle, and pulls out each $word
                // token.
                for (UserStringHandle h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
                    keys.AddRange(Regex.Matches(md.GetUserString(h), @"\$\w+").Select(m => m.Value));
            }
            // Only keys that start with $ and contain yule are kept; keys ending in an underscore
            // are left out. Distinct removes keys gathered from more than one source.
            keys = keys.Where(k => k != null && k.StartsWith("$") && k.Contains("yule") && !k.EndsWith("_")).Distinct().ToList();
            // The count floor catches a gathering that found little or nothing, which would make
            // the next assertion pass trivially.
            Assert.True(keys.Count > 300, keys.Count + " keys");
            // Localization marks a key it cannot translate with square brackets, so any '[' in the
            // result means a missing English string.
            Assert.DoesNotContain(keys, k => Localization.instance.Localize(k).Contains('['));
        }

        [Fact]
        public void FrostSapIsBrewedAtTheCauldronAndLooksLikeItself()
        {
            // Single fails if the recipe is missing or registered twice.
            Recipe r = ObjectDB.instance.m_recipes.Single(x => x.name == "Recipe_YuleFrostSap");
            // Station, minimum station level and crafted amount are compared as one tuple.
            Assert.Equal(("piece_cauldron", 2, 2), (r.m_craftingStation.name, r.m_minStationLevel, r.m_amount));
            Assert.Equal(new[] { "Sap:2", "YuleSugar:1" }, r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));
            ItemDrop.ItemData.SharedData s = r.m_item.m_itemData.m_shared;
            Assert.Equal("Frost-candied sap", Localization.instance.Localize(s.m_name));
            GameObject sap = ObjectDB.instance.GetItemPrefab("Sap");
            // The icon must be a sprite of its own, not the Sap item's icon reused.
            Assert.NotSame(sap.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], s.m_icons[0]);
            // The true flag includes inactive children, but only enabled renderers count as shown.
            Renderer[] shown = r.m_item.GetComponentsInChildren<Renderer>(true).Where(x => x.enabled).ToArray();
            Assert.NotEmpty(shown);
            // No shown material may be one the Sap prefab also uses, so the item does not look
            // like plain sap.
            Assert.DoesNotContain(shown.SelectMany(x => x.sharedMaterials), sap.GetComponentsInChildren<Renderer>(true).SelectMany(x => x.sharedMaterials).Contains);
        }

        [Fact]
        public void PresentGivesOneDiscoveredItemOrIsKept()
        {
            // Reads the private set of discovered materials. A copy is taken so finally can
            // restore the player's discoveries for later tests.
            HashSet<string> known = Traverse.Create(Me).Field("m_knownMaterial").GetValue<HashSet<string>>();
            List<string> before = known.ToList();
            try
            {
                Clean();
                // With nothing discovered, the present has nothing to give and stays in the
                // inventory.
                known.Clear();
                Me.UseItem(null, Give("YulePresent"), true);
                Assert.Equal(1, Count("YulePresent"));
                // Adding wood makes it discovered, and removing it again leaves the present as the
                // only item.
                Give("Wood"); Me.GetInventory().RemoveItem("$item_wood", 1);
                // A fixed seed makes the random draw repeatable.
                Random.InitState(7);
                // Index 0 is the present, since it is the only item held.
                Me.UseItem(null, Me.GetInventory().GetAllItems()[0], true);
                Assert.Equal(0, Count("YulePresent"));
                // Wood is the only discovered item, so the present turns into 1 to 10 wood and is
                // used up.
                Assert.InRange(Count("Wood"), 1, 10);
                Assert.Single(Me.GetInventory().GetAllItems());
                Me.UseItem(null, Give("YuleGoldenTicket"), true);
                // The ticket is used up for 100 coins and adds more wood, so the running wood
                // total falls between 3 and 70.
                Assert.Equal((0, 100), (Count("YuleGoldenTicket"), Count("Coins")));
                Assert.InRange(Count("Wood"), 3, 70);
            }
            finally { Clean(); known.UnionWith(before); }
        }

        [Fact]
        public void TurkeyLegEatenFromTheHotbarHealsAndLeavesABone()
        {
            try
            {
                ItemDrop.ItemData club = Give("YuleTurkeyLegClub");
                // The first use equips the club; the second use, at 179, eats it.
                Me.UseItem(null, club, false);
                Assert.True(Me.IsItemEquiped(club));
                // Health is set 12 below the maximum, so the 10 healed are not capped.
                Me.SetHealth(Me.GetMaxHealth() - 12f);
                float hp = Me.GetHealth();
                Me.UseItem(null, club, false);
                Assert.Equal(hp + 10f, Me.GetHealth(), 3);
                // Eating uses up the club and leaves one bone.
                Assert.Equal((0, 1), (Count("YuleTurkeyLegClub"), Count("YuleTurkeyBone")));
            }
            finally { Clean(); Me.SetHealth(Me.GetMaxHealth()); }
        }

        [Fact]
        public void FruitcakeThrownAtACreatureHurtsItAndComesBack()
        {
            // The troll stands 4 m ahead, within throwing range.
            GameObject troll = Spawn("Troll", 0f, 4f);
            try
            {
                Character t = troll.GetComponent<Character>();
                Me.EquipItem(Give("YuleFruitcakeBrick"));
                // A false flag asks for the primary attack, which throws the brick.
                Assert.True(Me.StartAttack(t, false));
                Run(1.5f);
                Assert.True(t.GetHealth() < t.GetMaxHealth());
                Assert.Equal(0, Count("YuleFruitcakeBrick"));
                // After 1.5 s the brick has left the bag, and exactly one lies in the world to be
                // picked up again.
                Assert.Single(Drops("YuleFruitcakeBrick"));
            }
            finally { Clean(troll); }
        }

        [Fact]
        public void IcicleSpearThrownBurstsIntoThreeFrostShards()
        {
            GameObject troll = Spawn("Troll", 0f, 4f);
            try
            {
                Me.EquipItem(Give("YuleIcicleSpear"));
                Assert.True(Me.StartAttack(troll.GetComponent<Character>(), true));
                int shards = 0;
                // Samples every 0.02 s for 1.5 s and keeps the most frost projectiles seen at
                // once. Counting a maximum rather than a total means each shard is counted once.
                for (int i = 0; i < 75; i++, Run(0.02f))
                    shards = System.Math.Max(shards, Object.FindObjectsOfType<Projectile>().Count(p => p.name.StartsWith("bow_projectile_frost")));
                Assert.Equal(3, shards);
            }
            finally { Clean(troll); }
        }

        [Fact]
        public void SnowballSlingFiresSnowballsOnly()
        {
            try
            {
                // Frost arrows are in the bag so the test can show the sling never takes them as
                // ammunition.
                Give("ArrowFrost", 10);
                Me.EquipItem(Give("YuleSnowballSling"));
                // With no snowball ammunition the attack is refused, even though arrows are held.
                Assert.False(Me.StartAttack(null, false));
                Give("YuleSnowballAmmo", 5);
                Assert.True(Me.StartAttack(null, false));
                Run(0.5f);
                Assert.Contains(Object.FindObjectsOfType<Projectile>(), p => p.name.StartsWith("YuleSnowballAmmo_projectile"));
                // One snowball is spent (5 to 4), and all 10 arrows remain.
                Assert.Equal((4, 10), (Count("YuleSnowballAmmo"), Count("ArrowFrost")));
            }
            finally { Clean(); Run(1f); }
        }

        [Fact]
        public void SantaBeltCarriesFiftyMoreWhileWorn()
        {
            try
            {
                // Reading the carry weight first means the check does not depend on any other gear
                // worn.
                float carry = Me.GetMaxCarryWeight();
                ItemDrop.ItemData belt = Give("YuleSantaBelt");
                Me.EquipItem(belt);
                Assert.Equal(carry + 50f, Me.GetMaxCarryWeight());
                Me.UnequipItem(belt);
                Assert.Equal(carry, Me.GetMaxCarryWeight());
            }
            finally { Clean(); }
        }

        [Fact]
        public void MittenFistsAreWornOnTheBodyAndSwingWithTheSantaHatAsTheWearerMoves()
        {
            try
            {
                Me.EquipItem(Give("YuleMittenFists"));
                Me.EquipItem(Give("YuleSantaHat"));
                // A short run lets the worn models be built before their bones are read.
                Run(0.1f);
                Transform[] body = Me.GetComponent<VisEquipment>().m_bodyModel.bones;
                SkinnedMeshRenderer fists = Me.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.sharedMesh.name == "YuleMittenFists_skin");
                // The fists' bone list starts with the body's own skeleton in the same order, so
                // they bend with the body; any extra bones follow it.
                Assert.Equal(body, fists.bones.Take(body.Length));
                // the fists' top hangs on the first bone beyond the body's skeleton: a skirt spring under the hips
                Transform top = fists.bones[fists.sharedMesh.boneWeights.Max(w => w.boneIndex0)];
                Assert.Equal(("YuleSkirtFL", "Hips"), (top.name, top.parent.name));
                // Mesh.vertices returns a copy, so still keeps the hat's rest shape.
                Mesh hat = Me.GetComponentInChildren<Yuletide.Items.Armor.HatSway>().GetComponent<MeshFilter>().sharedMesh;
                Vector3[] still = hat.vertices;
                // A sudden 0.3 m shift in one step jerks the wearer so the springs react.
                Me.transform.position += Vector3.right * 0.3f;
                Run(0.02f);
                // The skirt bone must turn more than 5°, and at least one hat vertex must move
                // more than 0.02.
                Assert.True(Quaternion.Angle(top.localRotation, Quaternion.identity) > 5f);
                Assert.True(still.Zip(hat.vertices, Vector3.Distance).Max() > 0.02f);
            }
            finally { Clean(); }
        }

        [Fact]
        public void GoatMeatCooksOnAFireAndCookiesBuffForTheFoodsTime()
        {
            // The fire pit and the cooking station share one spot, 5 m to the side.
            GameObject fire = Spawn("fire_pit", 5f, 0f), station = Spawn("piece_cookingstation", 5f, 0f);
            try
            {
                CookingStation cs = station.GetComponent<CookingStation>();
                Assert.True(cs.UseItem(Me, Give("YuleGoatMeat")));
                // 27 s of cooking; the interaction that follows takes the cooked meat off as a
                // drop.
                Run(27f);
                Assert.True(cs.Interact(Me, false, false));
                Assert.Single(Drops("YuleCookedGoatMeat"));

                Me.UseItem(null, Give("YuleGingerbreadCookies"), true);
                Run(1f);
                // A run of 1 s lets the eaten food register its buff.
                Player.Food food = Me.GetFoods().Single(f => f.m_name == "YuleGingerbreadCookies");
                StatusEffect se = Me.GetSEMan().GetStatusEffect("SE_YuleCookies".GetStableHashCode());
                // The buff's remaining time must match the food's time to within 0.1 s.
                Assert.Equal(food.m_time, se.GetRemaningTime(), 0.1f);
                // Removing the food directly must end the buff on the next update.
                Me.GetFoods().Remove(food);
                Run(0.1f);
                Assert.False(Me.GetSEMan().HaveStatusEffect("SE_YuleCookies".GetStableHashCode()));
            }
            finally { Clean(fire, station); Me.GetFoods().Clear(); }
        }
    }
}
