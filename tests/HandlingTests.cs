/*
 * Checks how the staffs handle apart from firing: the reload lever's phases and the recharge it
 * gives, the controls that open and lock it, the two-handed hold through the support grip, the
 * crystal glow and light that follow the charges, which blade sets the stab direction, and the
 * timed impact effects. The tests drive hands and input with Play scripts, or set input flags and
 * tick the engine, then read lever phase, charges, glow values and the log.
 */
using System.Collections.Generic;
using FistVR;
using OriginsStaffs.Example;
using UnityEngine;
using Xunit;

namespace OriginsStaffs.Tests
{
    // Reload by the lever, the two-handed hold, the glow, the blades and the effects.
    public class HandlingTests : HostTest
    {
        [Fact]
        public void TheLeverUnlocksIsPulledToTheStopSpinsAndRechargesWhenPushedHome()
        {
            OriginsStaff staff = H.Spawn("ice");
            // One shot, then a release, leaves the lever Unlocked with 8 charges.
            Play("trigger 1\ntrigger 0\nwait 0.5\nrelease");
            Assert.Equal(StaffLever.Phase.Unlocked, staff.Lever.CurrentPhase);
            float closedGlow = Host.Glow(staff.GlowRenderers[0]);

            // Gripping and pulling the left hand back to z −0.04 starts the spin, and the glow
            // rises more than 15% above its closed value.
            Play("grip\nmove left 0 1.25 -0.04\nwait 0.1");
            Assert.Equal(StaffLever.Phase.Cycling, staff.Lever.CurrentPhase);
            Assert.True(Host.Glow(staff.GlowRenderers[0]) > closedGlow * 1.15f);
            // After 1.2 s the lever is Out, at 0.21 to 0.23 along z, with three reload cues
            // played. Charges are still 8, because the recharge waits until the lever is pushed
            // home.
            Engine.Run(1.2f);
            Assert.Equal(StaffLever.Phase.Out, staff.Lever.CurrentPhase);
            Assert.True(staff.Lever.Rig.CurrentFrame >= staff.Lever.FrameSpinEnd);
            Assert.InRange(staff.Lever.transform.localPosition.z, 0.21f, 0.23f);
            Assert.Equal(3, Count("sound reload_cue"));
            Assert.Equal(8, staff.Charges);

            // Pushing the hand forward to z −0.1 closes the lever and recharges 8 → 9.
            Play("move left 0 1.25 -0.1\nwait 0.5");
            Assert.Equal(StaffLever.Phase.Closed, staff.Lever.CurrentPhase);
            Assert.Equal(9, staff.Charges);
            Assert.Contains("recharged: 8 -> 9", Log);
        }

        [Fact]
        public void LettingGoOfTheGripMidSpinSendsTheLeverHomeAndRecharges()
        {
            OriginsStaff staff = H.Spawn("ice");
            // Letting go of the grip 0.1 s into the spin still closes the lever within 1 s and
            // gives the recharge.
            Play("trigger 1\ntrigger 0\nwait 0.5\nrelease\ngrip\nmove left 0 1.25 -0.04\nwait 0.1\nletgo left\nwait 1");
            Assert.Equal(StaffLever.Phase.Closed, staff.Lever.CurrentPhase);
            Assert.Equal(9, staff.Charges);
        }

        [Fact]
        public void ASecondPressLocksTheLeverAndLettingGoLocksItOnlyWithChargesLeft()
        {
            OriginsStaff staff = H.Spawn("lightning");
            // A second release locks the lever again, with one lever_lock sound.
            Play("release\nrelease");
            Assert.Equal(StaffLever.Phase.Closed, staff.Lever.CurrentPhase);
            Assert.Equal(1, Count("sound lever_lock"));

            // Letting go while unlocked with charges left locks the lever without another sound,
            // so the count stays at 1.
            Play("release\nletgo");
            Assert.Equal(StaffLever.Phase.Closed, staff.Lever.CurrentPhase);
            Assert.Equal(1, Count("sound lever_lock")); // silently

            // With no charges left, letting go leaves the lever Unlocked.
            Play("grab\ntrigger 1\nwait 7\ntrigger 0\nrelease\nletgo");
            Assert.Equal(0, staff.Charges);
            Assert.Equal(StaffLever.Phase.Unlocked, staff.Lever.CurrentPhase);
        }

        [Fact]
        public void ReleaseIsTouchpadUpOrTheAXButtonInStreamlinedMode()
        {
            OriginsStaff staff = H.Spawn("fire");
            H.Right.Input.TouchpadDown = true;
            // The touchpad is pressed to the right (x = 1), not up, so the lever stays closed.
            H.Right.Input.TouchpadAxes = new Vector2(1f, 0f);
            Engine.Tick();
            Assert.True(staff.Lever.IsClosed);

            // In streamlined mode the release command no longer opens the lever, but the AX button
            // does.
            H.Right.IsInStreamlinedMode = true;
            H.Do("release");
            Assert.True(staff.Lever.IsClosed);
            H.Right.Input.AXButtonDown = true;
            Engine.Tick();
            Assert.Equal(StaffLever.Phase.Unlocked, staff.Lever.CurrentPhase);
        }

