/*
 * Tests the shared rules the staff jobs use, one rule per test: the lethality check and Hurt,
 * torso lookup, the sosig search and line-of-sight check, burn and freeze timing, rig sampling and
 * the charged-shot fallback. Each test places sosigs through the host, drives time with Engine.Run
 * or Engine.Tick, and reads integrity, death and log counts through HostTest. The numbers are
 * chosen just either side of the 100-integrity line so that each multiplier flips the result.
 */
using FistVR;
using UnityEngine;
using Xunit;

namespace OriginsStaffs.Tests
{
    // The rules the jobs rest on: the damage rule, the searches, burning, freezing, the rig.
    public class RulesTests : HostTest
    {
        [Fact]
        public void WouldKillFollowsTheGamesIntegrityRuleAndItsMultipliers()
        {
            Sosig s = H.PlaceSosig(0f, 5f);
            Assert.True(StaffDamage.WouldKill(s, 2050f)); // 2050 x 1.6 x 0.032 = 104.96
            Assert.False(StaffDamage.WouldKill(s, 1900f)); // 97.28
            // Halving the projectile multiplier takes 104.96 down to 52.48, below the line.
            s.DamMult_Projectile = 0.5f;
            Assert.False(StaffDamage.WouldKill(s, 2050f));
            // With the resist flag on, the blunt multiplier is expected to count as well, and
            // doubling 52.48 brings it back to 104.96.
            s.AppliesDamageResistToIntegrityLoss = true;
            s.DamMult_Blunt = 2f;
            Assert.True(StaffDamage.WouldKill(s, 2050f));
            // Invulnerability wins over any amount, even 1e6.
            s.IsInvuln = true;
            Assert.False(StaffDamage.WouldKill(s, 1e6f));
        }

        [Fact]
        public void AHurtTakesWhatWouldKillCountsSoTheNextLethalOneKills()
        {
            Sosig s = H.PlaceSosig(0f, 5f);
            // 1000 × 1.6 × 0.032 = 51.2 of 100 integrity is taken, leaving a ratio of 0.488.
            StaffDamage.Hurt(s, 1000f, Vector3.forward, 0, Vector3.zero);
            Assert.Equal(1f - 51.2f / 100f, Integrity(s), 3);
            // 900 would take 46.08, short of the 48.8 left, while 1000 takes 51.2, which is more
            // than enough.
            Assert.False(StaffDamage.WouldKill(s, 900f));
            Assert.True(StaffDamage.WouldKill(s, 1000f));
            // The source index passed to Hurt is expected to end up as LastIFFDamageSource on the
            // kill.
            StaffDamage.Hurt(s, 1000f, Vector3.forward, 3, Vector3.zero);
            Assert.True(Dead(s));
            Assert.Equal(3, s.LastIFFDamageSource);
        }

        [Fact]
        public void TorsoFallsBackToTheFirstLinkLeftAndASosigWithNoneCountsAsKilled()
        {
            Sosig s = H.PlaceSosig(0f, 5f);
            Object.Destroy(s.Links[1].gameObject);
            // The tick lets the deferred Destroy take effect before Torso is asked again.
            Engine.Tick();
            Assert.Same(s.Links[0], StaffDamage.Torso(s));
            foreach (SosigLink l in s.Links) if (l != null) Object.Destroy(l.gameObject);
            Engine.Tick();
            // With every link gone, Torso returns null and WouldKill treats even zero damage as
            // lethal.
            Assert.Null(StaffDamage.Torso(s));
            Assert.True(StaffDamage.WouldKill(s, 0f));
        }

        [Fact]
        public void SosigsNearKeepsTheNearestLinkOfEachLivingSosig()
        {
            Sosig near = H.PlaceSosig(0f, 5f);
            Sosig dead = H.PlaceSosig(1f, 5f);
            Sosig far = H.PlaceSosig(9f, 5f);
            // The dead sosig is inside the 3 m radius but must be dropped, while the far one at x
            // = 9 lies outside it.
            dead.KillSosig();
            var found = StaffDamage.SosigsNear(new Vector3(0f, 1.7f, 5.5f), 3f);
            Assert.Single(found);
            Assert.Same(near.Links[0], found[near]);
            Assert.False(found.ContainsKey(far));
        }

