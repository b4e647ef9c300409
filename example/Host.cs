/*
 * Runs the example. The Host constructor clears the static lists and adds the plug-in, and it
 * refuses to go on unless the plug-in registered the origins_staffs bundle. It then builds the
 * prefabs, a floor, the player's head, two hands and a quickbelt slot. Its methods act for the
 * level and the player (placing sosigs and walls, aiming, grabbing, stowing, pressing), and most
 * commands advance the engine one tick so the staff sees each change. Staff holds the one staff in
 * play and m_aim the last aim, which GrabGrip reuses. Main reads commands from standard input,
 * echoes each real one and passes it to Do for parsing and dispatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FistVR;
using SoldaNex.OriginsStaffs;
using UnityEngine;

namespace OriginsStaffs.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx would, spawns the staffs only from a bundle the
    /// plug-in registered, and plays the level, the player and the two hands.
    /// </summary>
    public class Host
    {
        public readonly FVRViveHand Right, Left;
        public readonly FVRQuickBeltSlot Slot;
        public readonly List<Sosig> Sosigs = new List<Sosig>();
        public OriginsStaff Staff;
        readonly Dictionary<string, OriginsStaff> m_prefabs;
        Vector3 m_aim = Vector3.forward;

        public Host()
        {
            Engine.NewScene();
            // GM.Sosigs and OtherLoader's DirectLoads are static and outlive a scene, so they are
            // emptied first. The fixed seed makes random choices, such as SM.PlayCoreSound's clip,
            // repeat from run to run.
            GM.Sosigs.Clear();
            OtherLoader.OtherLoader.DirectLoads.Clear();
            UnityEngine.Random.InitState(7);
            // Unity runs Awake inside AddComponent on an active object, so anything the plug-in
            // registers there is already in DirectLoads when the check below runs.
            new GameObject("BepInEx").AddComponent<OriginsStaffsPlugin>();
            if (!OtherLoader.OtherLoader.DirectLoads.Any(d => d.Bundles.Contains(Bundle.Name)))
                throw new InvalidOperationException("the plug-in registered no " + Bundle.Name + " bundle");
            m_prefabs = Bundle.Load();

            // The floor is 200 by 200 and 0.2 thick, centred 0.1 down, so its top is at y = 0,
            // where sosigs stand.
            Block("Floor", new Vector3(0f, -0.1f, 0f), new Vector3(200f, 0.2f, 200f));
            var player = new GameObject("Player").AddComponent<FVRPlayerBody>();
            player.Head = new GameObject("Head").transform;
            player.Head.SetParent(player.transform, false);
            player.Head.localPosition = new Vector3(0f, 1.7f, 0f);
            GM.CurrentPlayerBody = player;
            GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
            // The hands start 0.4 apart along z. That is the same gap GrabGrip keeps behind the
            // right hand along the aim, which points forward until Aim changes it.
            Right = Hand("RightHand", new Vector3(0f, 1.25f, 0.3f));
            Left = Hand("LeftHand", new Vector3(0f, 1.25f, -0.1f));
            Slot = new GameObject("QuickbeltSlot").AddComponent<FVRQuickBeltSlot>();
            Slot.transform.position = new Vector3(0.3f, 0.9f, 0f);
        }

        static FVRViveHand Hand(string name, Vector3 at)
        {
            var hand = new GameObject(name).AddComponent<FVRViveHand>();
            hand.transform.position = at;
            return hand;
        }

        public GameObject Block(string name, Vector3 centre, Vector3 size)
        {
            // The Environment layer puts the block in the bundle's World mask, so it blocks shots.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("Environment") };
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // Spawned in the right hand, aimed along the current aim.
        public OriginsStaff Spawn(string key)
        {
            // Only one staff exists at a time, so the previous one is destroyed first. A key
            // missing from m_prefabs throws KeyNotFoundException, which is why Do checks the key
            // before calling.
            if (Staff != null) UnityEngine.Object.Destroy(Staff.gameObject);
            // The copy is made from a template under the bundle's inactive root but gets no
            // parent, so it is active. The tick after the grab lets it run one frame while held.
            GameObject go = UnityEngine.Object.Instantiate(m_prefabs[key].gameObject, Right.transform.position, Right.transform.rotation);
            Staff = go.GetComponent<OriginsStaff>();
            Grab(Right, Staff);
            Engine.Tick();
            return Staff;
        }

        // A sosig standing at (x, 0, z): head, torso and two leg links. A tougher one takes a tenth
        // of the damage.
        public Sosig PlaceSosig(float x, float z, bool tougher = false)
        {
            // Names count from 1, so the third sosig placed is "Sosig 3". The count includes
            // sosigs destroyed since, because the list keeps them.
            var s = new GameObject("Sosig " + (Sosigs.Count + 1)).AddComponent<Sosig>();
            s.transform.position = new Vector3(x, 0f, z);
            // SosigLink.Damage scales every hit by this multiplier, whatever the damage class.
            if (tougher) s.DamMult_Projectile = 0.1f;
            // Index i gives both the body part (0 Head, 1 Torso, 2 UpperLink, 3 LowerLink) and its
            // height, from 1.6 for the head down to 0.4 for the lower link.
            float[] heights = { 1.6f, 1.2f, 0.8f, 0.4f };
            for (int i = 0; i < 4; i++)
            {
                // The AgentBody layer puts the links in the bundle's Agents mask, which shots can
                // hit.
                var go = new GameObject(((SosigLink.SosigBodyPart)i).ToString()) { layer = LayerMask.NameToLayer("AgentBody") };
                go.transform.SetParent(s.transform, false);
                go.transform.localPosition = new Vector3(0f, heights[i], 0f);
                go.AddComponent<SphereCollider>().radius = 0.18f;
                var link = go.AddComponent<SosigLink>();
                link.S = s;
                link.BodyPart = (SosigLink.SosigBodyPart)i;
                link.R = go.AddComponent<Rigidbody>();
                s.Links.Add(link);
                s.CoreRBs.Add(link.R);
            }
            Sosigs.Add(s);
            // Each sosig is kept in two lists: GM.Sosigs on the game's side and Sosigs for Status.
            GM.Sosigs.Add(s);
            return s;
        }

        public void Aim(Vector3 direction)
        {
            m_aim = direction;
            Right.transform.rotation = Quaternion.LookRotation(direction);
            // The left hand turns with the right, so both hands share one aim.
            Left.transform.rotation = Right.transform.rotation;
        }

        public void Grab(FVRViveHand hand, FVRInteractiveObject obj)
        {
            // ForceSetInteractable runs first and makes the hand end its hold on anything else.
            // BeginInteraction then makes the object's previous hand let go, so a grab moves the
            // staff from one hand to the other.
            if (obj == null || !obj.IsInteractable()) return;
            hand.ForceSetInteractable(obj);
            obj.BeginInteraction(hand);
        }

        // The support hand is brought to the grip, behind the trigger hand along the aim.
        public void GrabGrip(FVRViveHand hand)
        {
            // For example, with the aim (0, 0, 1) and the right hand at (0, 1.25, 0.3), the left
            // hand goes to (0, 1.25, -0.1).
            hand.transform.position = Right.transform.position - m_aim.normalized * 0.4f;
            Grab(hand, Staff.Support);
        }

        public void LetGo(FVRViveHand hand)
        {
            FVRInteractiveObject held = hand.CurrentInteractable;
            if (held == null) return;
            // Both sides are released: the hand forgets the object and the object forgets its
            // hand.
            hand.EndInteractionIfHeld(held);
            held.EndInteraction(hand);
        }

        public void Stow()
        {
            // Stow does nothing unless the right hand holds the current staff.
            if (Right.CurrentInteractable != Staff) return;
            Right.EndInteractionIfHeld(Staff);
            Staff.EndInteractionIntoInventorySlot(Right, Slot);
        }

        public void PressRelease()
        {
            // The press goes to the hand holding the staff, or else the right one. FVRViveHand
            // clears TouchpadDown at the end of its Update, so the press lasts one frame.
            FVRViveHand hand = Staff != null && Staff.m_hand != null ? Staff.m_hand : Right;
            hand.Input.TouchpadDown = true;
            hand.Input.TouchpadAxes = Vector2.up;
        }

        public void Do(string line)
        {
            // The line is split on any whitespace. An empty line, or one whose first word starts
            // with #, does nothing.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            // f(i) reads word i as an invariant-culture float and throws CannotRead when the word
            // is missing or not a number. For example, "wall 1 2 3" fails at f(4), before Block is
            // called.
            Func<int, float> f = i => i < w.Length && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new CannotRead();
            // Only a second word of "left" picks the left hand; any other second word, or none,
            // gives the right hand.
            FVRViveHand hand = w.Length > 1 && w[1] == "left" ? Left : Right;
            try
            {
                switch (w[0])
                {
                    case "spawn":
                        // For example, "spawn wind" gives "wind" and "spawn wind x" gives
                        // "wind_upgraded", because any third word upgrades. A missing or unknown
                        // element throws CannotRead.
                        string key = w.Length > 1 ? w[1] + (w.Length > 2 ? "_upgraded" : "") : "";
                        Spawn(m_prefabs.ContainsKey(key) ? key : throw new CannotRead()); break;
                    // Any fourth word makes the sosig tougher.
                    case "sosig": PlaceSosig(f(1), f(2), w.Length > 3); break;
                    // The wall is 3 high and centred at 1.5, so it stands on the floor; words 3
                    // and 4 give its x and z size.
                    case "wall": Block("Wall", new Vector3(f(1), 1.5f, f(2)), new Vector3(f(3), 3f, f(4))); break;
                    case "aim": Aim(new Vector3(f(1), f(2), f(3))); break;
                    // The trigger is always the right hand's.
                    case "trigger": Right.Input.TriggerFloat = f(1); Engine.Tick(); break;
                    case "release": PressRelease(); Engine.Tick(); break;
                    case "grip": GrabGrip(Left); Engine.Tick(); break;
                    case "grab": Grab(hand, Staff); Engine.Tick(); break;
                    case "letgo": LetGo(hand); Engine.Tick(); break;
                    // Word 1 names the hand, so the coordinates start at word 2, as in "move left
                    // 0 1.25 -0.1".
                    case "move": hand.transform.position = new Vector3(f(2), f(3), f(4)); Engine.Tick(); break;
                    case "stow": Stow(); Engine.Tick(); break;
                    case "wait": Engine.Run(f(1)); break;
                    case "status": Console.Write(Status()); break;
                    default: Console.WriteLine("unknown action: " + w[0]); break;
                }
            }
            catch (CannotRead) { Console.WriteLine("cannot read: " + line.Trim()); }
        }

        // A word of the line that the example can't read: raised before the action does anything.
        class CannotRead : Exception { }

        public static float Glow(Renderer r)
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // Glow returns only the red channel of the emission colour in the renderer's property
            // block.
            return block.GetColor("_EmissionColor").r;
        }

        public string Status()
        {
            var sb = new StringBuilder();
            if (Staff != null)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}/{2} charges, lever {3}, glow {4:0.00}, {5}",
                    Staff.name, Staff.Charges, Staff.Capacity, Staff.Lever.CurrentPhase, Glow(Staff.GlowRenderers[0]),
                    Staff.QuickbeltSlot != null ? "stowed" : Staff.m_hand == Right ? "in the right hand" : Staff.m_hand == Left ? "in the left hand" : "dropped"));
            foreach (Sosig s in Sosigs)
            {
                // Unity's null comparison also skips sosigs that have been destroyed.
                if (s == null) continue;
                SosigLink torso = StaffDamage.Torso(s);
                var state = new List<string> { s.BodyState == Sosig.SosigBodyState.Dead ? "dead" : "alive" };
                // SosigLink.LinkExplodes destroys a blown-off link but leaves it in Links, where
                // it compares equal to null, so this count gives the links lost.
                int lost = s.Links.Count(l => l == null);
                if (lost > 0) state.Add("gibbed (" + lost + " links blown off)");
                // A sosig counts as stunned while StunnedUntil is still ahead of the current time.
                if (s.StunnedUntil > Time.time) state.Add("stunned");
                if (StaffFreeze.IsOnIce(s)) state.Add("frozen");
                if (s.GetComponent<StaffBurn>() != null) state.Add("burning");
                if (torso != null) state.Add(string.Format(CultureInfo.InvariantCulture, "torso integrity {0:0}% at {1}", torso.GetIntegrityRatio() * 100f, torso.transform.position));
                sb.AppendLine(s.name + ": " + string.Join(", ", state));
            }
            return sb.ToString();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            string line;
            // The loop reads until ReadLine returns null at the end of input.
            while ((line = Console.ReadLine()) != null)
            {
                // Only non-blank lines that don't start with # are echoed, after "> ". Every line
                // still goes to Do, which skips the same ones.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
                host.Do(line);
            }
        }
    }
}
