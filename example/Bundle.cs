/*
 * Builds in code every prefab the example spawns: eight staffs (four elements, plain and upgraded)
 * and the projectiles, cone shots, charged shots, fields and effects they point at. Load must run
 * first, because it creates the inactive root that Child hangs every parentless object under. Each
 * builder creates its objects through Child, adds components and fills their fields with fixed
 * figures. The builders nest: Staff calls Ball or Cone, and those call Bolt and Effect. Nothing is
 * shared between prefabs, so every call makes new objects, and two prefabs that both use an icicle
 * each get their own.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs.Example
{
    /// <summary>
    /// The host's part: the origins_staffs bundle's prefabs, laid out as the bundle would hold them,
    /// under one inactive root. Figures come from the tooltips (BO2 values, level 3 where a level-3
    /// shot has its own). The art is left out: renderers and lights stand for the crystals.
    /// </summary>
    public static class Bundle
    {
        public const string Name = "origins_staffs";
        /// <summary>
        /// These are layer bit masks for the physics fields below. World covers blocks on the
        /// Environment layer, such as the host's floor and walls. Agents covers sosig links on
        /// AgentBody. Both are computed when the class is first used.
        /// </summary>
        static readonly int World = 1 << LayerMask.NameToLayer("Environment");
        static readonly int Agents = 1 << LayerMask.NameToLayer("AgentBody");
        /// <summary>
        /// Root of all prefabs. Load sets it, and Child reads it whenever no parent is given, so
        /// calling Child before Load fails with a NullReferenceException.
        /// </summary>
        static GameObject s_root;

        // Keys: fire, ice, lightning, wind, each also with "_upgraded".
        public static Dictionary<string, OriginsStaff> Load()
        {
            // Each call to Load makes a new root and a whole new set of prefabs. The root is
            // switched off before anything is added, so every prefab below it stays inactive in
            // the hierarchy while it serves only as a template.
            s_root = new GameObject(Name);
            s_root.SetActive(false);
            var staffs = new Dictionary<string, OriginsStaff>();
            foreach (StaffElement e in new[] { StaffElement.Fire, StaffElement.Ice, StaffElement.Lightning, StaffElement.Wind })
            {
                // Keys come from the enum name in lower case, so StaffElement.Fire gives "fire"
                // and "fire_upgraded". The host's spawn command builds the same strings.
                string key = e.ToString().ToLowerInvariant();
                staffs[key] = Staff(e, false);
                staffs[key + "_upgraded"] = Staff(e, true);
            }
            return staffs;
        }

        static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            // A null parent puts the object under s_root. Passing false keeps local values rather
            // than world ones, so the localPosition set next is relative to the parent.
            go.transform.SetParent(parent == null ? s_root.transform : parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        static AudioEvent Sound(string name)
        {
            // Each event has a single clip named after the sound, so SM.PlayCoreSound, which picks
            // a clip at random, always takes that one.
            var ev = new AudioEvent();
            ev.Clips.Add(new AudioClip { name = name });
            return ev;
        }

        // A spawned effect: a sound, a fading light, an optional spin, gone after its lifetime.
        static GameObject Effect(string name, float lifetime, bool spins = false)
        {
            GameObject go = Child(null, name, Vector3.zero);
            var sound = go.AddComponent<StaffImpactSound>();
            sound.Clips = new[] { new AudioClip { name = name + "_a" }, new AudioClip { name = name + "_b" } };
            sound.VolumeRange = new Vector2(0.8f, 1f);
            sound.PitchRange = new Vector2(0.9f, 1.1f);
            var fx = go.AddComponent<StaffTimedEffect>();
            fx.Lifetime = lifetime;
            fx.FlashLight = go.AddComponent<Light>();
            // Only effects asked to spin get a StaffSpin, set to one full turn per second.
            if (spins) go.AddComponent<StaffSpin>().DegreesPerSecond = 360f;
            return go;
        }

        static ParticleSystem Trail(GameObject parent)
        {
            // The particle system sits on its own Trail child. It is returned so the caller can
            // list it among the parts to detach or stop at the end.
            return Child(parent, "Trail", Vector3.zero).AddComponent<ParticleSystem>();
        }

        static OriginsStaff Staff(StaffElement element, bool upgraded)
        {
            // For example, Fire upgraded gives "FireStaffUpgraded", and the muzzle flash below is
            // then named "FireStaffUpgradedFlash".
            string name = element + (upgraded ? "StaffUpgraded" : "Staff");
            GameObject go = Child(null, name, Vector3.zero);
            // The kinematic Rigidbody on the staff's root keeps physics from moving it.
            // FVRPhysicalObject.Awake takes this body as RootRigidbody.
            go.AddComponent<Rigidbody>().isKinematic = true;
            var staff = go.AddComponent<OriginsStaff>();
            staff.Element = element;
            // The muzzle sits 0.1 past the head along local z, at the staff's front end.
            staff.MuzzlePos = Child(go, "Muzzle", new Vector3(0f, 0f, 1.1f)).transform;
            staff.PoseOverride = Child(go, "Pose", Vector3.zero).transform;
            GameObject crystal = Child(go, "Crystal", new Vector3(0f, 0f, 0.2f));
            staff.GlowRenderers = new[] { crystal.AddComponent<Renderer>() };
            staff.CrystalLight = crystal.AddComponent<Light>();
            GameObject head = Child(go, "Head", new Vector3(0f, 0f, 1f));
            staff.HeadGlowRenderers = new[] { head.AddComponent<Renderer>() };
            staff.HeadLight = head.AddComponent<Light>();
            staff.MuzzleFlashPrefab = Effect(name + "Flash", 0.1f);
            staff.AudEvent_Shot = Sound("shot");
            staff.AudEvent_ShotRear = Sound("shot_rear");
            staff.AudEvent_Flux = Sound("flux");
            staff.AudEvent_DryFire = Sound("dry_fire");
            staff.AudEvent_Recharged = Sound("recharged");
            staff.AudEvent_Handle = Sound("handle");

            // The lever with its reload rig: a tube that slides back and a ring that spins.
            GameObject lever = Child(go, "Lever", new Vector3(0f, -0.04f, 0.3f));
            staff.Lever = lever.AddComponent<StaffLever>();
            // Lever and staff point at each other: the staff holds its lever, and the lever holds
            // its staff.
            staff.Lever.Staff = staff;
            staff.Lever.AudEvent_Unlock = Sound("lever_unlock");
            staff.Lever.AudEvent_Lock = Sound("lever_lock");
            staff.Lever.AudEvent_Cue1 = Sound("reload_cue1");
            staff.Lever.AudEvent_Cue2 = Sound("reload_cue2");
            staff.Lever.AudEvent_Cue3 = Sound("reload_cue3");
            staff.Lever.AudEvent_Cue4 = Sound("reload_cue4");
            // The rig is built under the lever, so it moves with it.
            staff.Lever.Rig = Rig(lever);

            // The grip sits 0.4 behind the root along local z. The host's GrabGrip puts the left
            // hand 0.4 behind the right along the aim to meet it.
            GameObject grip = Child(go, "SupportGrip", new Vector3(0f, 0f, -0.4f));
            staff.Support = grip.AddComponent<StaffSupportGrip>();
            staff.Support.Staff = staff;

            // A staff gets either projectiles (fire, lightning) or a cone shot (ice, wind), never
            // both. Only fire sets ProjectilesPerShot and ProjectileSpeed; lightning keeps
            // OriginsStaff's own values for them.
            switch (element)
            {
                case StaffElement.Fire:
                    staff.ProjectilesPerShot = 3;
                    staff.ProjectileSpeed = 30.48f;
                    staff.ProjectilePrefab = Ball(element, upgraded);
                    break;
                case StaffElement.Lightning:
                    staff.ProjectilePrefab = Ball(element, upgraded);
                    break;
                default:
                    staff.ConeShotPrefab = Cone(element, upgraded);
                    break;
            }
            // Plain staffs stop here, with no charge shot, no blades and no melee.
            if (!upgraded) return staff;

            staff.ChargeShot = true;
            // Index 0 holds the level-2 shot and index 1 the level-3 one.
            staff.ChargedShots = new[] { Charged(element, 2), Charged(element, 3) };
            staff.ChargeLoop = Child(go, "ChargeLoop", Vector3.zero).AddComponent<AudioSource>();
            staff.ChargeParticles = Child(go, "ChargeParticles", new Vector3(0f, 0f, 1f)).AddComponent<ParticleSystem>();
            staff.AudEvent_Charge1 = Sound("charge1");
            staff.AudEvent_Charge2 = Sound("charge2");
            staff.AudEvent_Charge3 = Sound("charge3");
            // Two blades on the tip, each pointing forward and out to its side.
            staff.MP.IsMeleeWeapon = true;
            var blades = new List<Collider>();
            var directions = new List<Transform>();
            // Side -1 builds the left blade at x -0.08 and turns its stab direction 20 degrees to
            // the left; side 1 mirrors this on the right. Each box is 0.2 long along z and centred
            // at 1.15, so it spans 1.05 to 1.25 around the muzzle.
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject blade = Child(go, side < 0f ? "BladeLeft" : "BladeRight", new Vector3(0.08f * side, 0f, 1.15f));
                var box = blade.AddComponent<BoxCollider>();
                box.size = new Vector3(0.04f, 0.04f, 0.2f);
                blades.Add(box);
                GameObject dir = Child(blade, "StabDirection", Vector3.zero);
                dir.transform.localRotation = Quaternion.Euler(0f, 20f * side, 0f);
                directions.Add(dir.transform);
            }
            // Both arrays are filled in the same loop, so KnifeColliders[i] and
            // KnifeStabDirections[i] always belong to the same blade.
            staff.KnifeColliders = blades.ToArray();
            staff.KnifeStabDirections = directions.ToArray();
            return staff;
        }

        // BO2's reload at 30 fps: the tube slides back from frame 12 to 16 and home from 50 to 57;
        // the ring spins once from frame 16 to 45.
        static StaffReloadRig Rig(GameObject lever)
        {
            var rig = Child(lever, "Rig", Vector3.zero).AddComponent<StaffReloadRig>();
            // Bone 0 is the tube, which moves but doesn't turn. Bone 1 is the ring, which turns
            // but doesn't move. BindPositions and the two Has arrays follow the same order, and
            // the ring's bind position matches its local 0.05.
            rig.Bones = new[] { Child(rig.gameObject, "Tube", Vector3.zero).transform, Child(rig.gameObject, "Ring", new Vector3(0f, 0f, 0.05f)).transform };
            rig.BindPositions = new[] { Vector3.zero, new Vector3(0f, 0f, 0.05f) };
            rig.HasPosition = new[] { true, false };
            rig.HasRotation = new[] { false, true };
            // There is one key per frame, from 0 through the rig's own LastFrame. The flat arrays
            // hold all of bone 0's keys first, then bone 1's, so bone b at frame f sits at index b
            // * keys + f.
            int keys = rig.LastFrame + 1;
            rig.PositionOffsets = new Vector3[keys * 2];
            rig.Rotations = new Quaternion[keys * 2];
            for (int f = 0; f < keys; f++)
            {
                // The tube's back value rises from 0 at frame 12 to 1 at frame 16; at frame 14 it
                // is 0.5, giving z = -0.025. It stays 1 through frame 49 because InverseLerp
                // clamps, falls to 0 between frames 50 and 57, and stays 0 after that. The unused
                // tracks are filled with zero offsets and identity rotations.
                float back = f < 50 ? Mathf.InverseLerp(12f, 16f, f) : 1f - Mathf.InverseLerp(50f, 57f, f);
                rig.PositionOffsets[f] = new Vector3(0f, 0f, -0.05f * back);
                rig.PositionOffsets[keys + f] = Vector3.zero;
                rig.Rotations[f] = Quaternion.identity;
                // The ring's angle runs from 0 to 360 degrees between frames 16 and 45. At frame
                // 30 it is 360 × 14 / 29, about 173.8 degrees. A full turn equals the identity
                // rotation, so the ring ends where it started.
                rig.Rotations[keys + f] = Quaternion.Euler(0f, 0f, 360f * Mathf.InverseLerp(16f, 45f, f));
            }
            return rig;
        }

        // Fire and lightning balls.
        static StaffProjectile Ball(StaffElement element, bool upgraded)
        {
            GameObject go = Child(null, element + "Ball", Vector3.zero);
            var p = go.AddComponent<StaffProjectile>();
            p.Element = element;
            // The ball hits world blocks, sosig links and bit 0 (Unity's Default layer), but only
            // World blocks it.
            p.HitMask = World | Agents | 1;
            p.BlockerMask = World;
            p.ImpactPrefab = Effect(element + "Impact", 1f);
            p.AudEvent_Impact = Sound(element.ToString().ToLowerInvariant() + "_impact");
            p.DetachOnImpact = new[] { Trail(go) };
            // Only lightning balls get a target effect and BO2 figures; fire balls keep
            // StaffProjectile's defaults. Direct and inner are equal at both levels (2050 plain,
            // 3300 upgraded), and outer is 300 lower at each.
            if (element == StaffElement.Lightning)
            {
                p.TargetEffectPrefab = Effect("LightningZap", 0.5f, true);
                p.Bo2Direct = upgraded ? 3300f : 2050f;
                p.Bo2Inner = upgraded ? 3300f : 2050f;
                p.Bo2Outer = upgraded ? 3000f : 1750f;
            }
            return p;
        }

        // Ice shards and the ball of wind.
        static StaffConeShot Cone(StaffElement element, bool upgraded)
        {
            bool ice = element == StaffElement.Ice;
            var cone = Child(null, element + "ConeShot", Vector3.zero).AddComponent<StaffConeShot>();
            cone.Element = element;
            cone.BlockerMask = World;
            cone.Range = ice ? 15.24f : 10.16f;
            // Ice keeps 25 degrees at both levels, while wind widens from 45 to 60 degrees when
            // upgraded. Damage depends only on the upgrade and is the same for both elements.
            cone.HalfAngle = ice ? 25f : upgraded ? 60f : 45f;
            cone.MaxTargets = ice ? 3 : 12;
            cone.Bo2Damage = upgraded ? 3300f : 2050f;
            cone.BoltSpeed = ice ? 50.8f : 38.1f;
            // The shard or wind ball gets no ending of its own, so Bolt gives it separate impact
            // and end effects. Its lifetime is 0.3 s, against 1 s for the charged bolts.
            cone.BoltPrefab = Bolt(ice ? "IceShard" : "WindBall", ice ? 720f : 360f, 0.3f, null);
            if (ice)
            {
                // The spray figures and the icicle, frost and shatter effects are set only for
                // ice; wind keeps StaffConeShot's defaults for them.
                cone.SprayCount = 5;
                cone.SprayDegrees = 6f;
                cone.IciclePrefab = Effect("Icicle", 3f);
                cone.FrostPrefab = Effect("Frost", 2.5f);
                cone.ShatterPrefab = Effect("Shatter", 1f);
            }
            else
            {
                // This is set on the bolt the cone already holds, so only the wind ball gets a
                // NearRadius of 1.
                cone.BoltPrefab.NearRadius = 1f;
                cone.GustPrefab = Effect("Gust", 1f, true);
            }
            return cone;
        }

        static StaffBolt Bolt(string name, float spin, float lifetime, GameObject ending)
        {
            GameObject go = Child(null, name, Vector3.zero);
            var bolt = go.AddComponent<StaffBolt>();
            bolt.Spin = spin;
            bolt.Lifetime = lifetime;
            bolt.BlockerMask = World;
            // With ending null, each bolt gets its own new impact and end effects. With an ending
            // given, that one object goes into both fields, so a charged bolt's blizzard or
            // whirlwind is both its impact and its end prefab.
            bolt.ImpactPrefab = ending ?? Effect(name + "Impact", 1f);
            bolt.EndPrefab = ending ?? Effect(name + "End", 1f);
            bolt.DetachOnEnd = new[] { Trail(go) };
            return bolt;
        }

        static StaffChargedShot Charged(StaffElement element, int level)
        {
            // Staff only builds levels 2 and 3. Any level other than 3 takes the level-2 figures.
            bool l3 = level == 3;
            var shot = Child(null, element + "Charged" + level, Vector3.zero).AddComponent<StaffChargedShot>();
            shot.Element = element;
            shot.Level = level;
            shot.BlockerMask = World;
            switch (element)
            {
                case StaffElement.Fire:
                    // This gives one extra grenade at level 2 and two at level 3.
                    shot.ExtraGrenades = level - 1;
                    shot.GrenadePrefab = Grenade(l3);
                    break;
                case StaffElement.Ice:
                    shot.BoltSpeed = 50.8f;
                    // Ice and wind pass their field in as the bolt's ending.
                    shot.BoltPrefab = Bolt("BlizzardBolt" + level, 720f, 1f, Blizzard(l3));
                    break;
                case StaffElement.Wind:
                    shot.BoltSpeed = 38.1f;
                    shot.BoltPrefab = Bolt("WhirlwindBolt" + level, 360f, 1f, Whirlwind(l3));
                    break;
                case StaffElement.Lightning:
                    // The orb range is 20.32 at level 2 and 30.48 at level 3.
                    shot.OrbRange = l3 ? 30.48f : 20.32f;
                    shot.OrbPrefab = Orb(l3);
                    break;
            }
            return shot;
        }

        static StaffFireGrenade Grenade(bool l3)
        {
            GameObject go = Child(null, "FireGrenade", Vector3.zero);
            var g = go.AddComponent<StaffFireGrenade>();
            g.BlockerMask = World;
            g.ExplosionPrefab = Effect("FireExplosion", 1.5f);
            g.DetachOnEnd = new[] { Trail(go) };
            // The pool is a prefab of its own, placed at the root rather than under the grenade,
            // and is handed over through PoolPrefab.
            GameObject poolGo = Child(null, "FirePool", Vector3.zero);
            var pool = poolGo.AddComponent<StaffFirePool>();
            pool.BlockerMask = World;
            // Level 3 enlarges the pool from 2.03 to 2.54 and raises both its damage and its burn
            // per second.
            pool.Radius = l3 ? 2.54f : 2.03f;
            pool.Bo2Damage = l3 ? 20000f : 11500f;
            pool.Bo2BurnPerSecond = l3 ? 450f : 300f;
            pool.BodyFlamesPrefab = Effect("BodyFlames", 8f);
            pool.FinalBurstPrefab = Effect("FireBurst", 1f);
            pool.PoolLight = poolGo.AddComponent<Light>();
            pool.Loop = poolGo.AddComponent<AudioSource>();
            pool.StopOnEnd = new[] { Trail(poolGo) };
            g.PoolPrefab = pool;
            return g;
        }

        static GameObject Blizzard(bool l3)
        {
            // Blizzard returns the GameObject rather than the component, because Bolt takes it as
            // the ending prefab.
            GameObject go = Child(null, "Blizzard", Vector3.zero);
            var b = go.AddComponent<StaffBlizzard>();
            b.Duration = l3 ? 9f : 6f;
            b.IciclePrefab = Effect("Icicle", 3f);
            b.FrostPrefab = Effect("Frost", 2.5f);
            b.ShatterPrefab = Effect("Shatter", 1f);
            b.Loop = go.AddComponent<AudioSource>();
            b.StormLight = go.AddComponent<Light>();
            b.StopOnEnd = new[] { Trail(go) };
            return go;
        }

        static GameObject Whirlwind(bool l3)
        {
            GameObject go = Child(null, "Whirlwind", Vector3.zero);
            var w = go.AddComponent<StaffWhirlwind>();
            w.BlockerMask = World;
            w.Duration = l3 ? 10.5f : 7f;
            w.DragSpeed = l3 ? 1.5875f : 1.27f;
            w.GustPrefab = Effect("Gust", 1f, true);
            w.Loop = go.AddComponent<AudioSource>();
            w.StopOnEnd = new[] { Trail(go) };
            // This StaffSpin keeps the component's default speed; only Effect sets a speed.
            go.AddComponent<StaffSpin>();
            return go;
        }

        static StaffLightningOrb Orb(bool l3)
        {
            GameObject go = Child(null, "LightningOrb", Vector3.zero);
            var o = go.AddComponent<StaffLightningOrb>();
            o.BlockerMask = World;
            // The orb reaches 3.81 at level 2 and 6.35 at level 3, with 2500 or 3500 BO2 damage
            // per pulse.
            o.Range = l3 ? 6.35f : 3.81f;
            o.Bo2DamagePerPulse = l3 ? 3500f : 2500f;
            o.ZapPrefab = Effect("LightningZap", 0.5f, true);
            o.EndPrefab = Effect("OrbBurst", 1f);
            o.ArcMaterial = new Material { name = "LightningArc" };
            o.Loop = go.AddComponent<AudioSource>();
            o.StopOnEnd = new[] { Trail(go) };
            go.AddComponent<Light>();
            return o;
        }
    }
}
