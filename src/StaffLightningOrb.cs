/*
 * Drifts a lightning ball towards the point given to Launch and, while it is active, latches onto
 * sosigs near it, stunning and damaging them on a timer. Start runs the whole lifetime: it bursts
 * any earlier ball through the shared static, starts the KillZombies scan, ends the active phase
 * after ActiveTime and calls Burst after LingerTime. KillZombies finds new targets every half
 * second and starts a Zap coroutine for each one; that Zap then owns the sosig's arc and its later
 * pulses. Update moves the ball and redraws the arcs every frame, and Burst stops all coroutines
 * and clears the shared sets.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // Lightning charge ball: drifts towards the aimed point and, for ActiveTime seconds, grabs every
    // sosig within Range with an arc, stunning and hurting it once a second until it dies or gets away.
    // After that it lingers for LingerTime and bursts. Only one ball lives at a time.
    public class StaffLightningOrb : MonoBehaviour
    {
        public LayerMask BlockerMask; // walls and the ground

        [Header("Effects")]
        [Tooltip("On each zombie the ball grabs (BO2 lightning_impact_fx and wpn_imp_lightningstaff).")]
        public GameObject ZapPrefab;
        public GameObject EndPrefab; // burst when the ball breaks
        public Material ArcMaterial;  // lightning strip
        public AudioSource Loop;      // already playing
        public ParticleSystem[] StopOnEnd; // stopped when the ball ends

        [Tooltip("Metres (BO2 get_lightning_blast_range: 150 in, level 3: 250 in).")]
        public float Range = 3.81f;
        [Tooltip("BO2 get_lightning_ball_damage_per_sec: 2500 (level 3: 3500), once a second.")]
        public float Bo2DamagePerPulse = 2500f;

        /// <summary>
        /// Length of the grabbing phase; with LingerTime the ball bursts 8 + 3 = 11 s after Start.
        /// </summary>
        public float ActiveTime = 8f;
        public float LingerTime = 3f;
        /// <summary>
        /// Renewed every second by Zap, so at 1.1 s the stun overlaps the next renewal by 0.1 s and
        /// the sosig stays stunned.
        /// </summary>
        public float StunTime = 1.1f;

        public float ArcWidth = 0.08f;

        /// <summary>
        /// Shared by all balls: set in Start and cleared in Burst only when it still points to that
        /// ball.
        /// </summary>
        private static StaffLightningOrb s_active;

        private Vector3 m_target;
        /// <summary>
        /// Stays zero until Launch is called, and then the ball does not move.
        /// </summary>
        private float m_speed;
        /// <summary>
        /// Starts true so the scan loop runs at once; set false at the end of ActiveTime or in
        /// Burst, and every loop checks it after each wait.
        /// </summary>
        private bool m_killing = true;
        /// <summary>
        /// Set once by Burst; stops Update and makes later Burst calls do nothing.
        /// </summary>
        private bool m_ended;
        private int m_iff;

        /// <summary>
        /// A sosig in this set has a live Zap coroutine, and the scan skips it; Zap removes it when
        /// the hold ends.
        /// </summary>
        private readonly HashSet<Sosig> m_zapped = new HashSet<Sosig>();
        /// <summary>
        /// Each held sosig's arc, redrawn by Update and destroyed by Zap or Burst.
        /// </summary>
        private readonly Dictionary<Sosig, LineRenderer> m_arcs = new Dictionary<Sosig, LineRenderer>();

        public void Launch(Vector3 target, float speed)
        {
            m_target = target;
            m_speed = speed;
        }

        /// <summary>
        /// Runs as a coroutine, so StopAllCoroutines in Burst also cancels this timeline.
        /// </summary>
        private IEnumerator Start()
        {
            // any new ball burns out the previous one
            if (s_active != null) s_active.Burst();
            s_active = this;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();

            StartCoroutine(KillZombies());
            yield return new WaitForSeconds(ActiveTime);
            // The scan loop exits at its next check, and each Zap breaks at its next check and
            // removes its arc.
            m_killing = false;
            yield return new WaitForSeconds(LingerTime);
            Burst();
        }

        private void Update()
        {
            if (m_ended) return;

            // moves towards the aimed point
            transform.position = Vector3.MoveTowards(transform.position, m_target, m_speed * Time.deltaTime);

            // Coroutines run after Update in the same frame, so Zap never edits this dictionary
            // during the loop.
            foreach (KeyValuePair<Sosig, LineRenderer> pair in m_arcs)
                UpdateArc(pair.Key, pair.Value);
        }

        // every half second, grab any sosig within range and damage the ones still in range afterwards
        private IEnumerator KillZombies()
        {
            // Sosigs grabbed in this pass; they take their first pulse after the half-second wait.
            var hurt = new List<KeyValuePair<Sosig, SosigLink>>();
            while (m_killing)
            {
                hurt.Clear();
                // Searches the whole scene once every half second.
                Sosig[] sosigs = FindObjectsOfType<Sosig>();
                for (int i = 0; i < sosigs.Length; i++)
                {
                    Sosig s = sosigs[i];
                    if (s == null || s.BodyState == Sosig.SosigBodyState.Dead) continue;
                    SosigLink torso = StaffDamage.Torso(s);
                    if (torso == null || Vector3.Distance(transform.position, torso.transform.position) > Range) continue;

                    // m_zapped keeps one Zap per sosig; a sosig already held by a Zap takes its
                    // pulses from the Zap, so only a new grab takes this pulse.
                    if (m_zapped.Contains(s)) continue;
                    // StartCoroutine runs Zap up to its first yield straight away, so the sosig is
                    // in m_zapped before the next iteration.
                    StartCoroutine(Zap(s));
                    hurt.Add(new KeyValuePair<Sosig, SosigLink>(s, torso));
                }

                // Timing for one grab: at 0.5 s this loop deals the first pulse while Zap stuns,
                // then Zap deals pulses at 1.5 s, 2.5 s and so on.
                yield return new WaitForSeconds(0.5f);

                for (int i = 0; i < hurt.Count; i++)
                {
                    Sosig s = hurt[i].Key;
                    // The active phase may have ended during the wait, so no more pulses are dealt
                    // after that.
                    if (s == null || s.BodyState == Sosig.SosigBodyState.Dead || !m_killing) continue;
                    SosigLink now = StaffDamage.Torso(s); // the body may have shifted since
                    if (now == null || Vector3.Distance(transform.position, now.transform.position) > Range) continue;

                    // A pulse that would finish the sosig kills it outright with the impact effect
                    // and does not apply damage.
                    if (StaffDamage.WouldKill(s, Bo2DamagePerPulse))
                    {
                        StaffDamage.SpawnOn(ZapPrefab, now.transform, now.transform.position);
                        StaffDamage.Kill(s, m_iff);
                    }
                    else
                    {
                        Vector3 dir = (now.transform.position - transform.position).normalized;
                        StaffDamage.Hurt(s, Bo2DamagePerPulse, dir, m_iff, transform.position);
                    }
                }
            }
        }

        /// <summary>
        /// Holds one sosig until the sosig dies, leaves Range or the active phase ends, and then
        /// removes its arc and its m_zapped entry so a later scan can grab it again.
        /// </summary>
        private IEnumerator Zap(Sosig s)
        {
            m_zapped.Add(s);
            SosigLink torso = StaffDamage.Torso(s);
            // the ball's impact effect plays on every sosig it grabs
            if (torso != null) StaffDamage.SpawnOn(ZapPrefab, torso.transform, torso.transform.position);

            // Written with the indexer, so any entry already stored for this sosig is replaced.
            m_arcs[s] = NewArc();

            yield return new WaitForSeconds(0.5f);
            while (m_killing && s != null && s.BodyState != Sosig.SosigBodyState.Dead)
            {
                s.Stun(StunTime);
                yield return new WaitForSeconds(1f);

                if (!m_killing || s == null || s.BodyState == Sosig.SosigBodyState.Dead) break;
                torso = StaffDamage.Torso(s);
                // Leaving Range ends the hold; if the sosig comes back, the next scan grabs it
                // again and gives it a fresh first pulse.
                if (torso == null || Vector3.Distance(transform.position, torso.transform.position) > Range) break;

                if (StaffDamage.WouldKill(s, Bo2DamagePerPulse))
                {
                    StaffDamage.SpawnOn(ZapPrefab, torso.transform, torso.transform.position);
                    StaffDamage.Kill(s, m_iff);
                    break;
                }
                StaffDamage.Hurt(s, Bo2DamagePerPulse, (torso.transform.position - transform.position).normalized, m_iff, transform.position);
            }

            LineRenderer line;
            if (m_arcs.TryGetValue(s, out line))
            {
                if (line != null) Destroy(line.gameObject);
                m_arcs.Remove(s);
            }
            m_zapped.Remove(s);
        }

        /// <summary>
        /// The arc is parented to the ball, so Destroy on the ball also removes it; its points are
        /// in world space and UpdateArc sets them.
        /// </summary>
        private LineRenderer NewArc()
        {
            var go = new GameObject("Arc");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = ArcMaterial;
            line.useWorldSpace = true;
            line.positionCount = 8;
            line.startWidth = ArcWidth;
            line.endWidth = ArcWidth * 0.6f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        // a jagged line from the ball to the torso, re-rolled every frame and flickering on and off;
        // the jitter grows with the distance and the ends stay fixed
        private void UpdateArc(Sosig s, LineRenderer line)
        {
            if (line == null) return;
            SosigLink torso = s != null ? StaffDamage.Torso(s) : null;
            if (torso == null)
            {
                line.enabled = false;
                return;
            }
            // The phase advances 2 per second, so the cycle lasts 0.5 s and the arc shows for 0.3
            // s of it; the instance ID shifts the phase so separate arcs do not blink together.
            line.enabled = Mathf.Repeat(Time.time * 2f + line.GetInstanceID() * 0.37f, 1f) < 0.6f;

            Vector3 from = transform.position;
            Vector3 to = torso.transform.position;
            Vector3 along = to - from;
            float dist = along.magnitude;
            // Perpendicular to the arc; when the arc is almost vertical the cross product nearly
            // vanishes, so world right is used.
            Vector3 side = Vector3.Cross(along, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side.Normalize();
            // Second perpendicular axis, so the jitter spreads over the plane across the arc.
            Vector3 other = Vector3.Cross(side, along).normalized;

            int n = line.positionCount;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                // With 8 points, t runs in steps of 1/7; at 3 m the middle points move up to ±0.18
                // m on each axis.
                float dev = (i == 0 || i == n - 1) ? 0f : dist * 0.06f;
                line.SetPosition(i, from + along * t
                    + side * Random.Range(-dev, dev)
                    + other * Random.Range(-dev, dev));
            }
        }

        /// <summary>
        /// Ends the ball, whether called by its own timeline or by a newer ball's Start.
        /// </summary>
        private void Burst()
        {
            if (m_ended) return;
            m_ended = true;
            m_killing = false;
            if (s_active == this) s_active = null;
            // This cancels the Zap coroutines before their cleanup runs, so the arcs and sets are
            // cleared here instead.
            StopAllCoroutines();

            foreach (KeyValuePair<Sosig, LineRenderer> pair in m_arcs)
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            m_arcs.Clear();
            m_zapped.Clear();

            if (EndPrefab != null) Instantiate(EndPrefab, transform.position, Quaternion.identity);
            if (Loop != null) Loop.Stop();
            if (StopOnEnd != null)
                for (int i = 0; i < StopOnEnd.Length; i++)
                    if (StopOnEnd[i] != null) StopOnEnd[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);

            Light light = GetComponent<Light>();
            if (light != null) light.enabled = false;

            // The delay lets the stopped particle systems finish fading before the object is
            // removed.
            Destroy(gameObject, 1.5f);
        }
    }
}
