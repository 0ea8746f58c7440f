/*
 * Runs the mod's creatures end to end in one live game shared by the "game" collection. Each test
 * spawns prefabs through the Play helpers and drives them with direct hits, item use, attacks or
 * simulated time. It then checks health, status effects, inventory counts or positions, and
 * removes what it spawned in a finally block so nothing carries into later tests. Tests that need
 * a creature to stay where it was put switch its AI off first.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Yuletide.Tests.Play;

namespace Yuletide.Tests
{
    [Collection("game")]
    public class CreatureTests
    {
        public CreatureTests(GameFixture game) { }

        /// <summary>
        /// Only blunt damage and the attacker are set. A blow of 0 still names the attacker, which
        /// lets the rogue-elf test provoke steals without hurting the player.
        /// </summary>
        private static HitData Blow(Character attacker, float blunt)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void GingerbreadMansDeathEnragesOnlyTheWarriorsNearby()
        {
            // The man sits 10 m from one warrior and 30 m from the other, so the test passes only
            // if the rage reaches the first and not the second.
            GameObject man = Spawn("YuleGingerbreadMan", 10f, 0f), near = Spawn("YuleGingerbreadWarrior", 10f, 10f),
                far = Spawn("YuleGingerbreadWarrior", 10f, 30f);
            try
            {
                man.GetComponent<Character>().Damage(Blow(Me, 1000f));
                Assert.True(near.GetComponent<Character>().GetSEMan().HaveStatusEffect("SE_YuleGingerRage".GetStableHashCode()));
                Assert.False(far.GetComponent<Character>().GetSEMan().HaveStatusEffect("SE_YuleGingerRage".GetStableHashCode()));
            }
            finally { Clean(man, near, far); }
        }

        [Fact]
        public void CrackedBruteHitsTwiceAsHardButTakesNormalDamage()
        {
            GameObject cracked = Spawn("YuleGingerbreadBrute", 10f, 0f), whole = Spawn("YuleGingerbreadBrute", 10f, 6f);
            try
            {
                Character c = cracked.GetComponent<Character>(), w = whole.GetComponent<Character>();
                // At 40% health this brute counts as cracked. It takes a 20 blunt hit from the
                // whole brute, then hits back with 20 blunt. If it lost 20, the whole brute must
                // have lost 40, starting from full health.
                c.SetHealth(c.GetMaxHealth() * 0.4f);
                float before = c.GetHealth();
                c.Damage(Blow(w, 20f));
                float taken = before - c.GetHealth();
                w.Damage(Blow(c, 20f));
                Assert.True(taken > 0f);
                Assert.Equal(2f * taken, w.GetMaxHealth() - w.GetHealth(), 0.01f);
            }
            finally { Clean(cracked, whole); }
        }

        [Fact]
        public void RogueElfStealsFoodByItsHitsAndDropsItWhenKilled()
        {
            GameObject elf = Spawn("YuleRogueElfScout", 8f, 0f);
            try
            {
                Character e = elf.GetComponent<Character>();
                Give("CookedMeat", 5);
                Give("Wood", 5);
                // Up to 300 harmless hits are made, stopping at the first meat taken. The player
                // must lose exactly one meat and no wood. After the kill, 0.1 s lets the drop
                // appear.
                for (int i = 0; i < 300 && Count("CookedMeat") == 5; i++) Me.Damage(Blow(e, 0f));
                Assert.Equal((4, 5), (Count("CookedMeat"), Count("Wood")));
                e.Damage(Blow(Me, 10000f));
                Run(0.1f);
                Assert.Single(Drops("CookedMeat"));
            }
            finally { Clean(elf); }
        }

        [Fact]
        public void SnowmanMeltsNextToALitFire()
        {
            // The snowman stands 1 m from the fire pit, and 2.5 s there must cost it health.
            GameObject fire = Spawn("fire_pit", 10f, 0f), snowman = Spawn("YuleLivingSnowman", 10f, 1f);
            try
            {
                Character s = snowman.GetComponent<Character>();
                Run(2.5f);
                Assert.True(s.GetHealth() < s.GetMaxHealth());
            }
            finally { Clean(fire, snowman); }
        }

        [Fact]
        public void GrinchsBlowTakesRestedAndHealsHimOnce()
        {
            GameObject go = Spawn("YuleGrinch", 10f, 0f);
            try
            {
                Character grinch = go.GetComponent<Character>();
                // Health starts at 1000 so the heal shows. With the 4000 max health the last test
                // expects, the first blow raises it by 200 to 1200. The second blow finds no
                // Rested to take, so health stays at 1200.
                grinch.SetHealth(1000f);
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                Me.Damage(Blow(grinch, 5f));
                Assert.False(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));
                Assert.Equal(1000f + grinch.GetMaxHealth() * 0.05f, grinch.GetHealth(), 0.01f);
                Me.Damage(Blow(grinch, 5f));
                Assert.Equal(1000f + grinch.GetMaxHealth() * 0.05f, grinch.GetHealth(), 0.01f);
            }
            finally { Clean(go); }
        }

        [Fact]
        public void NaughtyListUsedFromTheHotbarAtTheAltarSummonsKrampus()
        {
            GameObject altar = Spawn("YuleKrampusAltar", 0f, 2f);
            try
            {
                Run(0.1f);
                Me.UseItem(null, Give("YuleNaughtyList"), false);
                Assert.Equal(0, Count("YuleNaughtyList"));
                Run(6.5f);
                // The "YuleKrampus(" prefix matches Krampus's clone but not a demon or altar
                // clone. Since the game, not the test, spawns him, cleanup removes every character
                // except the player.
                Assert.Single(Character.GetAllCharacters(), c => c.name.StartsWith("YuleKrampus("));
            }
            finally { Clean(Character.GetAllCharacters().Where(c => c != Me).Select(c => c.gameObject).Append(altar).ToArray()); }
        }

        [Fact]
        public void KrampusHookReelsThePlayerToKrampusPastANearerDemon()
        {
            // The demon is spawned much nearer than Krampus, at 6 against 26 along the axes. With
            // both AIs off, only the hook moves the player, and a pull toward the nearer creature
            // would fail the 4 m check.
            GameObject krampus = Spawn("YuleKrampus", 0f, 26f), demon = Spawn("YuleKrampusDemon", 6f, 0f);
            try
            {
                krampus.GetComponent<MonsterAI>().enabled = false;
                demon.GetComponent<MonsterAI>().enabled = false;
                HitData hook = Blow(krampus.GetComponent<Character>(), 1f);
                hook.m_statusEffectHash = "SE_YuleKrampusHooked".GetStableHashCode();
                Me.Damage(hook);
                Run(3f);
                Vector3 gap = krampus.transform.position - Me.transform.position;
                // Height is dropped so only the distance across the ground is measured.
                gap.y = 0f;
                Assert.True(gap.magnitude < 4f, $"{gap.magnitude:0.0} m from Krampus across the ground");
            }
            finally { Clean(krampus, demon); }
        }

        [Fact]
        public void GrinchsBreathPoisonsAPlayerTwoMetresAhead()
        {
            GameObject go = Spawn("YuleGrinch", 0f, -2f);
            int ticks = 0;
            Character grinch = go.GetComponent<Character>();
            // Only damage credited to the grinch is counted. The handler is removed in finally so
            // it cannot count hits in later tests.
            System.Action<float, Character> count = (damage, attacker) => { if (attacker == grinch) ticks++; };
            try
            {
                go.GetComponent<MonsterAI>().enabled = false;
                grinch.Damage(Blow(Me, 1f));
                Me.m_onDamaged += count;
                Run(7.5f);
                Assert.True(ticks > 0);
            }
            finally { Me.m_onDamaged -= count; Clean(go); }
        }

        [Fact]
        public void SantaSellsAWareForItsPriceNotOneCoinShortAndBuysAGoldenTicket()
        {
            GameObject santa = Spawn("YuleSanta", 0f, 3f);
            try
            {
                Assert.True(Me.Interact(santa, false, false));
                // his first ware, the Santa hat, costs 300
                Give("Coins", 299);
                // With 299 coins the 300-coin hat must not sell and no coins go. With 1 more, the
                // hat costs exactly 300 and leaves 0 coins. Selling the golden ticket then gives
                // 1500 coins.
                StoreGui.instance.OnBuyItem();
                Assert.Equal((0, 299), (Count("YuleSantaHat"), Count("Coins")));
                Give("Coins", 1);
                StoreGui.instance.OnBuyItem();
                Assert.Equal((1, 0), (Count("YuleSantaHat"), Count("Coins")));
                Give("YuleGoldenTicket");
                StoreGui.instance.OnSellItem();
                Assert.Equal((0, 1500), (Count("YuleGoldenTicket"), Count("Coins")));
            }
            finally { StoreGui.instance.Hide(); Clean(santa); }
        }

        [Fact]
        public void HarnessTamesAReindeerCloseByAndShearsShearACalmGoatOnceADayWhileABlowAngersIt()
        {
            Vector3 ahead = Me.transform.forward * 1.2f;
            // The goat is 1.2 m straight ahead so the shears reach it, and the reindeer is 3 m
            // away for the harness.
            GameObject deer = Spawn("YuleReindeer", 3f, 0f), goat = Spawn("YuleGoat", ahead.x, ahead.z);
            try
            {
                Me.UseItem(null, Give("YuleReindeerHarness"), false);
                Assert.True(deer.GetComponent<Character>().IsTamed());
                Assert.Equal(0, Count("YuleReindeerHarness"));

                Character g = goat.GetComponent<Character>();
                // it stays where it was put, ahead of the player, instead of wandering off
                goat.GetComponent<BaseAI>().enabled = false;
                Assert.False(BaseAI.IsEnemy(g, Me));
                Me.EquipItem(Give("YuleShears"));
                // The wool count stays at 2 after the second cut, so a second shearing the same
                // day yields nothing.
                for (int cut = 0; cut < 2; cut++)
                {
                    Assert.True(Me.StartAttack(g, false));
                    Run(1.1f);
                    Assert.Equal(2, Count("YuleWool"));
                }
                Assert.Equal(g.GetMaxHealth(), g.GetHealth());
                Assert.False(BaseAI.IsEnemy(g, Me));
                Me.EquipItem(Give("Club"));
                Assert.True(Me.StartAttack(g, false));
                Run(1.1f);
                Assert.True(BaseAI.IsEnemy(g, Me));
            }
            finally { Clean(deer, goat); }
        }

        [Fact]
        public void NutcrackerFightsAGreydwarf()
        {
            GameObject nut = Spawn("YuleNutcrackerSoldier", 8f, 0f), grey = Spawn("Greydwarf", 10f, 0f);
            try
            {
                Character g = grey.GetComponent<Character>();
                // The test waits in steps of 0.5 s, up to 15 s, for the first hit on the
                // greydwarf.
                for (int i = 0; i < 30 && g.GetHealth() == g.GetMaxHealth(); i++) Run(0.5f);
                Assert.True(g.GetHealth() < g.GetMaxHealth());
                // its spear arm goes through the thrust without a jump
                float[] shoulder = Enumerable.Range(0, 601).Select(i => Yuletide.Creatures.NutSpearArm.Angles(i * 0.002f).x).ToArray();
                Assert.True(shoulder.Zip(shoulder.Skip(1), (a, b) => Mathf.Abs(b - a)).Max() < 10f);
            }
            finally { Clean(nut, grey); }
        }

        [Fact]
        public void SnowmansShieldBashThrowsThePlayerBack()
        {
            Vector3 start = Me.transform.position, ahead = Me.transform.forward * 1.6f;
            GameObject go = Spawn("YuleLivingSnowman", ahead.x, ahead.z);
            try
            {
                Humanoid snowman = go.GetComponent<Humanoid>();
                go.GetComponent<BaseAI>().enabled = false;
                go.transform.rotation = Quaternion.LookRotation(-ahead);
                snowman.SetLookDir(-ahead);
                Run(0.1f); // it is given its weapons as it starts
                // Single throws unless exactly one shield-bash item was equipped into its
                // inventory.
                snowman.EquipItem(snowman.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "YuleLivingSnowman_shieldbash"));
                Assert.True(snowman.StartAttack(Me, false));
                Run(2f);
                Vector3 moved = Me.transform.position - start;
                // The player must move more than 2 m along the direction pointing away from the
                // snowman.
                Assert.True(Vector3.Dot(moved, -ahead.normalized) > 2f, moved.ToString());
            }
            finally { Clean(go); Me.transform.position = start; }
        }

        [Fact]
        public void BossHealthMultiplierFromTheConfigScalesTheGrinch()
        {
            GameObject go = Spawn("YuleGrinch", 10f, 0f);
            // This expects a base of 2000 multiplied by a configured boss multiplier of 2.
            try { Assert.Equal(2 * 2000f, go.GetComponent<Character>().GetMaxHealth()); }
            finally { Clean(go); }
        }
    }
}
