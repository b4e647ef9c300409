/*
 * Runs a staff weapon that draws shots from a charge pool, with Capacity as the full count and
 * Recharge refilling it. Each frame FVRUpdate reads the trigger value cached by UpdateInteraction
 * and steps the lever. It then either fires straight away or, for charge-shot staffs, runs a
 * hold-then-release state machine. Both firing paths end in ShotEffects, which sets m_flash, and
 * UpdateGlow turns charges, flash and charge glow into emission and light intensity. Grip handling
 * aims the staff along the line between the hands. When the trigger hand lets go while the support
 * grip is held, the support hand takes the staff as a support carry with interpolation paused.
 */
using System;
using FistVR;
using UnityEngine;

namespace OriginsStaffs {
	public class OriginsStaff : FVRFireArm {
		[Header("Origins Staff")]
		public StaffLever Lever;
		public StaffSupportGrip Support;

		[Tooltip("Fire and lightning: a ball fired from the muzzle.")]
		public StaffProjectile ProjectilePrefab;
		[Tooltip("Ice and wind: BO2's scripted cone shot, carried by icicles or a ball of wind.")]
		public StaffConeShot ConeShotPrefab;
		public GameObject MuzzleFlashPrefab;

		[Header("Charge shot (upgraded staffs)")]
		[Tooltip("BO2 fireType 'Charge Shot': the shot goes on release; holding charges it up.")]
		public bool ChargeShot;
		[Tooltip("Held this long, the charge begins to show (sound, glow, rumble); a quicker tap is a plain shot.")]
		public float ChargeCueDelay = 0.25f;
		[Tooltip("Seconds held to reach charge level 2, then 3.")]
		public float[] ChargeLevelTimes = new float[] { 1f, 2f };
		[Tooltip("The charged shots for levels 2 and 3. Each spends one charge per level.")]
		public StaffChargedShot[] ChargedShots = new StaffChargedShot[0];
		public AudioSource ChargeLoop;
		public ParticleSystem ChargeParticles;
		public float ChargeParticleRate = 20f;
		public AudioEvent AudEvent_Charge1;
		public AudioEvent AudEvent_Charge2;
		public AudioEvent AudEvent_Charge3;
		public float ChargeGlowPerLevel = 0.6f;

		[Header("Crystal glow")]
		public Renderer[] GlowRenderers;
		[Tooltip("The crystal held in the tip: glows brighter than the reload crystal, with its own light.")]
		public Renderer[] HeadGlowRenderers = new Renderer[0];
		public float HeadGlowBoost = 1.5f;
		public Light CrystalLight;
		public Light HeadLight;
		public float HeadLightFull = 1.6f;
		public float GlowFull = 1.6f;
		public float GlowEmpty = 0.06f;
		public float LightFull = 1.2f;
		public float ShotFlash = 1.8f;

		[Header("Audio")]
		public AudioEvent AudEvent_Shot;
		public AudioEvent AudEvent_ShotRear;
		public AudioEvent AudEvent_Flux;
		public AudioEvent AudEvent_DryFire;
		public AudioEvent AudEvent_Recharged;
		public AudioEvent AudEvent_Handle;

		public int Capacity = 9;
		[Tooltip("Seconds between shots while the trigger is held (BO2 fireTime).")]
		public float RefireDelay = 0.75f;
		public bool FullAuto = true;
		public float StaffTriggerPull = 0.75f;
		public float StaffTriggerReset = 0.35f;

		[Header("Shot")]
		public StaffElement Element = StaffElement.Fire;
		[Tooltip("Metres per second (BO2 projectileSpeed, e.g. fire 1200 in/s).")]
		public float ProjectileSpeed = 30.48f;
		public float SpreadDegrees = 0.5f;
		[Tooltip("Projectiles per trigger pull, all at once from the muzzle, fanned side to side (fire: 3, base and upgraded). One charge per pull.")]
		public int ProjectilesPerShot = 1;
		[Tooltip("Degrees between neighbouring projectiles in the fan.")]
		public float FanDegrees = 15f;

