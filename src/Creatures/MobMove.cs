/*
 * Plain data for one mob move: item, slot and clip names, a MobClips effect callback and bow
 * timings.
 */
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class MobMove
    {
        public string Item, Slot, Clip;
        public float At;
        public System.Action<MobClips> Effect;

        public bool Bow;
        public float BowDrawEnd = 0.55f, BowRelease = 0.62f, BowHold = 0.95f;
    }
}
