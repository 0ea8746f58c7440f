using UnityEngine;

namespace Yuletide.Pieces
{
    // A hung stocking fills itself once a day: on the first check after a new
    // day dawns it gets treats of a weighted random type. The last filled day
    // is kept on the container's own ZDO, and only the owner fills it. Polled
    // every ten seconds; an idle Update is a single float compare.
    internal class StockingFill : MonoBehaviour
    {
        private const string DayKey = "yule_stocking_day";

        private ZNetView _nview;
        private Container _container;
        private float _next;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The next check is scheduled before the guards run, so a failed guard also waits ten
            // seconds.
            _next = Time.time + 10f;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _container == null || EnvMan.instance == null)
                return;
            Piece piece = GetComponent<Piece>();
            if (piece != null && !piece.IsPlacedByPlayer()) return;

            int day = EnvMan.instance.GetDay();
            ZDO zdo = _nview.GetZDO();
            int last = zdo.GetInt(DayKey, -1);
            if (last < 0) { zdo.Set(DayKey, day); return; } // first sight: previous days count as filled
            // A day that dawns during night waits until night ends. Several days that pass unseen
            // still give only one fill, because only the current day is stored.
            if (day <= last || EnvMan.IsNight()) return;    // same day, or still night
            // The day is marked before the draw, so a missing inventory or prefab still uses up
            // the day.
            zdo.Set(DayKey, day);

            // Feature gate: when limited to the season, stockings stay empty
            // outside it; the day is still marked, so nothing is caught up later.
            if (Decorations.StockingsYuleOnly.Value && !Decorations.InYuleWindow()) return;

            Inventory inv = _container.GetInventory();
            if (inv == null) return;
            // Weighted draw: ~3% Krampus coal, ~10% present, ~32% gingerbread
            // cookies, the rest candy canes.
            float roll = Random.value;
            // The roll bands are 0–0.03 coal, 0.03–0.13 present, 0.13–0.45 cookies, and above that
            // (55%) candy canes.
            if (roll < 0.03f) Give(inv, "YuleCoalKrampus", 1);
            else if (roll < 0.13f) Give(inv, "YulePresent", 1);
            else if (roll < 0.45f) Give(inv, "YuleGingerbreadCookies", 2);
            else Give(inv, "YuleCandyCane", 2);
        }

        private static void Give(Inventory inv, string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            // An unknown name, or a prefab without an ItemDrop, gives nothing.
            if (prefab?.GetComponent<ItemDrop>() == null) return;
            inv.AddItem(prefab, amount);
        }
    }
}
