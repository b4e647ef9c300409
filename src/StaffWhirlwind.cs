/*
 * Runs a wind whirlwind that, after a short delay, scans live sosigs once from the player's head
 * position, flings or kills some outright, and queues the rest to be dragged towards this object
 * one at a time. Start launches the Timeout and ProximityKill coroutines and one Drag coroutine
 * per queued sosig; all of them watch m_active, which End clears once. Drag records its sosig in
 * m_grabbed so ProximityKill leaves it alone. After End, FadeOut stops the particles, fades the
 * loop sound and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    /// <summary>
    /// Staff of Wind whirlwind. Sosigs it strikes are flung or killed, the rest
    /// are dragged towards the staff, and any that get within the kill distance
    /// are gibbed. The effect ends after its duration and fades out.
    /// </summary>
    public class StaffWhirlwind : MonoBehaviour
    {
        public LayerMask BlockerMask;

        [Header("Effects")]
        public GameObject GustPrefab;
        public AudioSource Loop;
        public ParticleSystem[] StopOnEnd;

        /// <summary>BO2: 3.5 s per charge level.</summary>
        [Tooltip("Seconds (BO2: 3.5 per charge level).")]
        public float Duration = 7f;

        /// <summary>
        /// Metres (BO2 get_air_blast_range: 250 in).
        /// </summary>
        [Tooltip("Metres (BO2 get_air_blast_range: 250 in).")]
        public float Range = 6.35f;

        [Tooltip("A zombie this close (2D) to where the shot landed was hit (BO2: 100 in).")]
        public float SourceRadius = 2.54f;

        [Tooltip("Metres per second (BO2: 50 in a second, level 3: 62.5).")]
        public float DragSpeed = 1.27f;

        [Tooltip("Metres (BO2: 30 in, 2D).")]
        public float KillDistance = 0.76f;

        public float GrabInterval = 0.5f;

        public float StartDelay = 0.5f;

        [Tooltip("BO2 launches at 300 in/s away from the player, lifted 5-35% of that.")]
        public float LaunchSpeed = 7.62f;

        /// <summary>
        /// Latest whirlwind started; End clears it only while it still refers to this instance.
        /// </summary>
        private static StaffWhirlwind s_active;
        /// <summary>
        /// Cleared by End; every running loop checks it and stops.
        /// </summary>
        private bool m_active;
        /// <summary>
        /// Makes End run once even if it is called again.
        /// </summary>
        private bool m_ended;
        /// <summary>
        /// Value from StaffBolt.BallIFF, passed to every Kill and Gib call.
        /// </summary>
        private int m_iff;
        /// <summary>
        /// Player head position taken at spawn and not followed afterwards.
        /// </summary>
        private Vector3 m_player;
        /// <summary>
        /// Sosigs whose Drag loop is running; ProximityKill skips them.
        /// </summary>
        private readonly HashSet<Sosig> m_grabbed = new HashSet<Sosig>();

        private IEnumerator Start()
        {
            s_active = this;
            m_active = true;
            m_player = GM.CurrentPlayerBody.Head.position;
            m_iff = StaffBolt.BallIFF(m_player);
            // Timeout starts only after this wait, so with defaults End comes 7 + 0.5 = 7.5 s
            // after Start.
            yield return new WaitForSeconds(StartDelay);

            Vector3 centre = m_player + Vector3.up * 0.5f;
            var ranked = new List<KeyValuePair<Sosig, SosigLink>>();
            for (int i = 0; i < GM.Sosigs.Count; i++)
            {
                Sosig s = GM.Sosigs[i];
                if (s == null || s.BodyState == Sosig.SosigBodyState.Dead) continue;
                // Skips sosigs whose first link's rigidbody is not among CoreRBs.
                if (!s.CoreRBs.Contains(s.Links[0].R)) continue;

                SosigLink t = StaffDamage.Torso(s);
                if (t == null) continue;
                if (Vector3.Angle(m_player - t.transform.position, Vector3.forward) > 45f) continue;

                RaycastHit b;
                // A blocker between centre and torso excludes the sosig unless the hit collider
                // belongs to the sosig's first link's rigidbody.
                if (Physics.Linecast(centre, t.transform.position, out b, BlockerMask)
                    && b.collider.attachedRigidbody != s.Links[0].R) continue;

                // Every sosig that passes the checks above is queued for dragging, in GM.Sosigs
                // order, whether or not it is flung below.
                ranked.Add(new KeyValuePair<Sosig, SosigLink>(s, t));

                // Only sosigs farther than Range + 1.25 m go on to the fling tests; with defaults
                // that means beyond 6.35 + 1.25 = 7.6 m.
                if (Range <= SourceRadius || (t.transform.position - centre).magnitude - 1.25f <= Range) continue;
                Vector3 p = physicsLib.LinecastWorld(centre, t.transform.position);
                Vector3 o = s.Links[1].transform.position - p;
                // Both divisors are 10² + 3² = 109, so this rejects sosigs whose second link lies
                // more than √109 ≈ 10.4 m horizontally from p.
                if (Mathf.Pow(Vector3.Dot(o, Vector3.forward), 2f) / new Vector2(10f, 3f).sqrMagnitude
                    + Mathf.Pow(Vector3.Dot(o, Vector3.right), 2f) / new Vector2(3f, 10f).sqrMagnitude > 1f) continue;

                // Inside PullCone any sosig is flung; beyond it only StaffBolt.HitEnemy is flung,
                // as the source.
                if ((t.transform.position - centre).sqrMagnitude <= StaffBolt.PullCone.sqrMagnitude) Fling(s, false);
                else if (s != StaffBolt.HitEnemy) continue;
                else Fling(s, true);
            }

            // The timer and the proximity pass run alongside the staggered grabs below.
            StartCoroutine(Timeout());
            StartCoroutine(ProximityKill(centre));
            // Grabs start GrabInterval apart: with defaults the fourth sosig is grabbed 1.5 s
            // after the first.
            for (int i = 0; i < ranked.Count; i++)
            {
                // A destroyed entry skips only its own grab.
                if (!m_active) break;
                if (ranked[i].Key == null) continue;
                StartCoroutine(Drag(ranked[i].Key));
                yield return new WaitForSeconds(GrabInterval);
            }
        }

        private IEnumerator Timeout()
        {
            yield return new WaitForSeconds(Duration);
            End();
        }

        private IEnumerator ProximityKill(Vector3 centre)
        {
            // A single pass over GM.Sosigs, one entry per frame, so 30 sosigs take 30 frames; it
            // does not repeat.
            for (int i = 0; i < GM.Sosigs.Count; i++)
            {
                yield return null;
                // The list may have shrunk during the frame.
                if (!m_active || i >= GM.Sosigs.Count) yield break;

                Sosig s = GM.Sosigs[i];
                if (s == null || m_grabbed.Contains(s) || s.BodyState == Sosig.SosigBodyState.Dead) continue;

                SosigLink t = StaffDamage.Torso(s);
                if (t == null) continue;
                // Horizontal distance only: height is ignored when comparing against PullCone's
                // length.
                if (Vector2.SqrMagnitude(new Vector2(t.transform.position.x - centre.x, t.transform.position.z - centre.z))
                    > StaffBolt.PullCone.sqrMagnitude) continue;

                StaffDamage.SpawnOn(GustPrefab, null, t.transform.position);
                StaffDamage.Gib(s, m_iff, Damage.DamageClass.Abstract);
            }
        }

        private void Fling(Sosig s, bool isSource)
        {
            SosigLink torso = StaffDamage.Torso(s);
            if (torso == null) return;
            StaffDamage.SpawnOn(GustPrefab, null, torso.transform.position);

            // The source is always killed and launched; any other sosig has an even chance of that
            // or of being gibbed.
            if (isSource || Random.value < 0.5f)
            {
                StaffDamage.Kill(s, m_iff);
                Vector3 away = StaffDamage.Away(m_player, torso.transform.position, Vector3.forward);
                // With LaunchSpeed 7.62 the added upward part is 0.38 to 2.67 m/s.
                StaffDamage.Launch(s, (away + Vector3.up * Random.Range(0.05f, 0.35f)) * LaunchSpeed);
            }
            else
            {
                StaffDamage.Gib(s, m_iff, Damage.DamageClass.Melee);
            }
        }

        /// <summary>
        /// Drag towards the staff: a flat pull along the direction to the staff,
        /// a sideways swirl and a lift, blended into every link's velocity each
        /// physics tick.
        /// </summary>
        private IEnumerator Drag(Sosig s)
        {
            m_grabbed.Add(s);
            // Starting at zero makes the first tick shudder at once, then every 0.5 s after that.
            float timer = 0f;
            while (m_active && s != null && s.BodyState != Sosig.SosigBodyState.Dead)
            {
                SosigLink torso = StaffDamage.Torso(s);
                if (torso == null) break;

                // Pulls toward this object's current position, not the scan centre.
                Vector3 staff = transform.position;
                Vector3 toward = staff - torso.transform.position;
                toward.y = 0f;
                // The kill happens here because ProximityKill skips grabbed sosigs.
                if (toward.magnitude <= KillDistance)
                {
                    StaffDamage.SpawnOn(GustPrefab, null, torso.transform.position);
                    StaffDamage.Gib(s, m_iff, Damage.DamageClass.Melee);
                    break;
                }

                timer -= Time.deltaTime;
                if (timer <= 0f)
                {
                    s.Shudder(1f);
                    timer = 0.5f;
                }

                // Past the kill check, toward is longer than KillDistance, so it is never zero
                // here.
                Vector3 dir = toward.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                float gap = torso.transform.position.y - staff.y;

                // With defaults: 1.27 m/s inward, 0.76 m/s sideways, and 0.2 m/s up unless the
                // torso is 1.2 m or more above the staff, in which case it is 1.2 m/s.
                Vector3 v = dir * DragSpeed
                    + side * DragSpeed * 0.6f
                    + Vector3.up * (gap < 1.2f ? 0.2f : 1.2f);

                for (int i = 0; i < s.Links.Count; i++)
                {
                    SosigLink l = s.Links[i];
                    // Each tick moves a quarter of the way to v: from rest, 0.25v after one tick
                    // and 0.44v after two.
                    if (l != null && l.R != null) l.R.velocity = Vector3.Lerp(l.R.velocity, v, 0.25f);
                }
                yield return new WaitForFixedUpdate();
            }
            // Also reached on break or when m_active is cleared, so every exit removes the sosig
            // from m_grabbed.
            m_grabbed.Remove(s);
        }

        private void End()
        {
            if (m_ended) return;
            m_ended = true;
            // Clearing m_active stops ProximityKill, the grab queue and every Drag at their next
            // check.
            m_active = false;
            if (s_active == this) s_active = null;

            StartCoroutine(FadeOut());
        }

        private IEnumerator FadeOut()
        {
            if (StopOnEnd != null)
                for (int i = 0; i < StopOnEnd.Length; i++)
                    if (StopOnEnd[i] != null) StopOnEnd[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);

            float volume = Loop != null ? Loop.volume : 0f;
            // Volume falls linearly from its value at End to zero over 1.5 s; the object is
            // destroyed 1 s after that.
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                if (Loop != null) Loop.volume = volume * (1f - t / 1.5f);
                yield return null;
            }
            Destroy(gameObject, 1f);
        }
    }
}
