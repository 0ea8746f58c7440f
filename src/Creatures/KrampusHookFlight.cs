using System.Collections.Generic;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Marks krampus's hook projectile; every enabled one is listed in Live.
    /// </summary>
    internal class KrampusHookFlight : MonoBehaviour
    {
        /// <summary>Active hooks.</summary>
        public static readonly List<KrampusHookFlight> Live = new List<KrampusHookFlight>();

        /// <summary>
        /// OnDisable also runs on destroy, so Live holds only enabled hooks.
        /// </summary>
        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }
    }
}
