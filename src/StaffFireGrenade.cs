using FistVR;
using UnityEngine;

namespace OriginsStaffs {

	/// The fire staff's grenade: it flies under gravity, bounces off living sosigs until it sticks,
	/// then blows and leaves a pool of fire.
	public class StaffFireGrenade : MonoBehaviour {
		public LayerMask BlockerMask;

		[Tooltip("BO2 g_gravity: 800 in/s^2.")]
		public float Gravity = 20.32f;
		public float ArmTime = 0.5f;
		public float Fuse = 10f;
		public float CastRadius = 0.08f;

		public GameObject ExplosionPrefab;
		public StaffFirePool PoolPrefab;

		/// Emitters detached from the blown grenade, finishing their trail and fading out on their own.
		/// A trail rides the parent's transform, so cutting it away lets it end instead of
		/// vanishing with the grenade.
		public ParticleSystem[] DetachOnEnd;

		Vector3 m_velocity;
		Vector3 m_normal = Vector3.up;
		float m_age;
		bool m_stuck;
		bool m_done;

		public void Launch(Vector3 velocity) {
			m_velocity = velocity;
		}

		void Update() {
			if (m_done) return;
			float dt = Time.deltaTime;
			m_age += dt;

			// The grenade blows once it has stuck and ArmTime has passed since the throw,
			// or when the fuse runs out, stuck or not.
			if ((m_stuck && m_age >= ArmTime) || m_age >= Fuse) {
				Explode();
				return;
			}

			if (m_stuck) return;

			m_velocity += Vector3.down * Gravity * dt;

			Vector3 step = m_velocity * dt;
			float dist = step.magnitude;
			if (dist <= 0f) return;

			// Blockers and the bodies of the living, so a grenade thrown at a sosig bounces off it.
			int mask = BlockerMask | StaffDamage.AgentBodyMask;
			// SphereCastAll returns hits in no particular order, so the loop below picks the
			// nearest itself.
			RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, step / dist, dist, mask, QueryTriggerInteraction.Ignore);

			// Take the nearest blocker or living sosig
			RaycastHit nearest = default(RaycastHit);
			bool found = false;
			bool bounce = false;
			for (int i = 0; i < hits.Length; i++) {
				if (found && hits[i].distance >= nearest.distance) continue;

				// Dead sosigs are passed through, living ones count
				bool floor = (1 << hits[i].collider.gameObject.layer & BlockerMask) != 0;
				if (!floor) {
					SosigLink link = StaffDamage.FindLink(hits[i].collider);
					if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) continue;
				}

				nearest = hits[i];
				found = true;
				bounce = !floor;
			}

			if (!found) {
				transform.position += step;
				if (m_velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(m_velocity);
				return;
			}

			// Unity reports a zero point and normal for colliders the sphere already overlaps when
			// the sweep starts. The fallbacks use the cast position and the reverse of the step.
			Vector3 point = nearest.point != Vector3.zero ? nearest.point : (transform.position + step / dist * nearest.distance);
			Vector3 normal = nearest.normal != Vector3.zero ? nearest.normal : -step / dist;

			// Sosigs bounce the grenade, blockers hold it where it lands
			if (bounce) {
				// The grenade is lifted off by more than its radius so the next sweep starts clear
				// of the body. The reflected velocity keeps 30% of its speed.
				transform.position = point + normal * (CastRadius + 0.02f);
				m_velocity = Vector3.Reflect(m_velocity, normal) * 0.3f;
			} else {
				transform.position = point + normal * 0.05f;
				// m_normal later orients the explosion.
				m_normal = normal;
				m_stuck = true;
				m_velocity = Vector3.zero;
			}
		}

		void Explode() {
			// Set first so Update does nothing more before the Destroy takes effect.
			m_done = true;
			Vector3 pos = transform.position;
			Quaternion rot = Quaternion.LookRotation(m_normal);

			if (ExplosionPrefab != null) Instantiate(ExplosionPrefab, pos, rot);
			if (PoolPrefab != null) Instantiate(PoolPrefab.gameObject, pos, Quaternion.identity);

			// Sosigs hear the blast
			GM.CurrentSceneSettings.PingReceivers(pos);

			// Let the trails run out on their own
			if (DetachOnEnd != null) {
				for (int i = 0; i < DetachOnEnd.Length; i++) {
					ParticleSystem ps = DetachOnEnd[i];
					if (ps == null) continue;
					ps.transform.SetParent(null, true);
					ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
					// Each trail gets 2 s after it stops emitting before its object is removed.
					Destroy(ps.gameObject, 2f);
				}
			}
			Destroy(gameObject);
		}
	}
}
