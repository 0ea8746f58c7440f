/*
 * Spawns each named prefab in a row ahead of the player and yields for six seconds as a coroutine
 * so physics can settle the drops. It then compares each surviving object's lowest solid collider
 * with the terrain height and its speed, logs pass or fail, and destroys everything it spawned.
 * The list of name and object pairs carries the objects from spawning through checking to cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Yuletide
{
    /// <summary>
    /// One-shot runtime check: spawn the new pickables from a little above the ground in front of the
    /// player, wait ~6s, then check that each one came to rest on the ground still carrying a solid
    /// collider. Results are written through the Jotunn logger.
    /// </summary>
    internal static class SelfTestDrops
    {
        static void Log(bool ok, string what, string detail)
        {
            Jotunn.Logger.LogInfo("YULE TEST " + (ok ? "PASS" : "FAIL") + " " + what + ": " + detail);
        }

        public static IEnumerator Run(Player p)
        {
            string[] names = { "YuleSantaHat", "YuleSantaBelt" };
            Vector3 fwd = p.transform.forward;
            // Zeroing the vertical part keeps spawn points level when the player looks up or down;
            // side is then the horizontal right-hand direction.
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);

            var spawned = new List<KeyValuePair<string, GameObject>>();
            int i = 0;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Log(false, "drop " + name, "prefab missing");
                    continue;
                }

                // Spawn points fill rows of eight spaced 0.9 m apart and centred on the player, so
                // slot 0 is 3.15 m left and slot 1 is 2.25 m left, and each new row is 1.2 m
                // farther out; i counts only prefabs that were found.
                int ring = i / 8, slot = i % 8;
                i++;
                Vector3 pos = p.transform.position + fwd * (3f + ring * 1.2f) + side * ((slot - 3.5f) * 0.9f);
                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                // Starting 1.5 m above the terrain makes each item fall and land on its colliders.
                pos.y = ground + 1.5f;
                GameObject go = Object.Instantiate(prefab, pos,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                spawned.Add(new KeyValuePair<string, GameObject>(name, go));
            }

            yield return new WaitForSeconds(6f);

            foreach (var kv in spawned)
            {
                string name = kv.Key;
                GameObject go = kv.Value;
                if (go == null)
                {
                    Log(false, "drop " + name, "item vanished (fell out of the world?)");
                    continue;
                }

                // Only enabled, non-trigger colliders count as solid.
                Collider[] cols = go.GetComponentsInChildren<Collider>()
                    .Where(c => c.enabled && !c.isTrigger).ToArray();
                Vector3 lp = go.transform.position;
                float ground = ZoneSystem.instance.GetGroundHeight(lp);
                // A pass needs the lowest collider bottom within 0.15 m of the terrain and a speed
                // below 0.5 m/s; without colliders the transform height stands in, but the check
                // fails anyway.
                float lowest = cols.Length > 0 ? cols.Min(c => c.bounds.min.y) : lp.y;
                var rb = go.GetComponent<Rigidbody>();
                float speed = rb != null ? rb.velocity.magnitude : 0f;
                Log(cols.Length > 0 && lowest > ground - 0.15f && lowest < ground + 0.15f
                        && speed < 0.5f,
                    "drop " + name,
                    $"colliders {cols.Length}, lowest {lowest - ground:+0.00;-0.00} m from ground, speed {speed:0.00}");
            }

            foreach (var kv in spawned)
            {
                if (kv.Value == null) continue;
                ZNetView net = kv.Value.GetComponent<ZNetView>();
                if (net != null && net.IsValid()) net.Destroy();
                else Object.Destroy(kv.Value);
            }
            // The final wait keeps the coroutine running until after the destroys take effect.
            yield return new WaitForSeconds(1f);
        }
    }
}