		/// <summary>
		/// Shots left, from 0 to Capacity: Awake and Recharge fill it, FireStaff takes one and a
		/// charged shot takes one per level.
		/// </summary>
		private int m_charges;
		/// <summary>
		/// Seconds until the next shot may start, counted down in FVRUpdate.
		/// </summary>
		private float m_refire;
		/// <summary>
		/// Latest trigger axis from the holding hand; FVRUpdate zeroes it once it goes stale.
		/// </summary>
		private float m_trigger;
		private bool m_dryFired;
		/// <summary>
		/// Set to 1 by a shot or recharge and decayed to 0 at 5 per second, so a flash lasts 0.2 s.
		/// </summary>
		private float m_flash;
		private MaterialPropertyBlock m_block;

		private bool SupportHeld { get {
			return Support != null && Support.IsHeld && Support.m_hand != null;
		} }

		/// <summary>
		/// Starts far enough back that the trigger counts as stale until the first
		/// UpdateInteraction.
		/// </summary>
		private int m_triggerFrame = -10;

		public override void UpdateInteraction(FVRViveHand hand) {
			base.UpdateInteraction(hand);
			// During a support carry the holding hand is the support hand, so its trigger is not
			// read and m_trigger soon goes stale to 0.
			if (m_supportCarry) {
				return;
			}
			m_trigger = hand.Input.TriggerFloat;
			// This frame stamp lets FVRUpdate tell when UpdateInteraction has stopped running, for
			// example after the hand lets go.
			m_triggerFrame = Time.frameCount;
			// Bolt-style release: up on the touchpad while this hand holds the staff.
			if (Lever != null && ReleasePressed(hand)) {
				Lever.PressRelease();
			}
		}

		// Touchpad up while this hand holds the staff, within 45 degrees of straight up;
		// in streamlined mode, the A/X button.
		private static bool ReleasePressed(FVRViveHand hand) {
			if (hand.IsInStreamlinedMode) {
				return hand.Input.AXButtonDown;
			}
			Vector2 axes = hand.Input.TouchpadAxes;
			// The 0.2 magnitude floor rejects presses near the pad centre, where the angle means
			// little.
			return hand.Input.TouchpadDown && axes.magnitude > 0.2f
				&& Vector2.Angle(axes, Vector2.up) <= 45f;
		}

		// Two-handed, the staff points along the line from the support hand to the trigger hand.
		public override Quaternion GetRotTarget() {
			Quaternion grabbed = base.GetRotTarget();
			// With no second hand, in a slot, or during a support carry, the normal one-hand
			// rotation is used unchanged.
			if (!IsHeld || m_hand == null || QuickbeltSlot != null || !SupportHeld || m_supportCarry) {
				return grabbed;
			}
			Vector3 aim = m_hand.Input.Pos - Support.m_hand.Input.Pos;
			float span = aim.magnitude;
			if (span < 0.001f) {
				return grabbed;
			}
			Vector3 z = aim / span;
			// The grabbed up vector, flattened against the aim line, keeps the staff's roll; if
			// the aim runs almost along it, the grabbed forward is used instead.
			Vector3 y = Vector3.ProjectOnPlane(grabbed * Vector3.up, z);
			if (y.sqrMagnitude < 1e-6f) {
				y = Vector3.ProjectOnPlane(grabbed * Vector3.forward, z);
			}
			// The blend weight goes from 0 at half MinTwoHandSpan to 1 at MinTwoHandSpan: with
			// 0.12, a span of 0.06 m or less gives one-handed aim, 0.09 m half and half, 0.12 m or
			// more full two-handed aim.
			Quaternion aimed = Quaternion.LookRotation(z, y) * PoseOverride.localRotation;
			// Blended in by how spread out the hands are: close together it stays one-handed.
			return Quaternion.Slerp(grabbed, aimed,
				Mathf.InverseLerp(MinTwoHandSpan * 0.5f, MinTwoHandSpan, span));
		}

		[Tooltip("Below this hand separation (m) two-handed aim blends back to one-handed.")]
		public float MinTwoHandSpan = 0.12f;

		public override bool IsForegripStabilized() {
			return SupportHeld;
		}

		public override bool IsTwoHandStabilized() {
			return SupportHeld;
		}

		public override void BeginInteraction(FVRViveHand hand) {
			// Grabbed by the other hand during a support carry: the carry ends and the
			// carrying hand goes back onto the support grip.
			FVRViveHand supportHand = (m_supportCarry && m_hand != hand) ? m_hand : null;
			if (m_supportCarry && m_hand != hand) {
				EndSupportCarry();
			}
			// Once the new hand has the staff, the old carrying hand is forced back onto the
			// support grip.
			base.BeginInteraction(hand);
			if (supportHand != null && Support != null) {
				supportHand.ForceSetInteractable(Support);
				Support.BeginInteraction(supportHand);
			}
		}

