/*
 * Runs a fire area at the spot where its object sits, as one coroutine that Unity starts through
 * Start. Each pass of the loop gathers the sosigs within Radius, waits Step seconds, and then
 * flames each gathered sosig that is still alive and not shielded by BlockerMask geometry. Flame
 * either finishes off a sosig the impact damage would kill or applies a burn plus that damage.
 * When Duration is used up, the coroutine spawns the final burst, stops the loop sound and
 * particles, switches off the light and destroys the object 2.5 s later. Until then, Update
 * flickers the light.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // strip of fire: BO2 STAFF_FIRE_WEAPON_OBJECT
    //   - radius 80 in here (level 3: 100); a lethal hit either bursts the body or sets it alight and kills
    //   - non-lethal hit: burn plus 11500 damage (level 3: 20000), 300 X 8 (level 3: 450 X 8)
    //   - each step fires at the torso; blockers stop the hit
    public class StaffFirePool : MonoBehaviour
    {
        /// <summary>
        /// Passed to StaffDamage.Blocked for each target; the sight line runs from 0.3 m above the
        /// centre to the sosig's link returned with it.
        /// </summary>
        public LayerMask BlockerMask;

        [Header("Effects")]
        public GameObject BodyFlamesPrefab;
        public GameObject FinalBurstPrefab;
        public Light PoolLight;
        public AudioSource Loop;
        public ParticleSystem[] StopOnEnd;

        [Tooltip("Metres (BO2: 80 in, level 3: 100 in).")]
        public float Radius = 2.03f;
        public float Duration = 5f;
        /// <summary>
        /// Seconds between damage pulses: with Duration 5 and Step 0.2 the loop runs about 25
        /// times, subtracting Step after each wait until left is no longer positive.
        /// </summary>
        public float Step = 0.2f;

        [Tooltip("BO2 get_impact_damage: 11500 (level 3: 20000).")]
        public float Bo2Damage = 11500f;
        [Tooltip("BO2 get_damage_per_second: 300 (level 3: 450), for 8 s.")]
        public float Bo2BurnPerSecond = 300f;
        public float BurnTime = 8f;

        /// <summary>
        /// Light intensity captured in Start; Update scales it by a noise-driven factor of roughly
        /// 0.75 to 1.25.
        /// </summary>
        private float m_lightBase;

        private IEnumerator Start()
        {
            // Read once, so every hit from this pool carries the IFF taken at spawn.
            int iff = GM.CurrentPlayerBody.GetPlayerIFF();

            if (PoolLight != null) m_lightBase = PoolLight.intensity;

            // the strip is laid where the projectile landed
            Vector3 centre = transform.position;

            float left = Duration;
            while (left > 0f)
            {
                // The list is taken before the wait, so a sosig may have died or been destroyed by
                // the time it is damaged; the null and Dead checks below skip those.
                List<KeyValuePair<Sosig, SosigLink>> near = StaffDamage.SosigsNearSorted(centre, Radius);
                // Waiting before damaging means the first pulse lands one Step after the pool
                // appears.
                yield return new WaitForSeconds(Step);
                left -= Step;

                foreach (KeyValuePair<Sosig, SosigLink> hit in near)
                {
                    Sosig s = hit.Key;
                    if (s == null || s.BodyState == Sosig.SosigBodyState.Dead) continue;
                    if (StaffDamage.Blocked(centre + Vector3.up * 0.3f, hit.Value.transform.position, BlockerMask)) continue;
                    Flame(s, centre, iff);
                }
            }

            if (FinalBurstPrefab != null) Instantiate(FinalBurstPrefab, centre, Quaternion.identity);
            if (Loop != null) Loop.Stop();
            if (StopOnEnd != null)
            {
                for (int i = 0; i < StopOnEnd.Length; i++)
                {
                    if (StopOnEnd[i] != null) StopOnEnd[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            if (PoolLight != null) PoolLight.enabled = false;
            // The delay lets particles that were already emitted play out, since StopEmitting only
            // halts new ones.
            Destroy(gameObject, 2.5f);
        }

        private void Update()
        {
            if (PoolLight != null && PoolLight.enabled)
                PoolLight.intensity = m_lightBase * (0.75f + 0.5f * Mathf.PerlinNoise(Time.time * 7f, 0.3f));
        }

        /// <summary>
        /// Deals one pulse to a sosig; a sosig with no torso link is skipped.
        /// </summary>
        private void Flame(Sosig s, Vector3 centre, int iff)
        {
            SosigLink torso = StaffDamage.Torso(s);
            if (torso == null) return;

            if (StaffDamage.WouldKill(s, Bo2Damage))
            {
                // Random.value lies in 0 to 1, so the gib branch and the set-alight branch each
                // run about half the time.
                if (Random.value < 0.5f)
                {
                    StaffDamage.Gib(s, iff, FistVR.Damage.DamageClass.Explosive);
                }
                else
                {
                    StaffDamage.SpawnOn(BodyFlamesPrefab, torso.transform, torso.transform.position);
                    StaffDamage.Kill(s, iff);
                }
            }
            else
            {
                StaffBurn.Apply(s, Bo2BurnPerSecond, BurnTime, iff, BodyFlamesPrefab);
                // The push direction runs from the centre out to the torso, with forward as the
                // fallback passed to Away.
                StaffDamage.Hurt(s, Bo2Damage, StaffDamage.Away(centre, torso.transform.position, Vector3.forward), iff, centre);
            }
        }
    }
}