        [Fact]
        public void TheSupportGripHandsTheStaffOverAimsItAndPassesItBetweenHands()
        {
            OriginsStaff staff = H.Spawn("wind");
            H.LetGo(H.Right);
            // Grabbing only the support with the left hand gives that hand the staff itself, and
            // the support stays unheld.
            H.Grab(H.Left, staff.Support);
            Assert.Same(H.Left, staff.m_hand);
            Assert.False(staff.Support.IsHeld);

            H.LetGo(H.Left);
            H.Grab(H.Right, staff);
            // The right hand holds the staff at (0.3, 1.25, 0.3) and the left holds the support at
            // (0, 1.25, −0.1). The staff points from support to main hand: (0.3, 0, 0.4).
            Play("grip\nmove right 0.3 1.25 0.3\nmove left 0 1.25 -0.1");
            Assert.Same(H.Left, staff.Support.m_hand);
            Assert.Contains("sound handle", Log);
            Assert.Equal(H.Left.Buzzer.Buzz_BeginInteraction, H.Left.LastBuzz);
            Assert.True(Vector3.Angle(staff.transform.forward, new Vector3(0.3f, 0f, 0.4f)) < 1f);

            // Letting go with the main hand passes the staff to the support hand, and grabbing
            // again restores the two-handed hold.
            Play("letgo");
            Assert.Same(H.Left, staff.m_hand);
            Assert.False(staff.Support.IsHeld);
            Play("grab");
            Assert.Same(H.Right, staff.m_hand);
            Assert.Same(H.Left, staff.Support.m_hand);

            // Stowing into the slot also frees the support hand.
            Play("stow");
            Assert.False(staff.Support.IsHeld);
            Assert.Null(H.Left.CurrentInteractable);
            Assert.Same(H.Slot, staff.QuickbeltSlot);
        }

        [Fact]
        public void TheCrystalsFollowTheChargesFlashOnAShotAndFlickerWhenEmpty()
        {
            OriginsStaff staff = H.Spawn("lightning");
            // At a full 9 charges the crystals show GlowFull, the head shows it times
            // HeadGlowBoost, and the light shows LightFull.
            Assert.Equal(staff.GlowFull, Host.Glow(staff.GlowRenderers[0]), 3);
            Assert.Equal(staff.GlowFull * staff.HeadGlowBoost, Host.Glow(staff.HeadGlowRenderers[0]), 3);
            Assert.Equal(staff.LightFull, staff.CrystalLight.intensity, 3);
            H.Do("trigger 1");
            Assert.True(Host.Glow(staff.GlowRenderers[0]) > 2.5f);
            Play("trigger 0\nwait 0.5");
            // After one shot the glow sits 8/9 of the way from GlowEmpty to GlowFull.
            Assert.Equal(Mathf.Lerp(staff.GlowEmpty, staff.GlowFull, 8f / 9f), Host.Glow(staff.GlowRenderers[0]), 3);

            // Once empty, the glow flickers between half of GlowEmpty and GlowEmpty, taking more
            // than 5 distinct values over 10 ticks. The light follows it as LightFull × g /
            // GlowFull.
            Play("trigger 1\nwait 7\ntrigger 0\nwait 0.5");
            var seen = new HashSet<float>();
            for (int i = 0; i < 10; i++)
            {
                Engine.Tick();
                float g = Host.Glow(staff.GlowRenderers[0]);
                Assert.InRange(g, staff.GlowEmpty * 0.5f, staff.GlowEmpty);
                Assert.Equal(staff.LightFull * g / staff.GlowFull, staff.CrystalLight.intensity, 4);
                seen.Add(g);
            }
            Assert.True(seen.Count > 5);
        }

        [Fact]
        public void TheBladeThatStrikesSetsTheStabDirection()
        {
            OriginsStaff staff = H.Spawn("wind_upgraded");
            // A sosig at x = +0.27 sets blade 1's stab direction, and one at x = −0.27 sets blade
            // 0's.
            H.PlaceSosig(0.27f, 1.45f);
            Engine.Tick();
            Assert.Same(staff.KnifeStabDirections[1], staff.MP.StabDirection);
            H.PlaceSosig(-0.27f, 1.45f);
            Engine.Tick();
            Assert.Same(staff.KnifeStabDirections[0], staff.MP.StabDirection);
        }

        [Fact]
        public void EffectsPlayASoundInRangeSpinAndFadeOut()
        {
            OriginsStaff staff = H.Spawn("wind");
            GameObject go = Object.Instantiate(staff.ConeShotPrefab.GustPrefab, Vector3.zero, Quaternion.identity);
            var fx = go.GetComponent<StaffTimedEffect>();
            fx.FlashLight.intensity = 2f;
            Engine.Tick();

            var src = go.GetComponent<AudioSource>();
            var sound = go.GetComponent<StaffImpactSound>();
            Assert.True(src.isPlaying);
            Assert.Contains(src.clip, sound.Clips);
            Assert.InRange(src.volume, sound.VolumeRange.x, sound.VolumeRange.y);
            Assert.InRange(src.pitch, sound.PitchRange.x, sound.PitchRange.y);
            // One tick has already run, so this lands at the midpoint of the fade. Starting from
            // 2, the light is then at 0.4 to 0.6, and the effect has turned 55 to 65 degrees from
            // forward.
            Engine.Run(fx.LightFadeTime / 2f - Time.deltaTime);
            Assert.InRange(fx.FlashLight.intensity, 0.4f, 0.6f);
            Assert.InRange(Vector3.Angle(go.transform.forward, Vector3.forward), 55f, 65f);
            Engine.Run(fx.LightFadeTime);
            Assert.False(fx.FlashLight.enabled);
            Engine.Run(fx.Lifetime);
            Assert.True(go == null);
        }
    }
}
