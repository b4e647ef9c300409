/*
 * Checks the upgraded staffs' charged shots. Each test builds a scene, drives the staff with Play
 * scripts of trigger, aim, wait and hand commands, advances time with Engine.Run or Engine.Tick,
 * then checks the log, sound counts and objects left. Holding the trigger raises the charge level
 * over time, up to the charges left. Releasing fires a shot of that level, a quick tap fires a
 * plain shot, and dropping, stowing or opening the lever cancels. The later tests cover each
 * element's charged effect: fire grenades and pools, the ice blizzard, the wind whirlwind and the
 * lightning orb.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

namespace OriginsStaffs.Tests
{
    // Charging the upgraded staffs, and their charged shots.
    public class ChargeTests : HostTest
    {
        [Fact]
        public void HoldingShowsTheChargeRisesToLevelThreeAndTheReleaseFiresIt()
        {
            OriginsStaff staff = H.Spawn("lightning_upgraded");
            float idle = Example.Host.Glow(staff.GlowRenderers[0]);
            // The waits add up: charge1 is heard within 0.3 s of holding, charge2 by 1.1 s and
            // charge3 by 2.1 s, and nothing fires while the trigger is held.
            Play("trigger 1\nwait 0.3");
            Assert.True(staff.ChargeLoop.isPlaying && staff.ChargeParticles.isPlaying);
            Assert.Equal(1, Count("sound charge1"));
            Engine.Run(0.8f);
            Assert.Equal(1, Count("sound charge2"));
            Engine.Run(1f);
            Assert.Equal(1, Count("sound charge3"));
            Assert.True(Example.Host.Glow(staff.GlowRenderers[0]) > idle);
            Assert.Equal(0, Count("shot fired"));

            H.Do("trigger 0");
            // In these tests a level costs as many charges as its number: 9 − 3 = 6 here, and 2 −
            // 2 = 0 in the next test.
            Assert.Contains("charged shot, level 3 (6 charges left)", Log);
            Assert.False(staff.ChargeLoop.isPlaying);
            Assert.Single(Object.FindObjectsOfType<StaffLightningOrb>());
        }

        [Fact]
        public void AQuickTapIsAPlainShotAndTheLevelIsCappedByTheChargesLeft()
        {
            OriginsStaff staff = H.Spawn("lightning_upgraded");
            // Seven taps, each followed by 0.8 s, fire seven plain shots and leave 9 − 7 = 2
            // charges.
            for (int i = 0; i < 7; i++) Play("trigger 1\ntrigger 0\nwait 0.8");
            Assert.Equal(2, staff.Charges);
            // Each plain shot is either still a StaffProjectile in flight or has left a
            // lightning_impact, so the two counts add up to the seven shots.
            Assert.Equal(7, Object.FindObjectsOfType<StaffProjectile>().Length + Count("lightning_impact"));

            // A 3 s hold would reach level 3, but with 2 charges left the level stops at 2 and
            // charge3 is never heard.
            Play("trigger 1\nwait 3\ntrigger 0");
            Assert.Contains("charged shot, level 2 (0 charges left)", Log);
            Assert.Equal(0, Count("sound charge3"));
        }

        [Theory]
        [InlineData("letgo")]
        [InlineData("stow")]
        [InlineData("release")]
        public void DroppingStowingOrOpeningTheLeverCancelsWithNoShot(string action)
        {
            OriginsStaff staff = H.Spawn("ice_upgraded");
            // A 1.2 s hold passes charge2 before the cancelling action. The count stays at the
            // full 9, so a cancelled charge costs nothing.
            Play("trigger 1\nwait 1.2\n" + action + "\ntrigger 0\nwait 0.5");
            Assert.Equal(9, staff.Charges);
            Assert.Equal(0, Count("shot fired"));
            Assert.False(staff.ChargeLoop.isPlaying);
        }

        [Fact]
        public void FireGrenadesAndAFollowUpLeavePoolsThatKillTheWeakAndSetTheToughBurning()
        {
            Sosig weak = H.PlaceSosig(0f, 9f);
            Sosig tough = H.PlaceSosig(1f, 9.5f, true);
            H.Spawn("fire_upgraded");
            Play("aim 0 -0.22 1\ntrigger 1\nwait 1.2\ntrigger 0");
            // The loop is capped at 200 ticks, so a missed strike fails the asserts below instead
            // of looping forever.
            for (int i = 0; i < 200 && !Dead(weak); i++) Engine.Tick();

            // The first strike kills the weak one and sets the tough one burning as it takes the hit.
            Assert.False(Dead(tough));
            Assert.NotNull(tough.GetComponent<StaffBurn>());
            Assert.InRange(Integrity(tough), 0.3f, 0.5f);
            Engine.Run(1f);
            // One more second leaves two pools: one from the first grenade and one from the
            // follow-up.
            Assert.Equal(2, Object.FindObjectsOfType<StaffFirePool>().Length);
        }

        [Fact]
        public void DroppingTheStaffCancelsTheFollowUpGrenades()
        {
            H.Spawn("fire_upgraded");
            // A 2.2 s hold reaches level 3, but letting go right after the release leaves only the
            // first grenade's pool.
            Play("aim 0 -0.22 1\ntrigger 1\nwait 2.2\ntrigger 0\nletgo\nwait 1.5");
            Assert.Single(Object.FindObjectsOfType<StaffFirePool>());
        }

        [Fact]
        public void AGrenadeBouncesOffALivingSosigAndSticksToTheLevel()
        {
            Sosig s = H.PlaceSosig(0f, 3f, true);
            OriginsStaff staff = H.Spawn("fire_upgraded");
            StaffFireGrenade prefab = staff.ChargedShots[0].GrenadePrefab;
            GameObject go = Object.Instantiate(prefab.gameObject, new Vector3(0f, 1.2f, 1f), Quaternion.identity);
            // The grenade starts at z = 1 and flies at 10 m/s toward the sosig at z = 3. The pool
            // ends up more than 0.18 short of the sosig and on the floor (y 0 to 0.2), so the
            // grenade bounced back and then stuck to the level.
            go.GetComponent<StaffFireGrenade>().Launch(new Vector3(0f, 0f, 10f));
            Engine.Run(1f);

            StaffFirePool pool = Assert.Single(Object.FindObjectsOfType<StaffFirePool>());
            Assert.True(pool.transform.position.z < 3f - 0.18f);
            Assert.InRange(pool.transform.position.y, 0f, 0.2f);
        }

        [Fact]
        public void AFirePoolBurnsNothingBeyondItsRadius()
        {
            Sosig outside = H.PlaceSosig(3f, 5f, true);
            StaffFirePool prefab = H.Spawn("fire_upgraded").ChargedShots[0].GrenadePrefab.PoolPrefab;
            // The pool is at z = 5 and the sosig is 3 m to its side. After 5.5 s the sosig's
            // integrity is still full.
            Object.Instantiate(prefab.gameObject, new Vector3(0f, 0f, 5f), Quaternion.identity);
            Engine.Run(5.5f);
            Assert.Equal(1f, Integrity(outside));
        }

        [Fact]
        public void IceBlizzardShattersEverySosigInItsRadiusAndANewOneEndsTheOld()
        {
            // Weak is 9 m ahead and tough is 2 m to one side of it, both inside the blizzard.
            // Outside is 8 m to the side, beyond its reach.
            Sosig weak = H.PlaceSosig(0f, 9f);
            Sosig tough = H.PlaceSosig(2f, 10f, true);
            Sosig outside = H.PlaceSosig(8f, 9f);
            H.Spawn("ice_upgraded");
            Play("aim 0 -0.12 1\ntrigger 1\nwait 1.2\ntrigger 0\nwait 3");

            Assert.True(Dead(weak) && Gibbed(weak) && Dead(tough) && Gibbed(tough));
            Assert.Equal(1f, Integrity(outside));
            Play("trigger 1\nwait 1.2\ntrigger 0\nwait 3");
            Assert.Single(Object.FindObjectsOfType<StaffBlizzard>());
        }

        [Fact]
        public void WindWhirlwindFlingsTheEnemyHitDragsAndGibsTheRest()
        {
            Sosig struck = H.PlaceSosig(0f, -8f);
            Sosig gone = H.PlaceSosig(-1.5f, -6f, true);
            Sosig dragged = H.PlaceSosig(1.5f, -6f, true);
            Sosig close = H.PlaceSosig(0.5f, -1.5f, true);
            H.Spawn("wind_upgraded");
            // The aim is backward (z −1), toward the sosigs placed at negative z.
            Play("aim 0 -0.1 -1\ntrigger 1\nwait 1.2\ntrigger 0\nwait 0.3");
            Assert.Same(struck, StaffBolt.HitEnemy);
            // The struck one is flung as the sosigs are ranked; one ranked sosig then goes before its grab.
            for (int i = 0; i < 100 && !Dead(struck); i++) Engine.Tick();
            // One sosig is destroyed while the whirlwind is still working, so the rest of the
            // effect has to cope with a missing target.
            Object.Destroy(gone.gameObject);
            Engine.Run(6f);

            // The struck sosig dies whole, with a limb moving faster than 7 m/s, and the kill is
            // credited to the player's IFF.
            Assert.True(Dead(struck) && !Gibbed(struck) && struck.Links[1].R.velocity.magnitude > 7f);
            Assert.Equal(GM.CurrentPlayerBody.GetPlayerIFF(), struck.LastIFFDamageSource);
            Assert.True(Dead(dragged) && Gibbed(dragged));
            Assert.True(Dead(close) && Gibbed(close));
        }

        [Fact]
        public void LightningOrbStopsShortOfAWallGrabsAndPulsesThenBursts()
        {
            Sosig weak = H.PlaceSosig(0f, 6f);
            Sosig tough = H.PlaceSosig(2f, 7f, true);
            Sosig far = H.PlaceSosig(12f, 6f, true);
            // The wall's front face is at 12 − 1/2 = 11.5. The far sosig is 12 m to the side, out
            // of the orb's reach.
            H.Block("Wall", new Vector3(0f, 1.5f, 12f), new Vector3(4f, 3f, 1f));
            H.Spawn("lightning_upgraded");
            Play("trigger 1\nwait 1.2\ntrigger 0\nwait 2");

            StaffLightningOrb orb = Assert.Single(Object.FindObjectsOfType<StaffLightningOrb>());
            Assert.Single(Object.FindObjectsOfType<LineRenderer>());
            Assert.True(Dead(weak));
            Assert.True(!Dead(tough) && Integrity(tough) < 1f && tough.StunnedUntil > Time.time);
            Assert.Equal(1f, Integrity(far));
            Engine.Run(9.2f);
            // After 9.2 s more, the orb has stopped between 11 and 11.3, short of the face at
            // 11.5, and its light is off. 1.4 s later it has burst and is gone.
            Assert.InRange(orb.transform.position.z, 11f, 11.3f);
            Assert.False(orb.GetComponent<Light>().enabled);
            Engine.Run(1.4f);
            Assert.Empty(Object.FindObjectsOfType<StaffLightningOrb>());
        }

        [Fact]
        public void AWallNearerThanTheOrbsStartKeepsTheOrbThisSide()
        {
            // This wall's front face is at 3 − 0.1 = 2.9, so the orb must stay on the near side of
            // it.
            H.Block("Wall", new Vector3(0f, 1.5f, 3f), new Vector3(4f, 3f, 0.2f));
            H.Spawn("lightning_upgraded");
            Play("trigger 1\nwait 1.2\ntrigger 0");
            Assert.True(Assert.Single(Object.FindObjectsOfType<StaffLightningOrb>()).transform.position.z < 2.9f);
        }

        [Fact]
        public void TheOrbPulsesASosigInItsRangeOnceASecond()
        {
            H.PlaceSosig(0f, 5f, true);
            StaffLightningOrb prefab = H.Spawn("lightning_upgraded").ChargedShots[0].OrbPrefab;
            // The orb sits 2 m from the sosig. 3.2 s covers pulses at about 1, 2 and 3 s, giving
            // three hurts.
            Object.Instantiate(prefab.gameObject, new Vector3(0f, 1.2f, 3f), Quaternion.identity);
            Engine.Run(3.2f);
            Assert.Equal(3, Count("hurt Sosig 1"));
        }

        [Fact]
        public void ANewOrbBurstsTheOld()
        {
            H.Spawn("lightning_upgraded");
            // After the second release only one orb remains, so the first one has burst.
            Play("trigger 1\nwait 1.2\ntrigger 0\nwait 1\ntrigger 1\nwait 1.2\ntrigger 0\nwait 1.6");
            Assert.Contains("[game] sound charge2", Log);
            Assert.Single(Object.FindObjectsOfType<StaffLightningOrb>());
        }
    }
}
