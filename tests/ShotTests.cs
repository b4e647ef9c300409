/*
 * Tests the ordinary shot of each staff by placing sosigs ahead along +z, spawning a staff and
 * playing trigger and wait actions through the host. The outcome is read from charges, projectile
 * headings, death, integrity, stun, link velocities and log counts. Walls built with H.Block check
 * that splash and cone effects are cut by line of sight, and the last test covers the empty-staff
 * dry-fire path.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

namespace OriginsStaffs.Tests
{
    // The plain shot of each staff, and dry fire.
    public class ShotTests : HostTest
    {
        [Fact]
        public void FireSpendsOneChargeForThreeBallsFannedAndKillsWhatTheMiddleOneHits()
        {
            Sosig target = H.PlaceSosig(0f, 10f);
            OriginsStaff staff = H.Spawn("fire");
            H.Do("trigger 1");

            // From the starting nine charges, the three balls cost only one.
            Assert.Equal(8, staff.Charges);
            // The angle from forward is signed by the x direction and sorted, so the fan should
            // read about −15, 0 and +15 degrees.
            float[] yaws = Object.FindObjectsOfType<StaffProjectile>()
                .Select(p => Vector3.Angle(Vector3.forward, p.transform.forward) * System.Math.Sign(p.transform.forward.x))
                .OrderBy(a => a).ToArray();
            Assert.Equal(3, yaws.Length);
            Assert.InRange(yaws[0], -16.5f, -13.5f);
            Assert.InRange(yaws[1], -1.5f, 1.5f);
            Assert.InRange(yaws[2], 13.5f, 16.5f);
            // Only the middle ball is aimed at the target straight ahead at z = 10.
            Engine.Run(0.5f);
            Assert.True(Dead(target));
        }

        [Fact]
        public void FireSplashFallsOffWithDistanceAndIsCutBehindAWall()
        {
            Sosig hit = H.PlaceSosig(0f, 10f);
            Sosig near = H.PlaceSosig(1.2f, 9.8f, true);
            Sosig far = H.PlaceSosig(2.1f, 9.8f, true);
            Sosig walled = H.PlaceSosig(-1.2f, 9.8f, true);
            // This wall at x = −0.7 stands between the impact point and the walled sosig at x =
            // −1.2, but not on the side of the other two.
            H.Block("Wall", new Vector3(-0.7f, 1.5f, 9.8f), new Vector3(0.2f, 3f, 3f));
            OriginsStaff staff = H.Spawn("fire");
            // A single ball with no spread makes the impact land on the target straight ahead.
            staff.ProjectilesPerShot = 1;
            staff.SpreadDegrees = 0f;
            Play("trigger 1\ntrigger 0\nwait 0.5");

            Assert.True(Dead(hit));
            // The sosig at 1.2 m loses more than the one at 2.1 m, so splash falls off with
            // distance.
            Assert.True(Integrity(near) < Integrity(far));
            Assert.True(Integrity(far) < 1f);
            Assert.True(Integrity(walled) > Integrity(far));
            // The splash pushes the near sosig outward along +x, and the wall also weakens the
            // push on the walled one.
            Assert.True(near.Links[1].R.velocity.x > 0f && walled.Links[1].R.velocity.magnitude < near.Links[1].R.velocity.magnitude);
        }

        [Fact]
        public void FireIgnitesAndPushesWhatItHits()
        {
            var crate = new GameObject("Crate");
            crate.transform.position = new Vector3(0f, 1.25f, 6f);
            crate.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            Rigidbody body = crate.AddComponent<Rigidbody>();
            crate.AddComponent<FVRIgnitable>();
            OriginsStaff staff = H.Spawn("fire");
            // An ignite chance of 1 makes ignition certain, so the test is repeatable.
            staff.ProjectilePrefab.IgniteChance = 1f;
            Play("trigger 1\ntrigger 0\nwait 0.5");

            Assert.Contains("[game] ignited Crate", Log);
            // The push is expected to have an upward component.
            Assert.True(body.velocity.y > 0f);
        }

        [Fact]
        public void TriggerRefiresAfterTheDelayWhileHeldAndResetsOnlyBelowTheBand()
        {
            OriginsStaff staff = H.Spawn("fire");
            Play("trigger 1\nwait 0.5");
            Assert.Equal(8, staff.Charges);
            // The extra 0.3 s passes the refire delay while the trigger is held, so a second shot
            // fires.
            Engine.Run(0.3f);
            Assert.Equal(7, staff.Charges); // full auto after RefireDelay

            staff.FullAuto = false;
            Play("trigger 0.5\nwait 1\ntrigger 1\nwait 1");
            // 0.5 lies inside the band, so it neither fires nor resets the trigger, and the next
            // pull does nothing.
            Assert.Equal(7, staff.Charges); // 0.5 neither fires nor resets
            // 0.3 is below the band, which resets the trigger so that the pull to 1 fires.
            Play("trigger 0.3\ntrigger 1");
            Assert.Equal(6, staff.Charges);
        }

        [Fact]
        public void LightningBallShocksTheSosigsInItsSplashThatNoWallHides()
        {
            Sosig hit = H.PlaceSosig(0f, 8f);
            Sosig tough = H.PlaceSosig(1.5f, 8f, true);
            Sosig walled = H.PlaceSosig(-1.5f, 8f, true);
            Sosig away = H.PlaceSosig(4f, 8f, true);
            H.Block("Wall", new Vector3(-0.8f, 1.5f, 8f), new Vector3(0.2f, 3f, 4f));
            H.Spawn("lightning");
            Play("trigger 1\ntrigger 0\nwait 1");

            Assert.True(Dead(hit));
            Assert.False(Dead(tough));
            // The tough sosig survives but loses integrity and is stunned past now.
            Assert.True(Integrity(tough) < 1f && tough.StunnedUntil > Time.time);
            // The wall at x = −0.8 hides the sosig at −1.5, and the one at x = 4 is outside the
            // splash.
            Assert.Equal(1f, Integrity(walled));
            Assert.Equal(1f, Integrity(away));
        }

        [Fact]
        public void IceFreezesTheNearestInTheConeShattersTheWeakAndThawsTheTough()
        {
            Sosig first = H.PlaceSosig(0f, 5f);
            Sosig tough = H.PlaceSosig(1f, 7f, true);
            Sosig third = H.PlaceSosig(0.5f, 9f);
            Sosig fourth = H.PlaceSosig(-1f, 11f);
            Sosig outside = H.PlaceSosig(8f, 5f);
            Sosig walled = H.PlaceSosig(-2f, 6f);
            // This post hides the sosig at (−2, 6) from the staff.
            H.Block("Wall", new Vector3(-1f, 1.5f, 3.7f), new Vector3(0.4f, 3f, 0.4f));
            H.Spawn("ice");
            Play("trigger 1\ntrigger 0\nwait 0.5");
            // Half a second after the shot, the first three in the cone are frozen.
            Assert.True(StaffFreeze.IsOnIce(first) && StaffFreeze.IsOnIce(tough) && StaffFreeze.IsOnIce(third));
            // 3.5 s later the weak ones have shattered, meaning every link is destroyed, and the
            // tough one has thawed with damage.
            Engine.Run(3.5f);

            Assert.True(Dead(first) && Gibbed(first));
            Assert.True(Dead(third) && Gibbed(third));
            Assert.False(Dead(tough));
            Assert.True(Integrity(tough) < 1f && !StaffFreeze.IsOnIce(tough));
            // The fourth in line, the one beside the cone and the walled one all keep full
            // integrity.
            foreach (Sosig s in new[] { fourth, outside, walled })
                Assert.Equal(1f, Integrity(s));
        }

        [Fact]
        public void WindKillsAndFlingsTheWeakStunsTheToughAndTheBallKnocksDownWhatItTouches()
        {
            Sosig weak = H.PlaceSosig(0f, 5f);
            Sosig touched = H.PlaceSosig(0.5f, 7f, true);
            Sosig gusted = H.PlaceSosig(3f, 6f, true);
            Sosig outside = H.PlaceSosig(8f, 3f, true);
            H.Spawn("wind");
            Play("trigger 1\ntrigger 0\nwait 1");

            // Above 7 m/s is what counts as being flung.
            Assert.True(Dead(weak) && weak.Links[1].R.velocity.magnitude > 7f);
            foreach (Sosig s in new[] { touched, gusted })
                Assert.True(!Dead(s) && Integrity(s) < 1f && s.StunnedUntil > Time.time);
            // The ball carries the touched sosig forward along +z.
            Assert.True(touched.Links[1].R.velocity.z > 4f);
            // The gust stuns and damages but leaves the body unmoved.
            Assert.Equal(Vector3.zero, gusted.Links[1].R.velocity);
            Assert.Equal(1f, Integrity(outside));
        }

        [Fact]
        public void AnEmptyStaffPlaysTheDryFireSoundOncePerPullAndFiresNothing()
        {
            OriginsStaff staff = H.Spawn("lightning");
            // Holding for 7 s spends all nine charges, and then dry fire sounds only once for the
            // one held pull.
            Play("trigger 1\nwait 7");
            Assert.Equal(0, staff.Charges);
            Assert.Equal(9, Count("shot fired"));
            Assert.Equal(1, Count("sound dry_fire"));
            // A new pull plays dry fire again and still fires no shot.
            Play("trigger 0\ntrigger 1\nwait 1");
            Assert.Equal(2, Count("sound dry_fire"));
            Assert.Equal(9, Count("shot fired"));
        }
    }
}