        [Fact]
        public void OnlyTheBlockerLayersBlockAndNeverWithinACentimetre()
        {
            int world = 1 << LayerMask.NameToLayer("Environment");
            H.PlaceSosig(0f, 3f);
            // The sosig standing on the line is not on a blocker layer, so it does not block.
            Assert.False(StaffDamage.Blocked(new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.2f, 6f), world));
            H.Block("Wall", new Vector3(0f, 1.5f, 4f), new Vector3(2f, 3f, 0.2f));
            Assert.True(StaffDamage.Blocked(new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.2f, 6f), world));
            // This 1 cm segment crosses the wall's near face at z = 3.9 but is still not counted
            // as blocked.
            Assert.False(StaffDamage.Blocked(new Vector3(0f, 1.2f, 3.895f), new Vector3(0f, 1.2f, 3.905f), world));
            // The wall is centred at z = 4 and is 0.2 thick, so the hit point is on its near face
            // at 3.9; with nothing hit, the end point comes back (z = 2).
            Assert.Equal(3.9f, physicsLib.LinecastWorld(new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.2f, 6f)).z, 3);
            Assert.Equal(2f, physicsLib.LinecastWorld(new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.2f, 2f)).z, 3);
        }

        [Fact]
        public void ABurnTicksAtHalfASecondThenEverySecondOnceAtATimeAndALethalTickKills()
        {
            Sosig tough = H.PlaceSosig(0f, 5f, true);
            StaffBurn.Apply(tough, 300f, 3f, 0, null);
            // A second Apply must not stack, so three ticks are expected over the run, not six.
            StaffBurn.Apply(tough, 300f, 3f, 0, null);
            // The first tick comes at 0.5 s, so nothing has been hurt by 0.46 s.
            Engine.Run(0.46f);
            Assert.Equal(0, Count("hurt Sosig 1"));
            // Ticks at 0.5, 1.5 and 2.5 s make three, and after the 3 s duration the component
            // removes itself.
            Engine.Run(3.1f);
            Assert.Equal(3, Count("hurt Sosig 1"));
            Assert.Null(tough.GetComponent<StaffBurn>());

            Sosig weak = H.PlaceSosig(2f, 5f);
            // 2050 is lethal, so the first tick at 0.5 s kills outright and logs no hurt line.
            StaffBurn.Apply(weak, 2050f, 3f, 0, null);
            Engine.Run(0.52f);
            Assert.True(Dead(weak));
            Assert.Equal(0, Count("hurt Sosig 2"));
        }

        [Fact]
        public void AThawedSosigStaysOnIceHalfASecondSoItIsNotRefrozenAtOnce()
        {
            Sosig tough = H.PlaceSosig(0f, 5f, true);
            StaffFreeze.Apply(tough, 100f, 0, Vector3.zero, null, null, null);
            // The thaw is logged by 2.4 s, but the sosig stays on ice for the next half second and
            // is off it by 2.9 s.
            Engine.Run(2.4f);
            Assert.Contains("took the hit and thawed", Log);
            Assert.True(StaffFreeze.IsOnIce(tough));
            Engine.Run(0.5f);
            Assert.False(StaffFreeze.IsOnIce(tough));
        }

        [Fact]
        public void TheRigInterpolatesBetweenKeysAndClampsToItsLastFrame()
        {
            StaffReloadRig rig = H.Spawn("fire").Lever.Rig;
            rig.Sample(13.5f);
            // At frame 13.5 the bone is expected to be 1.5/4 of the way towards −0.05, a linear
            // blend between keys.
            Assert.Equal(-0.05f * 1.5f / 4f, rig.Bones[0].localPosition.z, 4);
            rig.Sample(23.25f); // between the keys at 86.9 and 99.3 degrees: 90
            Assert.True(Vector3.Angle(rig.Bones[1].localRotation * Vector3.right, Vector3.up) < 0.5f);
            // A frame past the end clamps to the last frame instead of wrapping or failing.
            rig.Sample(200f);
            Assert.Equal(rig.LastFrame, rig.CurrentFrame);
        }

        [Fact]
        public void AChargedLevelWithNoShotDefinedFallsBackToAPlainShot()
        {
            OriginsStaff staff = H.Spawn("lightning_upgraded");
            // With level 1 undefined, holding for 2.2 s and releasing should spend a single charge
            // (9 → 8) and log no charged shot.
            staff.ChargedShots[1] = null;
            Play("trigger 1\nwait 2.2\ntrigger 0");
            Assert.Equal(8, staff.Charges);
            Assert.DoesNotContain("charged shot", Log);
        }
    }
}
