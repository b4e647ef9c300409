/*
 * Drives a staff's reload lever as a state machine that the staff advances by calling Tick with
 * its grip state, the hand gap and its deltaTime. PressRelease and OnTriggerHandReleased move the
 * lever between Closed and Unlocked. A pull, measured against the hands' resting gap, slides the
 * lever through Pulling. Cycling then plays the spin on a frame clock, Out holds the lever at the
 * stop, and Seating brings it home, calls Staff.Recharge once the frame passes FrameSeated, and
 * closes. Each Tick ends by placing the lever from m_offset and sampling Rig at the current frame.
 */
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // BO2 staff reload (30 fps frames): lever unlocks, is pulled to the stop, then the recharge spin
    // plays and the lever is pushed or springs home, recharging the staff once seated.
    public class StaffLever : MonoBehaviour
    {
        /// <summary>
        /// Normal order is Closed, Unlocked, Pulling, Cycling, optionally Out, Seating, then Closed
        /// again; Pulling can fall back to Unlocked, and Unlocked can return to Closed.
        /// </summary>
        public enum Phase
        {
            Closed,
            Unlocked,
            Pulling,
            Cycling,
            Out,
            Seating
        }

        public OriginsStaff Staff;
        public StaffReloadRig Rig;

        [Header("Audio")]
        public AudioEvent AudEvent_Unlock;
        public AudioEvent AudEvent_Lock;
        public AudioEvent AudEvent_Cue1;
        public AudioEvent AudEvent_Cue2;
        public AudioEvent AudEvent_Cue3;
        public AudioEvent AudEvent_Cue4;

        [Tooltip("Full pump stroke (m).")]
        public float Travel = 0.08f;

        [Tooltip("Fraction of the stroke after which the pull completes itself.")]
        [Range(0.2f, 1f)]
        public float PullSnap = 0.6f;

        [Tooltip("Fraction of the stroke back towards home after which the push completes itself.")]
        [Range(0.2f, 1f)]
        public float PushSnap = 0.5f;

        [Tooltip("Speed (m/s) the lever springs to the stop or home once a pull or push snaps.")]
        public float SnapSpeed = 2.5f;

        [Tooltip("Speed (m/s) the lever springs home when the handle hand lets go mid-pull.")]
        public float ReturnSpeed = 1.5f;

        [Tooltip("How fast (m/s) the resting hand gap may shrink without counting as a pull, so slow drift is ignored.")]
        public float RestDrift = 0.05f;

        [Tooltip("Playback speed of BO2's automatic reload segments (1 = BO2's 30 fps).")]
        public float AnimSpeed = 1.0f;
        [Tooltip("Playback speed of the rest of the spin when the lever is pushed home early.")]
        public float RushSpeed = 4.0f;
        [Tooltip("A haptic tick every this many metres of pull.")]
        public float TickSpacing = 0.015f;

        [Tooltip("Unlock the lever by itself when the crystal runs dry. Off: play-testing wanted the release press every time.")]
        public bool AutoUnlockWhenEmpty = false;
        /// <summary>
        /// Stops an empty staff from unlocking again every frame; cleared as soon as charges are
        /// above zero.
        /// </summary>
        private bool m_autoUnlocked;

        [Header("BO2 reload frames (30 fps)")]
        public float FrameUnlocked = 12.6f;
        public float FramePullStart = 12.0f;
        public float FrameTubeBack = 16.0f;
        public float FrameSpinEnd = 45.0f;
        public float FrameSeated = 50.0f;
        public float FrameHome = 57.0f;
        public float FrameCue1 = 14.0f;
        public float FrameCue2 = 29.0f;
        public float FrameCue3 = 43.0f;

        private Phase m_phase = Phase.Closed;
        /// <summary>
        /// Local z captured in Awake; the lever is placed at m_homeZ minus m_offset, so pulling
        /// moves it towards negative z.
        /// </summary>
        private float m_homeZ;
        private float m_offset;
        private float m_frame;
        /// <summary>
        /// Hand gap taken as the pull's zero; pull distance is this minus the current gap.
        /// </summary>
        private float m_restGap;
        private bool m_hasRest;
        /// <summary>
        /// Smallest hand gap seen since the lever reached the stop; spreading the hands beyond it
        /// pushes the lever home.
        /// </summary>
        private float m_pushBase;
        private float m_lastTick;
        private bool m_cue1, m_cue2, m_cue3, m_recharged;
        /// <summary>
        /// Once set, the lever heads home whatever the hands do, and the spin plays at RushSpeed.
        /// </summary>
        private bool m_pushQueued;
        private bool m_atStop;

        public Phase CurrentPhase
        {
            get { return m_phase; }
        }

        public bool IsClosed
        {
            get { return m_phase == Phase.Closed; }
        }

        // the staff's crystal pulses through the spin and stays brighter while the lever is out
        public float GlowMultiplier
        {
            get
            {
                // Pulses between 1.2 and 2.0 during the spin.
                if (m_phase == Phase.Cycling) return 1.6f + 0.4f * Mathf.Sin(Time.time * 25f);
                if (m_phase == Phase.Out) return 1.3f;
                return 1f;
            }
        }

        private void Awake()
        {
            // The lever must rest at home when the object wakes, since every later position is an
            // offset from this.
            m_homeZ = transform.localPosition.z;
        }

        // brass release closes an open lever and opens a closed one. Reloading never force-closes it:
        // closing by press isn't a BO2 device input and could pop it shut mid-reload.
        public void PressRelease()
        {
            // Pressing during a pull, spin or seating does nothing.
            if (m_phase == Phase.Closed) Unlock();
            else if (m_phase == Phase.Unlocked) Lock(true);
        }

        // BO2's reload starts when the player drops the device, not while showing it off
        public void OnTriggerHandReleased()
        {
            // The lock is silent, and an empty staff stays unlocked waiting for a pull.
            if (m_phase == Phase.Unlocked && Staff.Charges > 0) Lock(false);
        }


        // pumping: its hand still holds the handle; gap: distance between both hands, metres;
        // dt: the staff's own deltaTime
        public void Tick(bool pumping, float gap, float dt)
        {
            // frame rate of the reload rig; 30 fps when there is none
            float rigFps = Rig == null ? 30f : Rig.FramesPerSecond;
            if (Staff.Charges > 0) m_autoUnlocked = false;
            switch (m_phase)
            {
                case Phase.Closed:
                    m_offset = 0f;
                    m_frame = 0f;
                    m_hasRest = false;
                    // The flag lets this fire once per empty spell, even if the player then locks
                    // the lever again.
                    if (AutoUnlockWhenEmpty && Staff.Charges == 0 && !m_autoUnlocked)
                    {
                        m_autoUnlocked = true;
                        Unlock();
                    }
                    break;

                case Phase.Unlocked:
                    // Holding the frame here keeps the rig in the unlocked pose while the lever
                    // waits.
                    m_frame = FrameUnlocked;
                    FollowPull(pumping, gap, dt);
                    // A 3 mm threshold filters hand jitter; entering Pulling resets every
                    // per-slide cue and recharge flag.
                    if (m_offset > 0.003f)
                    {
                        m_phase = Phase.Pulling;
                        m_cue1 = m_cue2 = m_cue3 = m_recharged = m_pushQueued = m_atStop = false;
                        m_lastTick = m_offset;
                    }
                    break;

                case Phase.Pulling:
                    FollowPull(pumping, gap, dt);
                    // Example: an offset of 0.024 m against a 0.048 m snap point gives p 0.5 and
                    // frame 14, which is FrameCue1, so cue 1 plays halfway through the pull.
                    float p = Mathf.Clamp01(m_offset / (Travel * PullSnap));
                    m_frame = Mathf.Lerp(FramePullStart, FrameTubeBack, p);
                    CueAt(ref m_cue1, FrameCue1, AudEvent_Cue1, true);
                    // A haptic tick every 15 mm of movement in either direction, measured from the
                    // last tick.
                    if (Mathf.Abs(m_offset - m_lastTick) >= TickSpacing)
                    {
                        m_lastTick = m_offset;
                        Staff.BuzzTriggerHand(false);
                    }
                    if (p >= 1f)
                    {
                        m_phase = Phase.Cycling;
                        m_frame = FrameTubeBack;
                        m_atStop = false;
                        // With frame 0 this plays cue 1 now only if the pull snapped before
                        // reaching FrameCue1; otherwise m_cue1 is already set.
                        CueAt(ref m_cue1, 0f, AudEvent_Cue1, true); // the pull-to-raise cue, once per slide
                        Staff.BuzzTriggerHand(true);
                    }
                    else if (m_offset <= 0.0015f)
                    {
                        // the handle hand let go before the stop: back to the spare pump
                        m_phase = Phase.Unlocked;
                        m_offset = 0f;
                    }
                    break;

                case Phase.Cycling:
                case Phase.Out:
                    // Letting go of the handle, or an earlier queued push, sends the lever home at
                    // SnapSpeed and latches the push.
                    if (m_pushQueued || !pumping)
                    {
                        m_pushQueued = true;
                        m_offset = Mathf.MoveTowards(m_offset, 0f, SnapSpeed * dt);
                    }
                    else if (!m_atStop)
                    {
                        // Still gripping: the lever springs on to full Travel by itself, and the
                        // gap there becomes the push baseline.
                        m_offset = Mathf.MoveTowards(m_offset, Travel, SnapSpeed * dt);
                        if (m_offset >= Travel)
                        {
                            m_atStop = true;
                            m_pushBase = gap;
                        }
                    }
                    else
                    {
                        m_pushBase = Mathf.Min(m_pushBase, gap);
                        // Example: hands spread 0.05 m past the baseline give a target of 0.03 m,
                        // under the 0.04 m snap point, so the push queues once the lever catches
                        // up.
                        float want = Mathf.Clamp(Travel - (gap - m_pushBase), 0f, Travel);
                        m_offset = Mathf.MoveTowards(m_offset, want, 6f * dt);
                        if (m_offset <= Travel * (1f - PushSnap))
                        {
                            m_pushQueued = true;
                            Staff.BuzzTriggerHand(true);
                        }
                    }

                    if (m_phase == Phase.Cycling)
                    {
                        // At 30 fps and AnimSpeed 1, the spin from frame 16 to 45 takes about 0.97
                        // s; a queued push at RushSpeed 4 shortens the remainder to a quarter.
                        m_frame += dt * rigFps * (m_pushQueued ? RushSpeed : AnimSpeed);
                        CueAt(ref m_cue2, FrameCue2, AudEvent_Cue2, false);
                        CueAt(ref m_cue3, FrameCue3, AudEvent_Cue3, false);
                        if (m_frame >= FrameSpinEnd)
                        {
                            m_frame = FrameSpinEnd;
                            // An unpushed lever waits in Out at the stop; a pushed one goes
                            // straight to Seating.
                            m_phase = m_pushQueued ? Phase.Seating : Phase.Out;
                            if (!m_pushQueued) Staff.BuzzTriggerHand(false); // BO2 rattles the finished lever
                        }
                    }
                    else if (m_pushQueued)
                    {
                        m_phase = Phase.Seating;
                    }
                    break;

                case Phase.Seating:
                    m_offset = Mathf.MoveTowards(m_offset, 0f, SnapSpeed * dt);
                    m_frame += dt * rigFps * AnimSpeed;
                    // m_recharged is reset only when a new pull starts, so each slide recharges
                    // once.
                    if (!m_recharged && m_frame >= FrameSeated)
                    {
                        m_recharged = true;
                        Play(AudEvent_Cue4);
                        Staff.BuzzTriggerHand(true);
                        Staff.Recharge();
                    }
                    // Closing needs both the animation at FrameHome and the lever fully home.
                    if (m_frame >= FrameHome && m_offset <= 0f)
                    {
                        m_phase = Phase.Closed;
                        m_frame = 0f;
                    }
                    break;
            }

            Vector3 pos = transform.localPosition;
            pos.z = m_homeZ - m_offset;
            transform.localPosition = pos;
            // Clamped so the rig is never sampled past its last frame.
            if (Rig != null) Rig.Sample(Mathf.Min(m_frame, FrameHome));
        }

        /// <summary>
        /// Released: the lever springs back at ReturnSpeed and the rest gap is dropped, so the next
        /// grip measures afresh.
        /// </summary>
        private void FollowPull(bool pumping, float gap, float dt)
        {
            if (!pumping)
            {
                m_hasRest = false;
                m_offset = Mathf.MoveTowards(m_offset, 0f, ReturnSpeed * dt);
                return;
            }
            if (!m_hasRest)
            {
                m_restGap = gap;
                m_hasRest = true;
            }
            // The rest gap follows the hands outward at once but creeps inward only at RestDrift.
            // Example: hands closing 0.02 m in 0.1 s lower the rest gap by just 0.005, leaving a
            // 0.015 m pull.
            m_restGap = Mathf.Max(gap, m_restGap - RestDrift * dt);
            float want = Mathf.Clamp(m_restGap - gap, 0f, Travel);
            // The lever follows the hands at up to 6 m/s, smoothing sudden jumps.
            m_offset = Mathf.MoveTowards(m_offset, want, 6f * dt);
        }

        private void Unlock()
        {
            m_phase = Phase.Unlocked;
            // Clearing the rest gap makes the first pull measure from wherever the hands are at
            // unlock.
            m_hasRest = false;
            Play(AudEvent_Unlock);
            Staff.BuzzTriggerHand(false);
        }

        private void Lock(bool audible)
        {
            m_phase = Phase.Closed;
            m_offset = 0f;
            m_frame = 0f;
            if (!audible) return;
            Play(AudEvent_Lock);
            Staff.BuzzTriggerHand(false);
        }

        private void CueAt(ref bool played, float frame, AudioEvent ev, bool strong)
        {
            // Each cue plays once, the first Tick the frame reaches it; strong cues also give a
            // strong buzz.
            if (played || m_frame < frame) return;
            played = true;
            Play(ev);
            if (strong) Staff.BuzzTriggerHand(true);
        }

        private void Play(AudioEvent ev)
        {
            Staff.PlaySoundAt(ev, FVRPooledAudioType.GunMech, transform.position);
        }
    }
}
