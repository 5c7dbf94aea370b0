using System.Collections.Generic;
using UnityEngine;

namespace GarteTo.Gameplay
{
    public static class Enemies
    {
        /// <summary>
        /// All snapshots share this one buffer, so a list from Snapshot stays valid only until the
        /// next Snapshot call.
        /// </summary>
        private static readonly List<EnemyBase> s_Buffer = new List<EnemyBase>();

        public static int AliveCount => EnemyBase.All.Count;

        public static int Count(EnemyKind kind)
        {
            int count = 0;
            foreach (EnemyBase enemy in EnemyBase.All) if (enemy.Kind == kind) count++;
            return count;
        }

        /// <summary>How many rust-country machines are out there.</summary>
        public static int CountRust()
        {
            int count = 0;
            foreach (EnemyBase enemy in EnemyBase.All) if (EnemyInfo.IsRust(enemy.Kind)) count++;
            return count;
        }

        /// <summary>Server-side: every rust machine on the field shuts down.</summary>
        public static void ServerShutDownRust()
        {
            // Only RustMech instances shut down. Other kinds that CountRust counts are left alone.
            foreach (EnemyBase enemy in Snapshot())
                if (enemy is RustMech mech) mech.ServerShutDown();
        }

        public static int CountRaiders()
        {
            int count = 0;
            foreach (EnemyBase enemy in EnemyBase.All) if (enemy.IsRaider) count++;
            return count;
        }

        /// <summary>Damages whatever is caught in the ring, except inside the safe circle.</summary>
        public static int ServerDamageInRadius(Vector3 center, float radius, float damage, Vector3 safeCenter, float safeRadius)
        {
            // Distances are compared squared, so no square roots are needed.
            float radiusSquared = radius * radius;
            float safeSquared = safeRadius * safeRadius;
            int hit = 0;
            foreach (EnemyBase enemy in Snapshot())
            {
                // An entry in the snapshot may have been despawned by damage earlier in this same
                // loop.
                if (enemy == null || !enemy.IsSpawned) continue;
                Vector3 at = enemy.transform.position;
                // A safeRadius of zero or less turns off the safe circle. An enemy exactly on the
                // safe edge is still hit.
                if (safeRadius > 0 && FlatSqr(at - safeCenter) < safeSquared) continue;
                // Only horizontal distance counts; height is ignored. An enemy exactly at radius
                // is hit.
                if (FlatSqr(at - center) > radiusSquared) continue;
                // The count includes enemies that this damage kills.
                enemy.ServerDamage(damage);
                hit++;
            }
            return hit;
        }

        /// <summary>Restart: remove everything from the field without death effects or drops.</summary>
        public static void ServerDespawnAll()
        {
            foreach (EnemyBase enemy in Snapshot()) enemy.ServerDespawnQuietly();
        }

        /// <summary>Dawn: every night-born enemy burns away.</summary>
        public static void ServerShatterAll()
        {
            foreach (EnemyBase enemy in Snapshot()) enemy.ServerShatter();
        }

        /// <summary>Removes the enemies left far behind; raiders stay.</summary>
        public static void ServerDespawnFarFrom(Vector3 origin, float distance)
        {
            float distanceSquared = distance * distance;
            foreach (EnemyBase enemy in Snapshot())
            {
                if (enemy.IsRaider) continue;
                // Squared range times 4 doubles the distance: with distance 100, a pinned enemy is
                // kept out to 200.
                if (FlatSqr(enemy.transform.position - origin) > (enemy.Pinned ? distanceSquared * 4f : distanceSquared)) // a pinned enemy gets a wider range
                    enemy.ServerDespawnQuietly();
            }
        }

        /// <summary>
        /// The nearest living enemy within the distance band, optionally only a visible one.
        /// </summary>
        public static EnemyBase Nearest(Vector3 position, float minDistance, float maxDistance, bool visibleOnly = false)
        {
            EnemyBase best = null;
            // Anything beyond maxDistance is never chosen. The bound then shrinks to each closer
            // find, and an equal distance replaces the earlier one. The result is null when none
            // qualify.
            float bestSquared = maxDistance * maxDistance;
            float minSquared = minDistance * minDistance;
            foreach (EnemyBase enemy in EnemyBase.All)
            {
                if (visibleOnly && !enemy.IsVisible) continue;
                float distanceSquared = FlatSqr(enemy.transform.position - position);
                if (distanceSquared < minSquared || distanceSquared > bestSquared) continue;
                bestSquared = distanceSquared;
                best = enemy;
            }
            return best;
        }

        /// <summary>
        /// Iterate over a snapshot: things die (and so deregister) while we walk the roster.
        /// </summary>
        private static List<EnemyBase> Snapshot()
        {
            // Both despawning and dying remove entries from EnemyBase.All, so loops that can do
            // either walk this copy.
            s_Buffer.Clear();
            s_Buffer.AddRange(EnemyBase.All);
            return s_Buffer;
        }

        private static float FlatSqr(Vector3 v) => v.x * v.x + v.z * v.z;
    }
}