		public override void EndInteraction(FVRViveHand hand) {
			// Let go while the support grip is held: the staff passes to the support hand.
			FVRViveHand supportHand = !SupportHeld || m_supportCarry ? null : Support.m_hand;
			base.EndInteraction(hand);
			if (Lever != null) {
				Lever.OnTriggerHandReleased();
			}
			if (m_supportCarry) {
				EndSupportCarry();
			}
			if (supportHand != null && QuickbeltSlot == null) {
				// Interpolation speeds are saved and zeroed for the carry, and EndSupportCarry
				// restores them.
				m_savedPosInterp = PositionInterpSpeed;
				m_savedRotInterp = RotationInterpSpeed;
				PositionInterpSpeed = 0f;
				RotationInterpSpeed = 0f;
				supportHand.ForceSetInteractable(this);
				BeginInteraction(supportHand);
				// The flag is set only after BeginInteraction, so that call does not see a carry
				// and treat this hand as taking the staff from it.
				m_supportCarry = true;
			}
		}

		private float m_savedPosInterp;
		private float m_savedRotInterp;

		private bool m_supportCarry;

		private void EndSupportCarry() {
			m_supportCarry = false;
			PositionInterpSpeed = m_savedPosInterp;
			RotationInterpSpeed = m_savedRotInterp;
		}

		[Header("Blades (upgraded staffs)")]
		[Tooltip("One collider per blade on the upgraded tip; also in MP.StabColliders and MP.HighDamageColliders.")]
		public Collider[] KnifeColliders = new Collider[0];
		[Tooltip("Per blade, a transform whose forward runs along the blade towards its point.")]
		public Transform[] KnifeStabDirections = new Transform[0];

		public override void OnCollisionEnter(Collision col) {
			// Whichever blade struck decides which way the stab runs.
			if (MP != null && MP.IsMeleeWeapon && KnifeColliders.Length > 0
					&& col.contacts.Length > 0) {
				// The first contact's own collider picks the blade, and its index in
				// KnifeColliders picks the matching direction in KnifeStabDirections.
				int blade = Array.IndexOf(KnifeColliders, col.contacts[0].thisCollider);
				if (blade >= 0 && blade < KnifeStabDirections.Length) {
					MP.StabDirection = KnifeStabDirections[blade];
				}
			}
			base.OnCollisionEnter(col);
		}

		public override void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot) {
			// The support hand is let go of first, so it is not left on the grip of a stored
			// staff.
			if (SupportHeld) {
				FVRViveHand h = Support.m_hand;
				h.EndInteractionIfHeld(Support);
				Support.EndInteraction(h);
			}
			base.EndInteractionIntoInventorySlot(hand, slot);
		}

		// A light buzz, or a heavier one when strong.
		public void BuzzTriggerHand(bool strong) {
			if (m_hand == null) {
				return;
			}
			m_hand.Buzz(strong ? m_hand.Buzzer.Buzz_BeginInteraction :
				m_hand.Buzzer.Buzz_OnHoverInteractive);
		}

		public void PlayHandleSound(Vector3 pos) {
			PlaySoundAt(AudEvent_Handle, FVRPooledAudioType.GunHand, pos);
		}

		public int Charges { get { return m_charges; } }

		public void Recharge() {
			Debug.Log("[OriginsStaffs] " + name + " recharged: " + m_charges + " -> " + Capacity);
			// Recharge also sets the flash, so the crystal flares as it refills.
			m_charges = Capacity;
			m_flash = 1f;
			PlaySound(AudEvent_Recharged, FVRPooledAudioType.GunMech);
		}

		public override void Awake() {
			base.Awake();
			// The staff starts full, and the glow is set at once rather than waiting a frame.
			m_charges = Capacity;
			m_block = new MaterialPropertyBlock();
			UpdateGlow();
			Debug.Log("[OriginsStaffs] " + name + " ready: " + Capacity + " charges, " + Element +
				(ConeShotPrefab != null ? " cone shot" : " x" + ProjectilesPerShot) + " per pull" +
				(ChargeShot ? ", charges up to level " + (1 + ChargedShots.Length) : ""));
		}

