using Yuletide.Creatures;
using UnityEngine;

namespace Yuletide.Pieces
{
    // Twenty-four tiny doors; one opens per day, each dropping a festive treat.
    // All state lives on the piece's ZDO (doors opened so far, and the day last
    // opened), so every client agrees. The owner picks and drops the treat.
    internal class AdventCalendar : MonoBehaviour, Interactable, Hoverable
    {
        private const string DayKey = "yule_advent_day";
        private const string DoorKey = "yule_advent_door";

        private ZNetView _nview;
        private Transform[] _doors; // 1..24

        // Doors swing about their hinge by OpenAngle degrees; the closed pose is
        // all zeros (the model's own pose).
        private float[] _angle;
        private const float OpenAngle = 105f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid())
                _nview.Register<long>("Yule_AdventOpen", RPC_Open);
        }

        /// <summary>
        /// After door 24 the count wraps around: 24 % 24 + 1 = 1.
        /// </summary>
        private int NextDoor() => (_nview.GetZDO().GetInt(DoorKey, 0) % 24) + 1;

        private void Start()
        {
            // The arrays are sized 25 so that a door's number is its index. Slot 0 stays unused.
            _doors = new Transform[25];
            _angle = new float[25];
            int found = 0;
            for (int i = 1; i <= 24; i++)
            {
                _doors[i] = transform.Find("yule_door_" + i);
                if (_doors[i] != null) found++;
            }
            if (found < 24) Jotunn.Logger.LogWarning($"Yuletide: advent calendar has only {found} of 24 doors");

            // Doors already opened rest open straight away rather than swinging
            // again on load.
            int startOpen = Opened();
            for (int i = 1; i <= startOpen; i++) _angle[i] = OpenAngle;
            Pose();
        }

        // How many doors this shared calendar has opened so far.
        private int Opened()
        {
            // An unbound view counts as no doors opened.
            if (_nview == null || !_nview.IsValid()) return 0;
            return _nview.GetZDO().GetInt(DoorKey, 0);
        }

        private void Update()
        {
            if (_doors == null) return;

            int open = Opened();
            bool moving = false;
            for (int i = 1; i <= 24; i++)
            {
                // Doors up to the opened count swing open. After the count wraps to 1, the others
                // swing shut again.
                float target = i <= open ? OpenAngle : 0f;
                if (Mathf.Abs(_angle[i] - target) < 0.01f) continue;
                // Doors move at 140°/s, so a full 105° swing takes 0.75 s.
                _angle[i] = Mathf.MoveTowards(_angle[i], target, Time.deltaTime * 140f);
                moving = true;
            }
            if (moving) Pose();
        }

        private void Pose()
        {
            for (int i = 1; i <= 24; i++)
                if (_doors[i] != null) _doors[i].localRotation = Quaternion.Euler(0f, _angle[i], 0f);
        }

        /// <summary>
        /// The default of -1 means the calendar was never opened. Any stored day at or past today
        /// blocks a new door.
        /// </summary>
        private bool OpenedToday() => EnvMan.instance != null &&
                                      _nview.GetZDO().GetInt(DayKey, -1) >= EnvMan.instance.GetDay();

        // ---- Hoverable / Interactable ----
        public string GetHoverName() => Localization.instance.Localize("$piece_yule_advent");

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            string name = Localization.instance.Localize("$piece_yule_advent");
            if (OpenedToday()) return name + "\n" + Localization.instance.Localize("$msg_yule_advent_tomorrow") + $" ({NextDoor()}/24)";
            // The whole string is localised at once so that the $KEY_Use and $msg tokens inside it
            // resolve.
            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $msg_yule_advent_open ") + $"{NextDoor()}/24";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _nview == null || !_nview.IsValid() || !(user is Player p)) return false;
            // Today's check is also done here, so the player gets the message without an RPC.
            if (OpenedToday()) { p.Message(MessageHud.MessageType.Center, "$msg_yule_advent_tomorrow"); return false; }
            // Every client registers this RPC, but only the owner acts on it.
            _nview.InvokeRPC("Yule_AdventOpen", p.GetPlayerID());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;

        private void RPC_Open(long sender, long playerId)
        {
            if (!_nview.IsOwner()) return;
            // This is rechecked on the owner, so two requests on the same day open only one door.
            if (EnvMan.instance == null || OpenedToday()) return;
            int door = NextDoor();
            ZDO zdo = _nview.GetZDO();
            zdo.Set(DoorKey, door);
            // The current day is stored, not the last day plus one, so missed days are not caught
            // up.
            zdo.Set(DayKey, EnvMan.instance.GetDay());

            string treat;
            int amount;
            // Doors 6, 12 and 18 give one present each, and door 24 gives two.
            if (door == 24) { treat = "YulePresent"; amount = 2; }             // the grand finale
            else if (door % 6 == 0) { treat = "YulePresent"; amount = 1; }     // shiny gift, every 6th day
            else
            {
                // Every other door holds a treat from this list, picked from the
                // door number and a seed.
                string[] treats = { "YuleCandyCane", "YuleGingerbreadCookies", "YuleRoastChestnuts",
                    "YuleSugar", "Coins", "YuleGingerbread" };
                int[] amounts   = { 3,               2,                        2,                     3,       20,      2 };
                int seed = zdo.GetInt("yule_advent_seed", Random.Range(0, 1000));
                zdo.Set("yule_advent_seed", seed);
                // Because 7 % 6 == 1, the index equals (door + seed) % 6, so successive doors step
                // through the list in order.
                int idx = (door * 7 + seed) % treats.Length;
                treat = treats[idx];
                amount = amounts[idx];
            }
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(treat);
            if (prefab != null)
            {
                // Treats spawn 0.9 in front of the calendar and 0.6 up, jittered within a radius
                // of 0.15.
                Vector3 spawn = transform.position + transform.forward * 0.9f + Vector3.up * 0.6f;
                // Stackable items drop as one stack holding the whole amount;
                // others drop one at a time.
                for (int i = 0; i < amount; i++)
                {
                    ItemDrop drop = UnityEngine.Object.Instantiate(prefab, spawn + Random.insideUnitSphere * 0.15f, Quaternion.identity).GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData.m_shared.m_maxStackSize > 1) { drop.SetStack(amount); break; }
                }
            }
            // The jingle plays only on the owner, since other clients return at the top.
            MobFx_Jingle(transform.position + Vector3.up);
        }

        // A short jingle where the door was opened.
        private static void MobFx_Jingle(Vector3 pos)
        {
            GameObject sfx = MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 1f, 1.1f, 0.7f);
            if (sfx != null) UnityEngine.Object.Instantiate(sfx, pos, Quaternion.identity);
        }
    }
}
