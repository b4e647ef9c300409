using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using UnityEngine;

namespace OriginsStaffs {

	/// Origins wind and ice fire as a cone, not a bullet: they search for targets around the staff
	/// and freeze or gust them. Wind is BO2's hurricane: a ball of wind that flies the way the staff aims,
	/// kills sosigs it sweeps over and knocks down and stuns those it does not kill.
	/// Ice sprays shards, each aimed one flying at a target in the cone; up to MaxTargets sosigs
	/// are frozen when their shard arrives.
	public class StaffConeShot : MonoBehaviour {
		public StaffElement Element = StaffElement.Ice;
		public LayerMask BlockerMask;

		[Header("BO2 targeting")]
		[Tooltip("Metres (ice 600 in, wind 400 in).")]
		public float Range = 15.24f;
		[Tooltip("Degrees either side of the aim (ice 25, wind 45, upgraded wind 60).")]
		public float HalfAngle = 25f;
		[Tooltip("Ice: sosigs frozen per shot (BO2: 3 searches). Wind: closest sosigs considered (BO2: 12).")]
		public int MaxTargets = 3;
		[Tooltip("BO2 damage per target (2050 base, 3300 upgraded).")]
		public float Bo2Damage = 2050f;
		public bool NeedsLineOfSight = true;
		[Tooltip("Off: no target search, only what the bolts touch is hit.")]
		public bool UsesCone = true;

		[Tooltip("Metres per second (BO2 projectileSpeed: ice 2000 in/s, wind 1500 in/s).")]
		public float BoltSpeed = 50.8f;
		[Header("Bolts")]
		public StaffBolt BoltPrefab;
		[Tooltip("Ice: shards in the spray, aimed ones included.")]
		public int SprayCount = 1;
		public float SprayDegrees = 0f;

		[Header("Wind")]
		[Tooltip("BO2 launches killed zombies at 300 in/s away from the player, lifted 5-35% of that.")]
		public float LaunchSpeed = 7.62f;
		public Vector2 LaunchLift = new Vector2(0.05f, 0.35f);
		[Tooltip("Survivors play BO2's electric stun (zm_electric_stun) for about this long.")]
		public float StunTime = 1.5f;
		[Tooltip("Sosigs the ball of wind blows on but does not kill are knocked down and pushed away this fast (not BO2).")]
		public float SurvivorPush = 4.5f;

		[Header("Ice")]
		public GameObject IciclePrefab;
		public GameObject FrostPrefab;
		public GameObject ShatterPrefab;

		public GameObject GustPrefab;

		readonly HashSet<Sosig> m_hit = new HashSet<Sosig>();
		Vector3 m_origin, m_forward;
		string m_name;
		int m_iff;

		/// <summary>
		/// Origin, aim and name are captured here, so shards and gusts that land later still
		/// measure from where the shot was fired, even if the staff has moved since.
		/// </summary>
		public void Fire(int iff) {
			m_origin = transform.position;
			m_forward = transform.forward;
			m_name = name;
			m_iff = iff;

			// Nearest first: FireIce and FireWind both rely on this order to pick the closest
			// sosigs. With the cone off the list stays empty, so only bolt contacts count.
			var near = UsesCone
				? StaffDamage.SosigsNear(m_origin, Range).OrderBy(p => (p.Value.transform.position - m_origin).sqrMagnitude).ToList()
				: new List<KeyValuePair<Sosig, SosigLink>>();

			int hit = Element == StaffElement.Ice ? FireIce(m_forward, near) : FireWind(m_forward, near);

			if (UsesCone) Debug.Log("[OriginsStaffs] " + m_name + ": " + near.Count + " sosig(s) within " + Range.ToString("0.0") + " m, " + hit + " in the cone");
		}

		/// <summary>
		/// Within 1 cm (sqrMagnitude 0.0001) the offset is too short to give an angle, so such a
		/// point counts as inside the cone.
		/// </summary>
		bool InCone(Vector3 forward, Vector3 point) {
			Vector3 to = point - m_origin;
			return to.sqrMagnitude < 0.0001f || Vector3.Angle(forward, to) <= HalfAngle;
		}

		// ------------------------------------------------------------------
		// Ice: shards, the aimed ones at targets in the cone.

		int FireIce(Vector3 forward, List<KeyValuePair<Sosig, SosigLink>> near) {
			int aimed = 0;

			// Each pass takes the nearest sosig that qualifies and then stops, so at most
			// MaxTargets are aimed at, closest first. m_hit keeps one sosig from being taken by
			// two passes.
			for (int i = 0; i < MaxTargets; i++) {
				foreach (var pair in near) {
					Sosig s = pair.Key;
					if (m_hit.Contains(s) || StaffFreeze.IsOnIce(s)) continue;

					// An icicle goes into the torso — that is BO2's freeze point. Fallback is the nearest link.
					SosigLink torso = StaffDamage.Torso(s) ?? pair.Value;
					if (!InCone(forward, torso.transform.position)) continue;

					// Line of sight is checked to a random link
					SosigLink aimAt = s.Links[Random.Range(0, s.Links.Count)];
					if (aimAt == null) aimAt = torso;
					if (NeedsLineOfSight && StaffDamage.Blocked(m_origin, aimAt.transform.position, BlockerMask)) continue;

					m_hit.Add(s);
					aimed++;
					// The freeze waits for distance over speed: a target 10 m away at 50.8 m/s
					// freezes after about 0.2 s.
					Vector3 at = torso.transform.position;
					SpawnBolt(at - m_origin, at);
					// the shard has to fly before it can freeze
					StartCoroutine(FreezeOnArrival(s, Vector3.Distance(m_origin, at) / BoltSpeed));
					break;
				}
			}

			// Aimed shards count towards SprayCount, and only the rest are spread at random. None
			// are spread once aimed reaches SprayCount. insideUnitCircle keeps each jitter within
			// SprayDegrees of pitch and yaw.
			for (int i = aimed; i < SprayCount; i++) {
				Vector2 jitter = Random.insideUnitCircle * SprayDegrees;
				SpawnBolt(Quaternion.LookRotation(forward) * Quaternion.Euler(jitter.x, jitter.y, 0f) * Vector3.forward, null);
			}

			return aimed;
		}

