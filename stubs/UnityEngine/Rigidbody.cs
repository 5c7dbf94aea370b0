// Stand-in for UnityEngine.Rigidbody, written for this project: a body whose velocity is integrated
// at each fixed step (EngineLoop.FixedStep) with gravity, the forces added since the last step and
// damping. It does not collide sideways; the only contact is the ground rule in Step below.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [CopiedOnInstantiate]
    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_All = new();
        static Rigidbody() { EngineLoop.FixedStep += Step; }
        public Rigidbody() { s_All.Add(this); }

        Vector3 m_Acceleration, m_VelocityChange;

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        const float AngularDamping = 0.05f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>Local; the transform's origin unless set.</summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = Mathf.Max(mass, 1e-6f);
            switch (mode)
            {
                case ForceMode.Force: m_Acceleration += force / m; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_VelocityChange += force / m; break;
                default: m_VelocityChange += force; break;
            }
        }
        /// <summary>Plain: the force acts at the centre of mass; it turns no torque (the body does not tip).</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - transform.TransformPoint(centerOfMass));

        /// <summary>One fixed step for every live body: v += (gravity + forces/m) dt + impulses, angular damping, then
        /// x += v dt and the rotation turns by angularVelocity dt. Ground rule for falling bodies:
        /// they do not sink below the top of the first collider under their previous position (a downward ray
        /// that ignores the body's own colliders), or below y = 0 where no collider lies under them.</summary>
        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            s_All.RemoveAll(b => b.m_Destroyed);
            foreach (var b in s_All.ToArray())
            {
                if (b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                Vector3 acc = b.m_Acceleration, dv = b.m_VelocityChange;
                b.m_Acceleration = b.m_VelocityChange = Vector3.zero;
                if (b.isKinematic) continue;
                b.linearVelocity += (acc + Physics.gravity) * dt + dv;
                b.angularVelocity *= Mathf.Clamp01(1f - AngularDamping * dt);
                var t = b.transform;
                Vector3 from = t.position, to = from + b.linearVelocity * dt;
                if (to.y < from.y)
                {
                    var below = Physics.Cast(from, Vector3.down, 0f, Mathf.Infinity, ~0, b);
                    float floor = 0f;
                    if (below.Count > 0) { below.Sort((x, y) => x.distance.CompareTo(y.distance)); floor = below[0].point.y; }
                    if (to.y < floor)
                    {
                        to.y = floor;
                        var v = b.linearVelocity; v.y = 0f; b.linearVelocity = v;
                    }
                }
                t.position = to;
                Vector3 w = b.angularVelocity;
                if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;
            }
        }
    }
}
