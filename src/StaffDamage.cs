using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs {

	public static class StaffDamage {
		static int s_agentMask;
		/// Sosig hit colliders, a fallback for single-link agents
		public static int AgentMask {
			get {
				// 0 marks the mask as not yet built. The built value always has bit 0 set, so it
				// is never 0 again. If no layer is named AgentBody, layer 20 is used instead.
				if (s_agentMask == 0) {
					int agentBody = LayerMask.NameToLayer("AgentBody");
					s_agentMask = (agentBody < 0 ? (1 << 20) : (1 << agentBody)) | (1 << 0);
				}
				return s_agentMask;
			}
		}

		/// Sosig damage colliders sit on the AgentBody layer, agent capsules on Default, so this is what a
		/// damage probe hits and everything else passes through
		public static int AgentBodyMask {
			// AgentMask with layer 0 taken out.
			get { return AgentMask & ~(1 << 0); }
		}

		/// Finds the component that damages, on the object or anything attached below it
		public static IFVRDamageable FindDamageable(Collider col) {
			var d = col.gameObject.GetComponent(typeof(IFVRDamageable)) as IFVRDamageable;
			if (d == null && col.attachedRigidbody != null) {
				d = col.attachedRigidbody.gameObject.GetComponent(typeof(IFVRDamageable)) as IFVRDamageable;
			}
			return d;
		}

		/// Finds the sosig collider hit, whose parent carries the link that does the damage
		public static SosigLink FindLink(Collider col) {
			var l = col.GetComponent<SosigLink>();
			if (l == null && col.attachedRigidbody != null) l = col.attachedRigidbody.GetComponent<SosigLink>();
			return l;
		}

		/// Gets every live sosig in range, with the link nearest the centre: sosigs are many colliders.
		public static Dictionary<Sosig, SosigLink> SosigsNear(Vector3 centre, float range) {
			var result = new Dictionary<Sosig, SosigLink>();
			var nearest = new Dictionary<Sosig, float>();

			// Triggers are ignored. One sosig yields many colliders, so only the link nearest the
			// centre is kept for each sosig. The dictionary has no order, so callers sort it.
			foreach (Collider col in Physics.OverlapSphere(centre, range, AgentMask, QueryTriggerInteraction.Ignore)) {
				SosigLink link = FindLink(col);
				if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) continue;

				float d = (link.transform.position - centre).sqrMagnitude;
				if (!nearest.TryGetValue(link.S, out float best) || d < best) {
					nearest[link.S] = d;
					result[link.S] = link;
				}
			}

			return result;
		}

		/// The sosig's torso link
		public static SosigLink Torso(Sosig s) {
			SosigLink fallback = null;
			// The first non-null link stands in when there is no torso. The result is null only
			// when there are no links or every link is null.
			for (int i = 0; i < s.Links.Count; i++) {
				SosigLink l = s.Links[i];
				if (l == null) continue;
				if (l.BodyPart == SosigLink.SosigBodyPart.Torso) return l;
				if (fallback == null) fallback = l;
			}
			return fallback;
		}

		/// Whether this hit takes the link past its break threshold. Sosigs break in one hit, it is the
		/// same calculation the game uses.
		public static bool WouldKill(Sosig s, float bo2Damage) {
			// Invulnerable sosigs never count as killed. A sosig with no usable link counts as
			// killed.
			if (s.IsInvuln) return false;
			SosigLink torso = Torso(s);
			if (torso == null) return true;

			// Example: 2050 base gives 2050 * 1.6 = 3280 blunt, and 3280 * 0.032 = 104.96, clamped
			// to 100. With every multiplier at 1 that meets any ratio up to 1.
			float blunt = bo2Damage * Bo2ToBlunt * s.DamMult_Projectile;
			if (s.AppliesDamageResistToIntegrityLoss) blunt *= s.DamMult_Blunt;
			float loss = Mathf.Clamp(blunt * 0.032f * torso.DamMult, 0f, 100f);

			return loss >= torso.GetIntegrityRatio() * 100f;
		}

		/// Kills the sosig outright
		public static void Kill(Sosig s, int iff) {
			s.SetLastIFFDamageSource(iff);
			s.KillSosig();
		}

		/// A hit that wounds without killing: what survivors take, on the torso (wind).
		public static void Hurt(Sosig s, float bo2Damage, Vector3 dir, int iff, Vector3 source) {
			SosigLink torso = Torso(s);
			if (torso == null) return;

			var d = Make(Damage.DamageClass.Projectile, torso.transform.position, dir, iff, source);
			d.Dam_Blunt = bo2Damage * Bo2ToBlunt;
			Totals(d);
			torso.Damage(d);
		}

		/// Kills the sosig and blows its limbs off
		public static void Gib(Sosig s, int iff, Damage.DamageClass cls) {
			Kill(s, iff);
			// The sosig is killed before any of its links are blown.
			for (int i = 0; i < s.Links.Count; i++) {
				if (s.Links[i] != null) s.Links[i].LinkExplodes(cls);
			}
		}

		public static List<KeyValuePair<Sosig, SosigLink>> SosigsNearSorted(Vector3 centre, float range) {
			var list = new List<KeyValuePair<Sosig, SosigLink>>(SosigsNear(centre, range));
			list.Sort((a, b) => (a.Value.transform.position - centre).sqrMagnitude.CompareTo((b.Value.transform.position - centre).sqrMagnitude));
			return list;
		}

		/// Horizontal direction from one point to another, with a fallback
		public static Vector3 Away(Vector3 from, Vector3 at, Vector3 fallback) {
			Vector3 d = at - from; d.y = 0f;
			return d.sqrMagnitude > 0.0001f ? d.normalized : fallback;
		}


		/// Throws a sosig's limbs, what the game does when a staff's shot kills it
		public static void Launch(Sosig s, Vector3 velocity) {
			for (int i = 0; i < s.Links.Count; i++) {
				SosigLink link = s.Links[i];
				if (link != null && link.R != null)
					link.R.AddForce(velocity, ForceMode.VelocityChange);
			}
		}

		/// Whether anything between a bolt and its target stops it: a bolt, like a shot, cannot
		/// pass through walls. Only the blocker layers count, so the target itself is never in the way.
		public static bool Blocked(Vector3 from, Vector3 to, int blockerMask) {
			Vector3 delta = to - from;
			float dist = delta.magnitude;
			// Endpoints within 1 cm are never blocked, and the early return keeps dist from being
			// zero in the division below.
			if (dist <= 0.01f) return false;
			return Physics.Raycast(from, delta / dist, dist, blockerMask, QueryTriggerInteraction.Ignore);
		}

		// ------------------------------------------------------------------

		/// BO2 damage * 1.6 is the equivalent blunt impact in the game's sosig currency
		public const float Bo2ToBlunt = 1.6f;

		/// Builds a damage event in the sosig currency the game's consumers understand
		public static Damage Make(Damage.DamageClass cls, Vector3 point, Vector3 dir, int iff, Vector3 source) {
			var d = new Damage();
			d.Class = cls;
			d.point = point;
			// The hit normal faces back along the strike.
			d.hitNormal = -dir;
			d.strikeDir = dir;
			d.damageSize = 0.1f;
			d.Source_IFF = iff;
			d.Source_Point = source;
			return d;
		}

		/// Keeps the total fields consistent with the components that were set
		public static void Totals(Damage d) {
			// Example: after Hurt sets only Dam_Blunt = 3280, TotalKinetic becomes 3280 and
			// TotalEnergetic 0.
			d.Dam_TotalKinetic = d.Dam_Blunt + d.Dam_Piercing + d.Dam_Cutting;
			d.Dam_TotalEnergetic = d.Dam_Thermal + d.Dam_Chilling + d.Dam_EMP;
		}

		/// Spawns an effect at a point, optionally parented to something that moves with it
		public static GameObject SpawnOn(GameObject prefab, Transform target, Vector3 point) {
			if (prefab == null) return null;
			var go = Object.Instantiate(prefab, point, target == null ? Quaternion.identity : target.rotation);
			// The effect keeps its world position when it is parented.
			if (target != null) go.transform.SetParent(target, true);
			return go;
		}

	}
}