		IEnumerator FreezeOnArrival(Sosig s, float delay) {
			yield return new WaitForSeconds(delay);
			Freeze(s);
		}

		/// <summary>
		/// The sosig may have been destroyed while the shard flew, hence the null check.
		/// </summary>
		void Freeze(Sosig s) {
			if (s != null) StaffFreeze.Apply(s, Bo2Damage, m_iff, m_origin, IciclePrefab, FrostPrefab, ShatterPrefab);
		}


		/// A bolt touched a sosig. One already targeted is frozen again, a new one counts against MaxTargets
		void OnShardHit(SosigLink link) {
			Sosig s = link.S;
			if (m_hit.Contains(s)) {
				Freeze(s);
				return;
			}
			// The cap counts the aimed targets too, so contacts can only fill the slots the aimed
			// shards left.
			if (m_hit.Count >= MaxTargets || StaffFreeze.IsOnIce(s)) return;

			m_hit.Add(s);
			Freeze(s);
		}


		// ------------------------------------------------------------------
		// Wind: the ball flies the way the staff aims, targets in the cone are gusted when it reaches them.

		int FireWind(Vector3 forward, List<KeyValuePair<Sosig, SosigLink>> near) {
			// BO2 spawns the ball of wind even with no target near, flying the way the player aims.
			SpawnBolt(forward, null);

			int found = 0;
			// Only the MaxTargets nearest are taken before the cone and sight checks, so sosigs
			// outside the cone or blocked still use up slots.
			foreach (var pair in near.Take(MaxTargets)) {
				// the torso, not whatever part happens to be in the collider the search touched
				SosigLink link = StaffDamage.Torso(pair.Key) ?? pair.Value;
				Vector3 at = link.transform.position;
				if (!InCone(forward, at)) continue;
				if (NeedsLineOfSight && StaffDamage.Blocked(m_origin, at, BlockerMask)) continue;

				found++;
				StartCoroutine(GustOnArrival(pair.Key, Vector3.Distance(m_origin, at) / BoltSpeed));
			}
			return found;
		}

		IEnumerator GustOnArrival(Sosig s, float delay) {
			yield return new WaitForSeconds(delay);
			Gust(s, false);
		}


		/// The ball touches or passes near a sosig. The effect always goes on the torso.
		void OnBall(SosigLink link) {
			Gust(link.S, true);
		}

		void Gust(Sosig s, bool fromBall) {
			// m_hit.Add fails for a sosig already gusted, so the arrival timer and the ball
			// together affect each sosig at most once.
			if (s == null || s.BodyState == Sosig.SosigBodyState.Dead || !m_hit.Add(s)) return;

			SosigLink torso = StaffDamage.Torso(s);
			if (torso == null) return;
			Vector3 point = torso.transform.position;

			StaffDamage.SpawnOn(GustPrefab, null, point);

			Vector3 line = point - m_origin; line.y = 0f;
			// The push is horizontal, away from the shot origin. A sosig straight above or below
			// the origin is pushed along the aim instead.
			Vector3 away = line.sqrMagnitude > 0.0001f ? line.normalized : m_forward;

			bool kill = StaffDamage.WouldKill(s, Bo2Damage);

			if (kill) {
				// BO2 "killed": flung at LaunchSpeed, lifted by LaunchLift
				StaffDamage.Kill(s, m_iff);
				// Example: a lift of 0.2 gives 7.62 m/s outward and 1.52 m/s upward.
				StaffDamage.Launch(s, (away + Vector3.up * Random.Range(LaunchLift.x, LaunchLift.y)) * LaunchSpeed);
			} else {
				// Survivors take the damage as a blunt hit on the torso and are stunned.
				StaffDamage.Hurt(s, Bo2Damage, away, m_iff, m_origin);
				// Only the ball's own contact knocks a survivor down. The timed arrival only hurts
				// and stuns.
				if (fromBall) {
					// knocked over and shoved back by the ball
					s.Shudder(1f);
					StaffDamage.Launch(s, (away + Vector3.up * 0.3f) * SurvivorPush);
				}
				s.Stun(StunTime);
			}

			Debug.Log("[OriginsStaffs] " + m_name + ": " + (kill ? "killed and flung " : "stunned ") + s.name + " at " + Vector3.Distance(m_origin, point).ToString("0.0") + " m");
		}

		void SpawnBolt(Vector3 dir, Vector3? target) {
			// Without a prefab, or with a zero direction that has no rotation to face, no bolt is
			// spawned.
			if (BoltPrefab == null || dir.sqrMagnitude < 0.0001f) return;
			var go = Object.Instantiate(BoltPrefab.gameObject, m_origin, Quaternion.LookRotation(dir));
			var bolt = go.GetComponent<StaffBolt>();
			if (Element == StaffElement.Ice) bolt.OnSosigHit = OnShardHit;
			// the ball gusts what it touches and what it passes near
			else {
				bolt.OnSosigHit = OnBall;
				bolt.OnSosigNear = OnBall;
			}
			if (target.HasValue) bolt.LaunchAt(target.Value, BoltSpeed);
			else bolt.Launch(dir.normalized * BoltSpeed);
		}
	}
}
