/*
 * Checks each listed Yuletide mob prefab once creatures are registered, and logs a warning for
 * every problem it finds. Hook subscribes Run to CreatureManager.OnCreaturesRegistered. For each
 * mob, Run uses Collect to gather Ref entries from its Humanoid and MonsterAI effects and from the
 * attack effects and projectiles of its default items. Each collected prefab is then tested for
 * being networked but unregistered, and for holding a Ragdoll. Counts of checked references and
 * problems build up across all mobs and end in one summary line.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Startup audit for the Yuletide mobs: reports mobs and attack items that are not in
    /// ZNetScene, vanilla sounds left on a mob, networked effect and projectile prefabs that
    /// are not registered, and effect or projectile prefabs that carry a ragdoll.
    /// </summary>
    internal static class MobAudit
    {
        /// <summary>
        /// The summary reports this array's length, so mobs missing from ZNetScene still count
        /// toward it.
        /// </summary>
        private static readonly string[] Mobs =
        {
            "YuleGingerbreadMan","YuleGingerbreadWarrior","YuleGingerbreadBrute",
            "YuleRogueElfScout","YuleRogueElfArcher","YuleRogueElfShaman",
            "YuleLivingSnowman","YuleReindeer","YuleGoat","YuleGrinch",
            "YuleEmberGingerbreadMan","YuleEmberGingerbreadBrute",
            "YuleKrampus","YuleKrampusDemon","YuleGiftGoblin","YuleJackFrost",
            "YuleMouseKing","YuleNutcrackerSoldier","YuleMouseSoldier"
        };

        private static bool _hooked;

        public static void Hook()
        {
            // Without this guard, each extra Hook call would add another handler, and the audit
            // would run and log more than once.
            if (_hooked) return;
            _hooked = true;
            CreatureManager.OnCreaturesRegistered += Run;
        }

        private static void Run()
        {
            // With no scene there is nothing to look up, so Run logs nothing at all, not even the
            // summary.
            if (ZNetScene.instance == null) return;
            // bad sums every problem; a mob with three vanilla sounds adds 3 at once.
            int refs = 0, bad = 0;
            foreach (string name in Mobs)
            {
                GameObject g = ZNetScene.instance.GetPrefab(name);
                // A missing mob is counted once and skipped, since it has no components to
                // inspect.
                if (g == null)
                {
                    Jotunn.Logger.LogWarning($"Yuletide audit: {name} not in ZNetScene");
                    bad++;
                    continue;
                }
                int vanilla = MobFx.CountVanillaSounds(g);
                if (vanilla > 0)
                {
                    Jotunn.Logger.LogWarning($"Yuletide audit: {name}: {vanilla} vanilla sounds left");
                    bad += vanilla;
                }
                // A fresh list per mob lets each warning name both the mob and where the prefab
                // came from.
                var list = new List<Ref>();

                Humanoid hu = g.GetComponent<Humanoid>();
                MonsterAI ai = g.GetComponent<MonsterAI>();
                // A mob lacking Humanoid or MonsterAI adds nothing for these slots, because
                // Collect treats a null list as empty.
                Collect("hit", hu?.m_hitEffects, ref list);
                Collect("death", hu?.m_deathEffects, ref list);
                Collect("alert", ai?.m_alertedEffects, ref list);
                Collect("idle", ai?.m_idleSound, ref list);
                foreach (GameObject it in hu?.m_defaultItems ?? new GameObject[0])
                {
                    if (it == null) continue;
                    // The attack effects of an unregistered item are still collected below.
                    if (ZNetScene.instance.GetPrefab(it.name) == null)
                    {
                        Jotunn.Logger.LogWarning($"Yuletide audit: {name}: attack item {it.name} not registered");
                        bad++;
                    }
                    Attack at = it.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                    if (at == null) continue;
                    Collect(it.name + " start", at.m_startEffect, ref list);
                    Collect(it.name + " trigger", at.m_triggerEffect, ref list);
                    Collect(it.name + " hit", at.m_hitEffect, ref list);

                    if (at.m_attackProjectile != null)
                    {
                        // The projectile goes into the list itself, so it also gets the networked
                        // and ragdoll checks.
                        list.Add(new Ref(it.name + " projectile", at.m_attackProjectile));
                        Collect(it.name + " projectile hit", at.m_attackProjectile.GetComponent<Projectile>()?.m_hitEffects, ref list);
                    }
                }
                foreach (Ref r in list)
                {
                    refs++;
                    string where = r.Where;
                    GameObject pf = r.Prefab;
                    // Only prefabs with a ZNetView need a ZNetScene entry; purely local effects
                    // pass.
                    if (pf.GetComponent<ZNetView>() != null && ZNetScene.instance.GetPrefab(pf.name) == null)
                    {
                        Jotunn.Logger.LogWarning($"Yuletide audit: {name} {where}: networked prefab {pf.name} is not in ZNetScene");
                        bad++;
                    }
                    // The true argument includes inactive children, so a disabled Ragdoll is still
                    // reported.
                    if (pf.GetComponentInChildren<Ragdoll>(true) != null)
                    {
                        Jotunn.Logger.LogWarning($"Yuletide audit: {name} {where}: {pf.name} is a ragdoll");
                        bad++;
                    }
                }
            }
            Jotunn.Logger.LogInfo($"Yuletide audit: {Mobs.Length} mobs, {refs} effect/projectile references checked, {bad} problems");
        }

        private class Ref
        {
            public string Where;
            public GameObject Prefab;
            public Ref(string where, GameObject prefab) { Where = where; Prefab = prefab; }
        }

        private static void Collect(string where, EffectList l, ref List<Ref> list)
        {
            // A null list becomes empty, and entries without a prefab are dropped, so every Ref
            // has a non-null Prefab.
            foreach (EffectList.EffectData d in l?.m_effectPrefabs ?? new EffectList.EffectData[0])
            {
                if (d?.m_prefab != null) list.Add(new Ref(where, d.m_prefab));
            }
        }
    }
}
