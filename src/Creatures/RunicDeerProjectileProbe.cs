/*
 * Tracks projectiles in flight in a static grid of 16 m cells so deer can find incoming shots
 * without scanning every projectile. A Harmony postfix on Projectile.Awake gives each projectile
 * one probe. In each physics step the probe stores a velocity and moves into a new cell's set when
 * it crosses a cell border. It leaves the grid once the projectile has hit, content is missing, or
 * no deer controllers exist. Threat searches the cells around a deer and asks RunicDeerRules
 * whether a flight path passes through it.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Creatures
{
    internal sealed class RunicDeerProjectileProbe : MonoBehaviour
    {
        /// <summary>
        /// Reads the private hit flag of Projectile through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        /// <summary>
        /// Maps a grid cell to the probes currently inside it. A cell is removed once its set is
        /// empty.
        /// </summary>
        private static readonly Dictionary<Vector2Int, HashSet<RunicDeerProjectileProbe>> Cells = new();
        private Projectile projectile;
        private Vector2Int cell;
        private bool indexed;
        private Vector3 previous;
        private Vector3 velocity;

        [HarmonyPatch(typeof(Projectile), "Awake")]
        private static class Created
        {
            private static void Postfix(Projectile __instance)
            {
                if (!__instance.GetComponent<RunicDeerProjectileProbe>()) __instance.gameObject.AddComponent<RunicDeerProjectileProbe>();
            }
        }

        private void Awake()
        {
            projectile = GetComponent<Projectile>();
            previous = transform.position;
        }

        private void FixedUpdate()
        {
            if (!projectile || DidHit(projectile) || RunicDeerContent.Current == null || RunicDeerDamageController.Instances.Count == 0)
            {
                // Resetting previous here keeps the fallback velocity from spanning frames in
                // which the probe was not tracked.
                Remove();
                previous = transform.position;
                return;
            }
            velocity = projectile.GetVelocity();
            // Without a usable projectile velocity, it is taken from the position change. Moving
            // 0.5 m in a 0.02 s step gives 25 m/s.
            if (velocity.sqrMagnitude < 0.01f) velocity = (transform.position - previous) / Time.fixedDeltaTime;
            previous = transform.position;
            Vector2Int next = Key(previous);
            // The probe is re-indexed only when it enters a different cell.
            if (indexed && next == cell) return;
            Remove();
            cell = next;
            if (!Cells.TryGetValue(cell, out HashSet<RunicDeerProjectileProbe> list)) Cells[cell] = list = new HashSet<RunicDeerProjectileProbe>();
            list.Add(this);
            indexed = true;
        }

        /// <summary>
        /// Floor division keeps negative coordinates in the right cell: x = -1 maps to cell -1, not
        /// 0.
        /// </summary>
        private static Vector2Int Key(Vector3 position) { return new Vector2Int(Mathf.FloorToInt(position.x / 16f), Mathf.FloorToInt(position.z / 16f)); }
        private void Remove()
        {
            if (indexed && Cells.TryGetValue(cell, out HashSet<RunicDeerProjectileProbe> list))
            {
                list.Remove(this);
                if (list.Count == 0) Cells.Remove(cell);
            }
            indexed = false;
        }
        private void OnDisable() { Remove(); }

        internal static bool Threat(Character deer, out Vector3 origin)
        {
            origin = default;
            Vector3 center = deer.GetCenterPoint();
            Vector2Int cell = Key(center);
            // Checks 7 by 7 = 49 cells, reaching at least 48 m past the deer's own cell on each
            // axis.
            for (int x = -3; x <= 3; ++x)
            {
                for (int z = -3; z <= 3; ++z)
                {
                    if (!Cells.TryGetValue(cell + new Vector2Int(x, z), out HashSet<RunicDeerProjectileProbe> list)) continue;
                    foreach (RunicDeerProjectileProbe probe in list)
                    {
                        if (!probe || !probe.projectile || probe.velocity.sqrMagnitude < 0.01f) continue;
                        // The hit radius is the larger of the deer radius and 45 percent of its
                        // height, plus the projectile ray radius (at least 0.1). Radius 0.5,
                        // height 2 and ray radius 0 give 0.9 + 0.1 = 1.0.
                        float radius = Mathf.Max(deer.GetRadius(), deer.GetHeight() * 0.45f) + Mathf.Max(0.1f, probe.projectile.m_rayRadius);
                        if (!RunicDeerRules.ProjectileThreat(probe.transform.position, probe.velocity, probe.projectile.m_gravity,
                            center, radius, 0.6f)) continue;
                        // Stops at the first projectile found to threaten the deer and returns its
                        // current position as the threat.
                        origin = probe.transform.position;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
