using System;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // A travelling staff bolt: the ice shot and the wind ball. Mid-air it looks for Sosig bodies and the
    // level; it ends on the first thing it hits. Optionally it reports living sosigs it flew close past,
    // unblocked -- the wind ball's gust.
    public class StaffBolt : MonoBehaviour
    {
        [Tooltip("Spins the bolt about its flight direction (degrees per second; an ice shard tumbling, the wind ball turning).")]
        public float Spin;
        [Tooltip("Living sosigs within this many metres of the bolt as it flies, with nothing solid in between, are reported to OnSosigNear (the wind ball's gust). 0: off.")]
        public float NearRadius;
        public System.Action<SosigLink> OnSosigNear;
        public System.Action<SosigLink> OnSosigHit;
        [Tooltip("Spawned where the bolt hits the level or a sosig.")]
        public GameObject ImpactPrefab;
        [Tooltip("Spawned where the bolt runs out of life or reaches its target.")]
        public GameObject EndPrefab;
        [Tooltip("Particle systems that keep fading out after the bolt is gone (trails).")]
        public ParticleSystem[] DetachOnEnd;
        public LayerMask BlockerMask;
        public float Lifetime = 0.3f;
        public float CastRadius = 0.03f;
        private Vector3 m_velocity;
        /// <summary>
        /// MaxValue means no distance limit; only LaunchAt sets a real one.
        /// </summary>
        private float m_maxDistance = float.MaxValue;
        private float m_age;
        private float m_travelled;
        private bool m_done;

        /// <summary>
        /// The living sosig that the last bolt stopped on.
        /// </summary>
        public static Sosig HitEnemy;

        /// <summary>
        /// The reach within which the whirlwind flings and gibs (BO2: 100 in), as a vector.
        /// </summary>
        public static Vector3 PullCone = new Vector3(0f, 0f, 2.54f);

        // The wind ball's whirlwind is the player's: what it kills is credited to the player's IFF.
        public static int BallIFF(Vector3 from)
        {
            return GM.CurrentPlayerBody.GetPlayerIFF();
        }

        public void Launch(Vector3 velocity)
        {
            m_velocity = velocity;
            transform.rotation = Quaternion.LookRotation(velocity);
        }

        // Flies toward the target and ends there. A bolt launched without a target flies until it hits.
        public void LaunchAt(Vector3 target, float speed)
        {
            Vector3 to = target - transform.position;
            m_maxDistance = to.magnitude;
            // A target within 1 mm gives no usable direction, so the bolt flies along its forward
            // axis and ends at once.
            Launch(m_maxDistance > 0.001f ? (to / m_maxDistance) * speed : transform.forward * speed);
        }

        private void Update()
        {
            if (m_done) return;
            float dt = Time.deltaTime;
            m_age += dt;
            Vector3 step = m_velocity * dt;
            float d = step.magnitude;
            // Ending on a zero step also keeps the later divisions by d away from zero.
            if (m_age >= Lifetime || d <= 0f)
            {
                End(EndPrefab, transform.position, Quaternion.LookRotation(-m_velocity));
                return;
            }
            // With 0.5 m left and a 0.76 m step, the step is cut to 0.5 m so the bolt stops on the
            // target.
            if (m_travelled + d >= m_maxDistance) // clamp the step to the target distance
            {
                d = m_maxDistance - m_travelled;
                step = step.normalized * d;
            }
            // The sweep runs before the hit test, so sosigs passed on the frame the bolt ends are
            // still reported.
            if (NearRadius > 0f && OnSosigNear != null) Sweep(transform.position, transform.position + step);
            int mask = BlockerMask | (OnSosigHit == null ? 0 : StaffDamage.AgentBodyMask); // sosig bodies too when hits are reported
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, step / d, d, mask, QueryTriggerInteraction.Ignore);
            RaycastHit blocker = new RaycastHit();
            SosigLink target = null;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                // SphereCastAll returns hits unsorted; keep only the nearest that counts.
                if (found && hits[i].distance >= blocker.distance) continue;
                SosigLink link = null;
                // Any hit on a BlockerMask layer stops the bolt. Other layers stop it only if they
                // resolve to a living sosig, so dead or unlinked bodies are flown through.
                if ((1 << hits[i].collider.gameObject.layer & BlockerMask) == 0)
                {
                    link = StaffDamage.FindLink(hits[i].collider);
                    if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) continue;
                }
                blocker = hits[i];
                target = link;
                found = true;
            }
            if (found)
            {
                // A hit already overlapping at the start of the cast reports a zero point, so the
                // point is rebuilt from the hit distance along the step.
                Vector3 at = blocker.point != Vector3.zero ? blocker.point : transform.position + (step / d) * blocker.distance;
                if (target != null) HitEnemy = target.S;
                if (target != null) OnSosigHit(target); // the flight ends on first contact
                // The 3 cm push along the normal keeps the impact effect out of the surface.
                End(ImpactPrefab, at + blocker.normal * 0.03f, Quaternion.LookRotation(blocker.normal != Vector3.zero ? blocker.normal : -m_velocity));
                return;
            }
            transform.position += step;
            m_travelled += d;
            // The spin angle is absolute, not accumulated: Spin 720 at age 0.25 s gives 180
            // degrees.
            transform.rotation = Quaternion.LookRotation(m_velocity) * Quaternion.Euler(0f, 0f, Spin * m_age);
            // The 1 mm tolerance still ends the bolt at the target despite rounding from the
            // clamp.
            if (m_travelled >= m_maxDistance - 0.001f) End(EndPrefab, transform.position, Quaternion.LookRotation(-m_velocity));
        }

        // Living sosigs between the bolt's last two positions, not blocked by the level.
        private void Sweep(Vector3 from, Vector3 to)
        {
            Collider[] hits = Physics.OverlapCapsule(from, to, NearRadius, StaffDamage.AgentBodyMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                SosigLink link = StaffDamage.FindLink(hits[i]);
                if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) continue;
                // Line of sight is checked from the start of this step to the link.
                if (StaffDamage.Blocked(from, link.transform.position, BlockerMask)) continue;
                // A sosig can be reported once per body collider and again on later frames, so the
                // handler must tolerate repeats.
                OnSosigNear(link);
            }
        }

        private void End(GameObject prefab, Vector3 point, Quaternion rotation)
        {
            // Set first so Update does nothing more before the destroy takes effect.
            m_done = true;
            if (prefab != null) Instantiate(prefab, point, rotation);
            if (DetachOnEnd != null)
                for (int i = 0; i < DetachOnEnd.Length; i++)
                {
                    ParticleSystem ps = DetachOnEnd[i];
                    if (ps == null) continue;
                    // Trails are detached in place so they fade where they are instead of
                    // vanishing with the bolt; they are destroyed 2 s later.
                    ps.transform.SetParent(null, true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(ps.gameObject, 2f);
                }
            Destroy(gameObject);
        }
    }
}
