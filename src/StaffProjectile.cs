/*
 * Moves a shot by hand each frame with a sphere cast along its step and explodes it on the nearest
 * hit or when Lifetime runs out. Launch sets the velocity, the IFF stamped on damage and a
 * rigidbody to skip, so it should be called before the first Update. Explode deals direct damage
 * to the struck damageable, then splash damage that falls off linearly over SplashRadius, is cut
 * by blockers and pushes loose rigidbodies once each. Fire shots may ignite what they catch.
 * Lightning shots hurt sosigs only through ShockSosigs with the Bo2 values and keep them out of
 * both other damage paths.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    public class StaffProjectile : MonoBehaviour
    {
        /// <summary>
        /// Used both for the flight sphere cast and for the splash overlap.
        /// </summary>
        public LayerMask HitMask;
        /// <summary>
        /// Blocks line of sight for splash strength and for lightning shocks.
        /// </summary>
        public LayerMask BlockerMask;

        [Header("Effects")]
        public GameObject ImpactPrefab;

        [Tooltip("Spawned on each sosig caught by the blast and carried along with it (lightning: sparks and a zap).")]
        public GameObject TargetEffectPrefab;

        public AudioEvent AudEvent_Impact;
        [Tooltip("Particle systems that keep fading out after the ball is gone (trail, embers).")]
        public ParticleSystem[] DetachOnImpact;

        /// <summary>
        /// Fire enables ignition in OnCaught; Lightning sends sosig damage through ShockSosigs.
        /// </summary>
        public StaffElement Element = StaffElement.Fire;

        [Header("Flight")]
        public float Lifetime = 5f;
        /// <summary>
        /// Downward acceleration in metres per second squared, added to the velocity each frame.
        /// </summary>
        public float Gravity = 0f;
        public float CastRadius = 0.05f;

        [Header("Damage")]
        [Tooltip("BO2 explosionRadius, in metres.")]
        public float SplashRadius = 2.54f;
        public float DirectBlunt = 1500f;
        public float DirectThermal = 4000f;
        public float DirectEMP = 0f;
        public float SplashBlunt = 350f;
        public float SplashThermal = 2500f;
        public float SplashEMP = 0f;

        [Tooltip("Seconds of stun on a direct hit (scaled down across the splash); above 1 the sosig also shudders.")]
        public float Stunning = 0f;

        [Range(0f, 1f)]
        public float IgniteChance = 0.85f;
        /// <summary>
        /// A velocity change in m/s at full strength, plus 30% of it upwards.
        /// </summary>
        public float PushSpeed = 2.5f;

        [Header("Lightning (BO2 damage, see StaffDamage)")]
        [Tooltip("BO2 damage: to the sosig hit (2050, upgraded 3300).")]
        public float Bo2Direct = 2050f;

        [Tooltip("BO2 explosionInnerDamage / explosionOuterDamage (2050 / 1750, upgraded 3300 / 3000).")]
        public float Bo2Inner = 2050f;
        public float Bo2Outer = 1750f;
        /// <summary>
        /// Applied only to lightning-shocked sosigs that survive the shock.
        /// </summary>
        public float StunTime = 1.5f;

        private Vector3 m_velocity;
        private float m_age;
        /// <summary>
        /// Colliders on this rigidbody are skipped by the flight cast and the splash.
        /// </summary>
        private Rigidbody m_ignore;
        /// <summary>
        /// Remains -1 until Launch sets it.
        /// </summary>
        private int m_iff = -1;
        /// <summary>
        /// Set by Explode so Update does nothing more while Destroy takes effect.
        /// </summary>
        private bool m_done;

        public void Launch(Vector3 velocity, int iff, Rigidbody ignore)
        {
            m_velocity = velocity;
            m_iff = iff;
            m_ignore = ignore;
            transform.rotation = Quaternion.LookRotation(velocity);
        }

        private void Update()
        {
            if (m_done) return;

            float dt = Time.deltaTime;
            m_age += dt;
            if (m_age >= Lifetime)
            {
                Explode(transform.position, -m_velocity.normalized, null);
                return;
            }

            // Velocity is updated before the step, so gravity affects the move of this same frame.
            m_velocity += Vector3.down * Gravity * dt;
            Vector3 step = m_velocity * dt;
            float dist = step.magnitude;
            // With zero velocity nothing is cast, and only Lifetime can end the shot.
            if (dist <= 0f) return;

            // SphereCastAll returns hits in no set order, so the loop below picks the nearest hit
            // that is not ignored.
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, step / dist, dist, HitMask, QueryTriggerInteraction.Ignore);
            RaycastHit nearest = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (m_ignore != null && hits[i].collider.attachedRigidbody == m_ignore) continue;
                if (!found || hits[i].distance < nearest.distance)
                {
                    nearest = hits[i];
                    found = true;
                }
            }

            if (found)
            {
                // A cast that already overlaps a collider at its start reports a zero point, so
                // the point is rebuilt from the cast distance.
                Vector3 point = nearest.point != Vector3.zero ? nearest.point : transform.position + step.normalized * nearest.distance;
                Explode(point, nearest.normal, nearest.collider);
            }
            else
            {
                transform.position += step;
                transform.rotation = Quaternion.LookRotation(m_velocity);
            }
        }

        private void Explode(Vector3 point, Vector3 normal, Collider direct)
        {
            m_done = true;
            // Raised 5 cm off the surface so the overlap and the blocker rays start in front of
            // what was hit.
            Vector3 centre = point + normal * 0.05f;

            // lightning: every sosig within the splash is shocked, weakest the further it is
            if (Element == StaffElement.Lightning) ShockSosigs(centre, direct);

            // Keeps each damageable from taking both the direct hit and splash, or splash twice
            // through several colliders.
            var done = new HashSet<IFVRDamageable>();
            var caught = new HashSet<Sosig>();

            // A lightning shot that struck a sosig has already dealt Bo2Direct in ShockSosigs, so
            // the direct damage here is skipped.
            if (direct != null && !(Element == StaffElement.Lightning && StaffDamage.FindLink(direct) != null))
            {
                IFVRDamageable d = StaffDamage.FindDamageable(direct);
                if (d != null)
                {
                    Damage dmg = MakeDamage(point, -normal, 1f, DirectBlunt, DirectThermal, DirectEMP, Damage.DamageClass.Projectile);
                    dmg.hitNormal = normal;
                    d.Damage(dmg);
                    done.Add(d);
                }
                OnCaught(direct, 1f, point, caught);
            }

            // The shared buffer holds 64 entries, so only the first 64 colliders found are
            // handled.
            int n = Physics.OverlapSphereNonAlloc(centre, SplashRadius, s_overlap, HitMask, QueryTriggerInteraction.Ignore);
            var pushed = new HashSet<Rigidbody>();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_overlap[i];
                if (col == null) continue;
                if (m_ignore != null && col.attachedRigidbody == m_ignore) continue;
                // with lightning, sosigs were already dealt with by ShockSosigs
                if (Element == StaffElement.Lightning && StaffDamage.FindLink(col) != null) continue;

                Vector3 toCol = col.transform.position - centre;
                float dist = toCol.magnitude;
                // Measured to the collider's transform position: 1.27 m away in a 2.54 m radius
                // gives strength 0.5.
                float strength = Mathf.Clamp01(1f - dist / SplashRadius);
                if (strength <= 0f) continue;
                // A blocker between the centre and the collider cuts strength to 5%.
                if (dist > 0.01f && Physics.Raycast(centre, toCol / dist, dist, BlockerMask, QueryTriggerInteraction.Ignore))
                    strength *= 0.05f;

                IFVRDamageable d = StaffDamage.FindDamageable(col);
                // Add returns false for a damageable already hit, so repeated colliders only
                // receive the push and the ignition roll.
                if (d != null && done.Add(d))
                {
                    Damage dmg = MakeDamage(col.transform.position, toCol.normalized, strength, SplashBlunt, SplashThermal, SplashEMP, Damage.DamageClass.Explosive);
                    d.Damage(dmg);
                }
                OnCaught(col, strength, col.transform.position, caught);

                Rigidbody body = col.attachedRigidbody;
                // Each rigidbody is pushed once: with PushSpeed 2.5 and strength 0.5 it gains 1.25
                // m/s outwards and 0.375 m/s upwards.
                if (body != null && !body.isKinematic && pushed.Add(body))
                    body.AddForce(toCol.normalized * PushSpeed * strength + Vector3.up * PushSpeed * 0.3f * strength, ForceMode.VelocityChange);
            }

            GM.CurrentSceneSettings.PingReceivers(centre);
            if (AudEvent_Impact != null && AudEvent_Impact.Clips != null && AudEvent_Impact.Clips.Count > 0)
                SM.PlayCoreSound(FVRPooledAudioType.GenericClose, AudEvent_Impact, centre);
            if (ImpactPrefab != null)
                Instantiate(ImpactPrefab, centre, Quaternion.LookRotation(normal));

            if (DetachOnImpact != null)
            {
                for (int i = 0; i < DetachOnImpact.Length; i++)
                {
                    ParticleSystem ps = DetachOnImpact[i];
                    if (ps == null) continue;
                    // Unparented so trails keep fading after the shot is destroyed, and removed 2
                    // s later.
                    ps.transform.SetParent(null, true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(ps.gameObject, 2f);
                }
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Scales every channel, stunning included, by one strength and lets StaffDamage.Totals
        /// finish the damage.
        /// </summary>
        private Damage MakeDamage(Vector3 point, Vector3 dir, float scale, float blunt, float thermal, float emp, Damage.DamageClass cls)
        {
            Damage d = StaffDamage.Make(cls, point, dir, m_iff, transform.position);
            d.Dam_Blunt = blunt * scale;
            d.Dam_Thermal = thermal * scale;
            d.Dam_EMP = emp * scale;
            d.Dam_Stunning = Stunning * scale;
            StaffDamage.Totals(d);
            return d;
        }

        /// <summary>
        /// Damage falls from Bo2Inner at the centre to Bo2Outer at the edge: with 2050 and 1750, a
        /// sosig halfway out takes 1900, and the struck sosig adds Bo2Direct, about 4100 near the
        /// centre.
        /// </summary>
        private void ShockSosigs(Vector3 centre, Collider direct)
        {
            SosigLink directLink = direct != null ? StaffDamage.FindLink(direct) : null;
            Sosig hit = directLink != null ? directLink.S : null;

            Dictionary<Sosig, SosigLink> near = StaffDamage.SosigsNear(centre, SplashRadius);
            // Puts the struck sosig in the set with the link that was actually hit, even if the
            // radius search left it out.
            if (hit != null && hit.BodyState != Sosig.SosigBodyState.Dead) near[hit] = directLink;

            foreach (KeyValuePair<Sosig, SosigLink> entry in near)
            {
                Sosig s = entry.Key;
                bool directHit = s == hit;
                Vector3 from = entry.Value.transform.position;

                // a sosig behind a wall or the ground is not caught, unless it took the direct hit
                if (!directHit && StaffDamage.Blocked(centre, from, BlockerMask)) continue;

                float hurt = Mathf.Lerp(Bo2Inner, Bo2Outer, Mathf.Clamp01(Vector3.Distance(centre, from) / SplashRadius));
                if (directHit) hurt += Bo2Direct;

                // The effect goes on the torso when there is one, or on the link that was found.
                SosigLink torso = StaffDamage.Torso(s) ?? entry.Value;
                StaffDamage.SpawnOn(TargetEffectPrefab, torso.transform, torso.transform.position);

                // A shock that would be lethal kills the sosig outright, with no stun or push.
                if (StaffDamage.WouldKill(s, hurt))
                {
                    StaffDamage.Kill(s, m_iff);
                    continue;
                }

                Vector3 shove = (from - centre).normalized;
                StaffDamage.Hurt(s, hurt, shove, m_iff, centre);
                s.Stun(StunTime);
            }
        }

        /// <summary>
        /// Only Fire does anything here: it looks for an ignitable on the collider first, then on
        /// its rigidbody.
        /// </summary>
        private void OnCaught(Collider col, float strength, Vector3 point, HashSet<Sosig> marked)
        {
            if (Element == StaffElement.Fire)
            {
                FVRIgnitable ig = col.gameObject.GetComponent<FVRIgnitable>();
                if (ig == null && col.attachedRigidbody != null) ig = col.attachedRigidbody.gameObject.GetComponent<FVRIgnitable>();
                if (ig != null && Random.value < IgniteChance * strength) FXM.Ignite(ig, 1f);
            }
        }

        /// <summary>
        /// Static, so every projectile shares this one buffer.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[64];
    }
}