		public override void FVRUpdate() {
			base.FVRUpdate();
			// A trigger reading not refreshed since the last frame counts as released.
			if (Time.frameCount - m_triggerFrame > 1) {
				m_trigger = 0f;
			}
			if (Lever != null) {
				// Two-handed, the lever follows where the support hand sits along the staff.
				bool twoHanded = IsHeld && m_hand != null && QuickbeltSlot == null && SupportHeld;
				// Signed hand gap measured along the staff's forward axis; positive when the
				// trigger hand is further forward than the support hand.
				float gap = twoHanded ? Vector3.Dot(
					m_hand.Input.Pos - Support.m_hand.Input.Pos, transform.forward) : 0f;
				Lever.Tick(twoHanded, gap, Time.deltaTime);
			}
			if (m_refire > 0f) {
				m_refire -= Time.deltaTime;
			}
			// Hysteresis: a pull needs 0.75 and a release needs 0.35 or less, and between the two
			// the last state holds.
			if (m_trigger <= StaffTriggerReset) {
				m_triggerWasReset = true;
				m_dryFired = false;
			}
			bool pulled = m_trigger >= StaffTriggerPull;
			bool mechanismClosed = Lever == null || Lever.IsClosed;
			if (ChargeShot) {
				// Holding charges it up; letting go fires, a quick tap being a plain shot.
				UpdateCharge(pulled, mechanismClosed);
			} else if (pulled && m_refire <= 0f && (m_triggerWasReset || FullAuto)) {
				if (m_charges > 0 && mechanismClosed) {
					FireStaff();
					m_refire = RefireDelay;
					m_triggerWasReset = false;
				} else if (m_charges == 0 && !m_dryFired) {
					PlaySound(AudEvent_DryFire, FVRPooledAudioType.GunMech);
					m_dryFired = true;
					m_triggerWasReset = false;
				}
			}
			// Fades the flash at 5 per second.
			m_flash = Mathf.MoveTowards(m_flash, 0f, Time.deltaTime * 5f);
			UpdateGlow();
		}

		private bool m_triggerWasReset = true;

		private void FireStaff() {
			m_charges--;
			Transform muzzle = GetMuzzle();
			if (ProjectilePrefab != null) {
				int iff = GM.CurrentPlayerBody.GetPlayerIFF();
				// A count below 1 still fires one projectile.
				int count = Mathf.Max(1, ProjectilesPerShot);
				for (int i = 0; i < count; i++) {
					// Fanned side to side around the aim, each with its own spread.
					float fanYaw = (i - (count - 1) * 0.5f) * FanDegrees;
					// A random point within SpreadDegrees: its x is added as pitch and its y as
					// yaw.
					Vector2 scatter = UnityEngine.Random.insideUnitCircle * SpreadDegrees;
					Quaternion fan = muzzle.rotation
						* Quaternion.Euler(scatter.x, fanYaw + scatter.y, 0f);
					LaunchProjectile(muzzle.position, fan * Vector3.forward, iff);
				}
			}
			// A staff with both prefabs fires both on one pull, still for one charge.
			if (ConeShotPrefab != null) {
				GameObject coneGo = UnityEngine.Object.Instantiate(ConeShotPrefab.gameObject,
					muzzle.position, muzzle.rotation);
				coneGo.GetComponent<StaffConeShot>().Fire(GM.CurrentPlayerBody.GetPlayerIFF());
			}
			ShotEffects();
		}

		private void LaunchProjectile(Vector3 from, Vector3 dir, int iff) {
			Quaternion look = Quaternion.LookRotation(dir);
			GameObject proj = UnityEngine.Object.Instantiate(ProjectilePrefab.gameObject, from, look);
			// Velocity is the launch direction times ProjectileSpeed in metres per second.
			proj.GetComponent<StaffProjectile>().Launch(look * Vector3.forward * ProjectileSpeed,
				iff, RootRigidbody);
		}

		private bool m_charging;
		private bool m_chargeCued;
		private float m_chargeTime;
		private int m_chargeLevel;
		private float m_chargeBuzz;
		private float m_chargeGlow;

