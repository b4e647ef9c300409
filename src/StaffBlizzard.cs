/*
 * Runs a timed ice storm. On start it ends any storm already running, rises by Rise and begins a
 * coroutine. After StartDelay, each Tick it freezes sosigs within Radius that StaffFreeze does not
 * report as on ice, credited to the player's IFF. When Duration has been counted or End is called,
 * it stops its particle emitters, fades its sound and light over 1.5 seconds, then destroys
 * itself.
 */
using FistVR;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OriginsStaffs
{
    // The ice blizzard, placed where the charged shot lands: raised above the impact, it freezes every sosig
    // in its radius each tick (those already on ice are left alone), then fades out. Only one storm exists
    // at a time.
    public class StaffBlizzard : MonoBehaviour
    {
        /// <summary>
        /// Holds the running storm. End clears it only while it still points here, so a storm
        /// ending late cannot clear a newer one.
        /// </summary>
        private static StaffBlizzard s_active;
        private bool m_ended;

        [Tooltip("Metres (BO2: 175 in).")]
        public float Radius = 4.445f;
        [Tooltip("Seconds of storm (BO2: 6, level 3: 9).")]
        public float Duration = 6f;
        public float StartDelay = 1f;
        public float Tick = 0.1f;
        [Tooltip("BO2 raises the storm 33 in above the impact.")]
        public float Rise = 0.84f;
        public float Bo2Damage = 3300f;

        [Header("Effects")]
        public GameObject IciclePrefab;
        public GameObject FrostPrefab;
        public GameObject ShatterPrefab;
        public AudioSource Loop;
        public Light StormLight;
        public ParticleSystem[] StopOnEnd;

        private void Start()
        {
            if (s_active != null) s_active.End(); // a new blizzard clears the one before it
            s_active = this;
            transform.position += Vector3.up * Rise;
            transform.rotation = Quaternion.identity; // keeps world rotation
            int iff = FistVR.GM.CurrentPlayerBody.GetPlayerIFF();
            StartCoroutine(Storm(iff));
        }

        private IEnumerator Storm(int iff)
        {
            yield return new WaitForSeconds(StartDelay);
            float t = 0f;
            // m_ended lets a newer storm's End stop this loop early. The loop counts ticks rather
            // than real time: with Duration 6 and Tick 0.1 it makes about 60 passes.
            while (t < Duration && !m_ended)
            {
                foreach (KeyValuePair<Sosig, SosigLink> kv in StaffDamage.SosigsNear(transform.position, Radius))
                {
                    if (StaffFreeze.IsOnIce(kv.Key)) continue; // already frozen
                    StaffFreeze.Apply(kv.Key, Bo2Damage, iff, transform.position, IciclePrefab, FrostPrefab, ShatterPrefab, new Vector2(0.5f, 0.7f), true);
                }
                yield return new WaitForSeconds(Tick);
                t += Tick;
            }
            End();
        }

        private void End()
        {
            // End can be reached twice, from a newer storm and from Storm finishing, and this
            // guard keeps FadeOut from starting twice.
            if (m_ended) return;
            m_ended = true;
            if (s_active == this) s_active = null;
            StartCoroutine(FadeOut());
        }

        private IEnumerator FadeOut()
        {
            if (StopOnEnd != null)
                for (int i = 0; i < StopOnEnd.Length; i++)
                    if (StopOnEnd[i] != null) StopOnEnd[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            float volume = Loop == null ? 0f : Loop.volume;
            float intensity = StormLight == null ? 0f : StormLight.intensity;
            float t = 0f;
            while (t < 1.5f)
            {
                // f falls from 1 to 0, so at t = 0.75 volume and intensity are at half their
                // starting values.
                float f = 1f - t / 1.5f;
                if (Loop != null) Loop.volume = volume * f;
                if (StormLight != null) StormLight.intensity = intensity * f;
                yield return null;
                t += Time.deltaTime;
            }
            Destroy(gameObject, 1f);
        }
    }
}
