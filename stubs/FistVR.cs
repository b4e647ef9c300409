// Stand-in for the game (namespace FistVR): the interactive objects and hands, the sosigs with their
// links and damage, the player, the scene settings and the sound and effect managers, with the
// members the plug-in calls. Plain: no game AI, no animation; what the game would show or play is
// logged, one short line each.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace FistVR
{
    public enum FVRPooledAudioType { GunShot, GunMech, GunHand, GenericClose }
    public enum PowerupType { HeavyBlush }
    public enum PowerUpIntensity { High }
    public enum PowerUpDuration { VeryShort }

    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
    }

    public static class SM
    {
        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent clipSet, Vector3 pos)
        {
            // This stub picks a clip at random and only logs its name and type, ignoring pos. The
            // game plays the chosen clip at pos through its pooled audio sources.
            if (clipSet == null || clipSet.Clips.Count == 0) return;
            AudioClip clip = clipSet.Clips[UnityEngine.Random.Range(0, clipSet.Clips.Count)];
            Debug.Log("[game] sound " + clip.name + " (" + type + ")");
        }
    }

    // A weapon's pool of audio sources for one kind of sound.
    public class FVRPooledAudioSource
    {
        private readonly FVRPooledAudioType m_type;
        public FVRPooledAudioSource(FVRPooledAudioType type) { m_type = type; }
        public void PlayClip(AudioEvent clipSet, Vector3 pos, AudioMixerGroup group) { SM.PlayCoreSound(m_type, clipSet, pos); }
    }

    public static class FXM
    {
        /// <summary>
        /// This stub only logs the ignitable's name and ignores strength, so nothing is set alight.
        /// The game's FXM.Ignite sets the object burning.
        /// </summary>
        public static void Ignite(FVRIgnitable ignitable, float strength) { Debug.Log("[game] ignited " + ignitable.name); }
    }

    public class FVRIgnitable : MonoBehaviour { }

    public class FVRQuickBeltSlot : MonoBehaviour { }

    public class HandInput
    {
        public float TriggerFloat;
        public bool TouchpadDown, AXButtonDown;
        public Vector2 TouchpadAxes;
        public Vector3 Pos;
    }

    // The rumble profiles, by name.
    public class FVRBuzzer
    {
        public string Buzz_BeginInteraction = "BeginInteraction";
        public string Buzz_OnHoverInteractive = "OnHoverInteractive";
        public string Buzz_GunShot = "GunShot";
    }

    // Its inputs are what the host sets; the button presses last one frame.
    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public FVRBuzzer Buzzer = new FVRBuzzer();
        public FVRInteractiveObject CurrentInteractable;
        public string LastBuzz;

        public void Buzz(string profile) { LastBuzz = profile; }

        // The hand holds one thing: what it held before lets go of it.
        public void ForceSetInteractable(FVRInteractiveObject interactable)
        {
            FVRInteractiveObject old = CurrentInteractable;
            CurrentInteractable = interactable;
            if (old != null && old != interactable) old.EndInteraction(this);
        }

        public void EndInteractionIfHeld(FVRInteractiveObject interactable)
        {
            if (CurrentInteractable == interactable) CurrentInteractable = null;
        }

        private void Update()
        {
            Input.Pos = transform.position;
            if (CurrentInteractable != null) CurrentInteractable.UpdateInteraction(this);
            Input.TouchpadDown = false;
            Input.AXButtonDown = false;
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;
        public FVRViveHand m_hand;

        public virtual bool IsInteractable() { return true; }
        public virtual void Awake() { }
        public virtual void FVRUpdate() { }
        public virtual void UpdateInteraction(FVRViveHand hand) { }

        // Taken from another hand, that hand lets go.
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            if (m_hand != null && m_hand != hand) m_hand.EndInteractionIfHeld(this);
            IsHeld = true;
            m_hand = hand;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            m_hand = null;
        }

        protected void Update() { FVRUpdate(); }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        [Serializable]
        public class MeleeParams
        {
            public bool IsMeleeWeapon;
            public Transform StabDirection;
        }

        public Transform PoseOverride;
        public float PositionInterpSpeed = 1f;
        public float RotationInterpSpeed = 1f;
        public MeleeParams MP = new MeleeParams();
        public FVRQuickBeltSlot QuickbeltSlot;
        public Rigidbody RootRigidbody;

        public override void Awake()
        {
            base.Awake();
            RootRigidbody = GetComponent<Rigidbody>();
        }

        public virtual Quaternion GetRotTarget() { return m_hand.transform.rotation; }
        public virtual bool IsForegripStabilized() { return false; }
        public virtual bool IsTwoHandStabilized() { return false; }
        // The game's melee damage is not rebuilt.
        public virtual void OnCollisionEnter(Collision col) { }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (QuickbeltSlot != null) transform.SetParent(null, true);
            QuickbeltSlot = null;
            base.BeginInteraction(hand);
        }

        // A held object follows its hand.
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            transform.position = hand.transform.position;
            transform.rotation = GetRotTarget();
        }

        public virtual void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot)
        {
            QuickbeltSlot = slot;
            EndInteraction(hand);
            transform.SetParent(slot.transform, false);
            transform.localPosition = Vector3.zero;
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
        protected FVRPooledAudioSource m_pool_shot, m_pool_mechanics, m_pool_handling;

        public override void Awake()
        {
            base.Awake();
            m_pool_shot = new FVRPooledAudioSource(FVRPooledAudioType.GunShot);
            m_pool_mechanics = new FVRPooledAudioSource(FVRPooledAudioType.GunMech);
            m_pool_handling = new FVRPooledAudioSource(FVRPooledAudioType.GunHand);
        }

        public Transform GetMuzzle() { return MuzzlePos; }
        // No shoulder here.
        public virtual bool IsShoulderStabilized() { return false; }
        // The kick is the game's animation of the hand: nothing to apply here.
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, object profileOverride, float verticalMult) { }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        // The player's team.
        public int GetPlayerIFF() { return 0; }
        // What the sosigs see is their AI's, not rebuilt.
        public void VisibleEvent(float intensity) { }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        public void OnShotFired(FVRFireArm firearm) { Debug.Log("[game] shot fired: " + firearm.name); }
        // What the sosigs hear is their AI's, not rebuilt.
        public void PingReceivers(Vector3 loudPos) { }
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings;
        public static List<Sosig> Sosigs = new List<Sosig>();
    }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Melee, Explosive }
        public DamageClass Class;
        public Vector3 point, hitNormal, strikeDir, Source_Point;
        public float damageSize;
        public int Source_IFF;
        public float Dam_Blunt, Dam_Piercing, Dam_Cutting, Dam_TotalKinetic;
        public float Dam_Thermal, Dam_Chilling, Dam_EMP, Dam_TotalEnergetic;
        public float Dam_Stunning;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { InControl, Dead }
        public SosigBodyState BodyState;
        public List<SosigLink> Links = new List<SosigLink>();
        public List<Rigidbody> CoreRBs = new List<Rigidbody>();
        public bool IsInvuln;
        public bool AppliesDamageResistToIntegrityLoss;
        public float DamMult_Projectile = 1f;
        public float DamMult_Blunt = 1f;
        public float StunnedUntil;
        public int LastIFFDamageSource = -1;

        public void Stun(float time)
        {
            StunnedUntil = Mathf.Max(StunnedUntil, Time.time + time);
            Debug.Log("[game] stunned " + name + " for " + time.ToString("0.0") + " s");
        }

        // The shake is the game's animation, not rebuilt.
        public void Shudder(float intensity) { }

        public void ActivatePower(PowerupType type, PowerUpIntensity intensity, PowerUpDuration duration, bool extra, bool on)
        {
            Debug.Log("[game] " + name + " " + type + (on ? " on" : " off"));
        }

        public void SetLastIFFDamageSource(int iff) { LastIFFDamageSource = iff; }

        public void KillSosig()
        {
            if (BodyState == SosigBodyState.Dead) return;
            BodyState = SosigBodyState.Dead;
            Debug.Log("[game] killed " + name);
        }
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public enum SosigBodyPart { Head, Torso, UpperLink, LowerLink }
        public Sosig S;
        public SosigBodyPart BodyPart;
        public Rigidbody R;
        public float DamMult = 1f;
        private float m_integrity = 100f;

        public float GetIntegrityRatio() { return m_integrity / 100f; }

        // Integrity lost = clamp(total x 0.032 x multipliers, 0, 100) out of 100; none left kills.
        public void Damage(FistVR.Damage d)
        {
            if (S.IsInvuln) return;
            float total = (d.Dam_TotalKinetic + d.Dam_TotalEnergetic) * S.DamMult_Projectile;
            if (S.AppliesDamageResistToIntegrityLoss) total *= S.DamMult_Blunt;
            m_integrity -= Mathf.Clamp(total * 0.032f * DamMult, 0f, 100f);
            Debug.Log("[game] hurt " + S.name + " " + BodyPart + ": integrity " + Mathf.Max(m_integrity, 0f).ToString("0"));
            if (d.Dam_Stunning > 0f) S.Stun(d.Dam_Stunning);
            if (m_integrity > 0f) return;
            S.SetLastIFFDamageSource(d.Source_IFF);
            S.KillSosig();
        }

        public void LinkExplodes(FistVR.Damage.DamageClass damClass)
        {
            Debug.Log("[game] " + S.name + " " + BodyPart + " blown off");
            Destroy(gameObject);
        }
    }
}