		/// <summary>
		/// Idle, it fades the charge glow and starts a charge on a fresh pull. Charging, it counts
		/// hold time, raises the level and fires on release.
		/// </summary>
		private void UpdateCharge(bool pulled, bool mechanismClosed) {
			float dt = Time.deltaTime;
			if (!m_charging) {
				m_chargeGlow = Mathf.MoveTowards(m_chargeGlow, 0f, dt * 4f);
				// A charge starts only on a new pull after a release and once the refire delay has
				// run out.
				if (pulled && m_triggerWasReset && m_refire <= 0f) {
					m_triggerWasReset = false;
					if (m_charges > 0 && mechanismClosed) {
						m_charging = true;
						m_chargeCued = false;
						m_chargeTime = 0f;
						m_chargeLevel = 1;
					} else if (m_charges == 0 && !m_dryFired) {
						PlaySound(AudEvent_DryFire, FVRPooledAudioType.GunMech);
						m_dryFired = true;
					}
				}
				return;
			}
			// Losing the hand, going to a slot, a support carry or an opened lever cancels the
			// charge with no shot and no charge spent.
			if (!IsHeld || m_hand == null || QuickbeltSlot != null || m_supportCarry
					|| !mechanismClosed) {
				EndCharge();
				return;
			}
			m_chargeTime += dt;
			if (!m_chargeCued && m_chargeTime >= ChargeCueDelay) {
				m_chargeCued = true;
				PlaySound(AudEvent_Charge1, FVRPooledAudioType.GunMech);
				if (ChargeLoop != null) {
					ChargeLoop.Play();
				}
				if (ChargeParticles != null) {
					ChargeParticles.Play();
				}
			}
			// Levels come from the hold time: with times {1, 2}, 0.5 s gives level 1, 1.2 s level
			// 2, and 2.5 s level 3.
			int level = 1;
			for (int i = 0; i < ChargeLevelTimes.Length; i++) {
				if (m_chargeTime >= ChargeLevelTimes[i]) {
					level = i + 2;
				}
			}
			// The level is capped by the charges left and by the charged shots present; with 2
			// charges left it stops at level 2.
			level = Mathf.Min(level, m_charges, 1 + ChargedShots.Length);
			if (level > m_chargeLevel) {
				m_chargeLevel = level;
				// Level 2 plays Charge2; any higher level plays Charge3.
				PlaySound(level == 2 ? AudEvent_Charge2 : AudEvent_Charge3,
					FVRPooledAudioType.GunMech);
				// A sharper buzz on reaching each new level.
				if (m_hand != null) {
					m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);
				}
			}
			if (m_chargeCued) {
				m_chargeBuzz -= dt;
				if (m_chargeBuzz <= 0f && m_hand != null) {
					// A steady buzz every 0.15 s, light below level 3 and heavier from then on.
					m_chargeBuzz = 0.15f;
					m_hand.Buzz(m_chargeLevel < 3 ? m_hand.Buzzer.Buzz_OnHoverInteractive
						: m_hand.Buzzer.Buzz_BeginInteraction);
				}
				if (ChargeParticles != null) {
					var em = ChargeParticles.emission;
					em.rateOverTime = ChargeParticleRate * m_chargeLevel;
				}
				m_chargeGlow = Mathf.MoveTowards(m_chargeGlow, ChargeGlowPerLevel * m_chargeLevel,
					dt * 3f);
			}
			// Release uses the same reset threshold; a tap let go before ChargeCueDelay is still
			// at level 1 and fires a plain shot.
			if (m_trigger <= StaffTriggerReset) {
				int fired = m_chargeLevel;
				EndCharge();
				m_triggerWasReset = true;
				if (fired >= 2) {
					FireCharged(fired);
				} else {
					FireStaff();
				}
				m_refire = RefireDelay;
			}
		}

		private void EndCharge() {
			m_charging = false;
			m_chargeCued = false;
			m_chargeTime = 0f;
			m_chargeLevel = 0;
			if (ChargeLoop != null) {
				ChargeLoop.Stop();
			}
			if (ChargeParticles != null) {
				ChargeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			}
		}

		private void FireCharged(int level) {
			// Level 2 uses ChargedShots[0] and level 3 uses ChargedShots[1]; a missing entry falls
			// back to a plain shot costing one charge.
			StaffChargedShot prefab = level - 2 < ChargedShots.Length ? ChargedShots[level - 2] : null;
			if (prefab == null) {
				FireStaff();
				return;
			}
			// A charged shot uses a charge per level.
			m_charges = Mathf.Max(0, m_charges - level);
			Transform muzzle = GetMuzzle();
			GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, muzzle.position,
				muzzle.rotation);
			go.GetComponent<StaffChargedShot>().Fire(this);
			Debug.Log("[OriginsStaffs] " + name + ": charged shot, level " + level + " (" +
				m_charges + " charges left)");
			ShotEffects();
		}

		// For the charged shots, which fire without passing through FireStaff.
		public void ExtraShotEffects() {
			ShotEffects();
		}

		private void ShotEffects() {
			Transform muzzle = GetMuzzle();
			if (MuzzleFlashPrefab != null) {
				UnityEngine.Object.Instantiate(MuzzleFlashPrefab, muzzle.position, muzzle.rotation);
			}
			// The recoil call gets the stabilisation that the held grips give.
			Recoil(IsTwoHandStabilized(), IsForegripStabilized(), IsShoulderStabilized(),
				null, 1f);
			if (m_hand != null) {
				m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);
			}
			if (SupportHeld) {
				Support.m_hand.Buzz(Support.m_hand.Buzzer.Buzz_GunShot);
			}
			GM.CurrentSceneSettings.OnShotFired(this);
			GM.CurrentPlayerBody.VisibleEvent(2f);
			PlaySound(AudEvent_Shot, FVRPooledAudioType.GunShot);
			PlaySound(AudEvent_ShotRear, FVRPooledAudioType.GunShot);
			PlaySound(AudEvent_Flux, FVRPooledAudioType.GunMech);
			m_flash = 1f;
		}

		private void UpdateGlow() {
			// A Capacity of 0 or less gives a ratio of 0 and so avoids dividing by zero.
			float ratio = Capacity <= 0 ? 0f : (float)m_charges / Capacity;
			// With Capacity 9 and 3 charges the ratio is 0.333, so the level is 0.06 + 1.54 ×
			// 0.333, about 0.57.
			float level = Mathf.Lerp(GlowEmpty, GlowFull, ratio);
			// Running dry flickers.
			if (m_charges == 0) {
				// The noise scales the glow between half and full.
				level *= 0.5f + 0.5f * Mathf.PerlinNoise(Time.time * 6f, 0.5f);
			}
			level += m_flash * ShotFlash;
			// Gathering for a charged shot: a cycling pulse.
			level += m_chargeGlow * (0.85f + 0.15f * Mathf.Sin(Time.time * 18f));
			if (Lever != null) {
				level *= Lever.GlowMultiplier;
			}
			SetEmission(GlowRenderers, level);
			SetEmission(HeadGlowRenderers, level * HeadGlowBoost);
			// The lights are scaled against GlowFull, so a full crystal at 1.6 gives LightFull,
			// 1.2.
			SetLight(CrystalLight, LightFull * level / GlowFull);
			SetLight(HeadLight, HeadLightFull * level / GlowFull);
		}

		private void SetEmission(Renderer[] renderers, float level) {
			if (renderers == null) {
				return;
			}
			Color emission = Color.white * level;
			for (int i = 0; i < renderers.Length; i++) {
				if (renderers[i] == null) {
					continue;
				}
				// The renderer's current block is read first so its other properties survive, and
				// one shared block serves every renderer.
				renderers[i].GetPropertyBlock(m_block);
				m_block.SetColor("_EmissionColor", emission);
				renderers[i].SetPropertyBlock(m_block);
			}
		}

		private static void SetLight(Light light, float intensity) {
			if (light == null) {
				return;
			}
			light.intensity = intensity;
			// Near-zero intensities switch the light off.
			light.enabled = intensity > 0.02f;
		}

		public void PlaySound(AudioEvent ev, FVRPooledAudioType type) {
			PlaySoundAt(ev, type, GetMuzzle().position);
		}

		public void PlaySoundAt(AudioEvent ev, FVRPooledAudioType type, Vector3 pos) {
			// Events with no clips are skipped.
			if (ev == null || ev.Clips == null || ev.Clips.Count == 0) {
				return;
			}
			// The weapon's own pools take the shot, mechanism and handling sounds.
			switch (type) {
				case FVRPooledAudioType.GunShot:
					if (m_pool_shot != null) {
						m_pool_shot.PlayClip(ev, pos, null);
					}
					break;
				case FVRPooledAudioType.GunMech:
					if (m_pool_mechanics != null) {
						m_pool_mechanics.PlayClip(ev, pos, null);
					}
					break;
				case FVRPooledAudioType.GunHand:
					if (m_pool_handling != null) {
						m_pool_handling.PlayClip(ev, pos, null);
					}
					break;
				default:
					SM.PlayCoreSound(type, ev, pos);
					break;
			}
		}
	}
}
