/*
 * Component holding a gravity hammer's tunable slam values and its per-slam runtime state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns
{
    /// <summary>Gravity hammer settings and slam state.</summary>
    public class GravityHammer : MonoBehaviour
    {
        public float Radius = 3.5f, Ahead = 1.5f, Force = 60f, Damage = 100f, SecondMul = 1.35f;
        /// <summary>
        /// NonSerialized keeps these out of Unity serialization, so copies start fresh.
        /// </summary>
        [System.NonSerialized] internal bool InSlam;
        [System.NonSerialized] internal readonly HashSet<PlayerHealth> SlamHit = new HashSet<PlayerHealth>();
        [System.NonSerialized] internal float SlamTime = -100f;
    }
}
