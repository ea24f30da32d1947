/*
 * Example host: loads the mod as the loader does, builds the local player in the stand-in game, then
 * reads one command a line from standard input and runs frames. The mod's log lines print as they
 * come. Started with the argument "nofusion", the multiplayer mod is not loaded.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Player;
using MellaDex;
using MelonLoader;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// All player state lives in static fields, so BuildPlayer must run before Run; every command
    /// reads rm and its physics rig.
    /// </summary>
    public static class Program
    {
        private static readonly Vector3 Up = new Vector3(0f, 1f, 0f);
        private static RigManager rm;
        /// <summary>
        /// False when started with nofusion; Knockout and FusionState are then never called, so no
        /// multiplayer type is touched.
        /// </summary>
        private static bool fusion;

        public static void Main(string[] args)
        {
            // The assembly is loaded before either init call, so it is already in the app domain
            // when the mod initialises.
            fusion = !args.Contains("nofusion");
            if (fusion) Assembly.Load("LabFusion");
            var mod = new MelriVio();
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            BuildPlayer();

            string line;
            // Loops until end of input, where ReadLine gives null; a blank line splits to no words
            // and is skipped.
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                // Only bad numbers and missing words are caught: float.Parse and bool.Parse throw
                // FormatException, and reading w[n] past the end throws IndexOutOfRangeException.
                // Any other exception still ends the host.
                try
                {
                    Run(mod, w);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("bad or missing number: " + line);
                }
            }
            // The loader saves preferences when the game quits.
            MelonPreferences.Save();
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under any system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public static void Run(MelriVio mod, string[] w)
        {
            PhysicsRig rig = rm.physicsRig;
            switch (w[0])
            {
                case "frames":
                    // Real seconds per frame default to 1/60; "frames 3 0.5" runs three frames of
                    // half a second each.
                    float seconds = w.Length > 2 ? F(w[2]) : 1f / 60f;
                    // The cast truncates, so "frames 2.9" runs two frames, and zero or a negative
                    // count runs none.
                    for (int i = (int)F(w[1]); i > 0; i--)
                    {
                        mod.RunFrame(seconds);
                        // The menu library is ready after the first frame.
                        Page.Root ??= new Page { ElementName = "root" };
                    }
                    break;
                // Clamped at zero, so "damage 150" at 100 health leaves 0, not -50.
                case "damage": rm.health.curr_Health = Math.Max(rm.health.curr_Health - F(w[1]), 0f); break;
                case "maxhealth": rm.health.max_Health = F(w[1]); break;
                case "ragdoll": rig.RagdollRig(); break;
                // TurnOnRig only clears the torso shutdown, so walking is turned back on here by
                // hand to undo ragdoll as well.
                case "getup": rig.TurnOnRig(); rig.ballLocoEnabled = true; break;
                case "head":
                    // Command form is head x y z yaw; world values that the setters turn into
                    // local ones through the parent chain.
                    rig.m_head.position = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                    rig.m_head.rotation = Quaternion.AngleAxis(F(w[4]), Up);
                    break;
                // Any side word other than "left" picks the right hand here, whereas Hand throws
                // for it.
                case "grab": Grab(w[1] == "left" ? rig.leftHand : rig.rightHand, w); break;
                case "letgo": Hand(w[1]).AttachedReceiver = null; break;
                case "align": Align(F(w[1]), F(w[2])); break;
                case "seat":
                    // Each seat is a new object; only activeSeat links it to the player, and
                    // unseat just clears that link.
                    Seat seat = new GameObject("seat").AddComponent<Seat>();
                    seat.rigManager = rm;
                    rm.activeSeat = seat;
                    break;
                case "unseat": rm.activeSeat = null; break;
                // With timeScale 0, RunFrame gives a deltaTime of 0 while real time still
                // advances.
                case "pause": Time.timeScale = 0f; break;
                case "resume": Time.timeScale = 1f; break;
                // Only the unload callback runs; the player and held items stay as they are.
                case "unload": mod.OnSceneWasUnloaded(0, "scene"); break;
                case "knockout":
                    if (fusion) Knockout(F(w[1]), bool.Parse(w[2]));
                    else Console.WriteLine("the multiplayer mod is not loaded");
                    break;
                case "menu": PrintPage(Page.Root, ""); break;
                // Every word between the command and the last one forms the control name, so names
                // may hold spaces: "set Max Health 50" sets "Max Health" to 50.
                case "set": Set(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[^1]); break;
                case "state": PrintState(); break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }

        private static Hand Hand(string side)
        {
            // Only "left" and "right" are accepted; anything else throws FormatException, which
            // Main reports.
            return side == "left" ? rm.physicsRig.leftHand : side == "right" ? rm.physicsRig.rightHand : throw new FormatException();
        }

        /// <summary>
        /// The object is parented first, so the given position is an offset from the parent.
        /// </summary>
        private static Transform Place(string name, Transform parent, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent);
            t.localPosition = localPosition;
            return t;
        }

        private static T Part<T>(string name, Transform parent, Vector3 localPosition) where T : Component, new()
        {
            return Place(name, parent, localPosition).gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Health 100/100, a physics rig with a head and two hands, and a controller rig with its own
        /// head, standing apart so the view has somewhere to move.
        /// </summary>
        public static void BuildPlayer()
        {
            rm = new GameObject("player").AddComponent<RigManager>();
            rm.health = rm.gameObject.AddComponent<Health>();
            // The chained assignment gives max and current health 100 each.
            rm.health.curr_Health = rm.health.max_Health = 100f;
            PhysicsRig rig = rm.physicsRig = Part<PhysicsRig>("physics rig", rm.transform, Vector3.zero);
            rig.torso = Part<Torso>("torso", rig.transform, new Vector3(0f, 1.2f, 0f));
            rig.m_head = Place("physics head", rig.transform, new Vector3(0f, 1.6f, 0f));
            rig.leftHand = Part<Hand>("left hand", rig.transform, new Vector3(-0.3f, 1.1f, 0.3f));
            rig.rightHand = Part<Hand>("right hand", rig.transform, new Vector3(0.3f, 1.1f, 0.3f));
            rig.leftHand.manager = rig.rightHand.manager = rm;
            // The controller rig stands 2 m along x, so its head starts at (2, 1.7, 0.1) while the
            // physics head is at (0, 1.6, 0).
            OpenControllerRig controller = Part<OpenControllerRig>("controller rig", rm.transform, new Vector3(2f, 0f, 0f));
            rm.controllerRig = controller;
            controller.m_head = Place("controller head", controller.transform, new Vector3(0f, 1.7f, 0.1f));
            // Published last, once the rig is complete.
            Player.RigManager = rm;
        }

        /// <summary>
        /// The hand holds a new item: a gun with its socket (a tube when rounds and capacity are
        /// given), or a magazine or shell with its plug, which starts half a metre from the hand.
        /// </summary>
        private static void Grab(Hand hand, string[] w)
        {
            // Command form is grab side kind platform [rounds capacity]; the kind word also names
            // the object, which "state" prints for the hand.
            InteractableHost host = new GameObject(w[2]).AddComponent<InteractableHost>();
            // The item starts where the hand is, e.g. (0.3, 1.1, 0.3) for the right hand.
            host.transform.position = hand.transform.position;
            Grip grip = host.gameObject.AddComponent<Grip>();
            grip.Host = host;
            string platform = w[3];
            if (w[2] == "gun")
            {
                Gun gun = host.gameObject.AddComponent<Gun>();
                gun.host = host;
                gun.ammoSocket = Part<AmmoSocket>("socket", host.transform, new Vector3(0f, -0.1f, 0f));
                gun.ammoSocket.gun = gun;
                gun.ammoSocket.platform = platform;
                // Only when both rounds and capacity are given does the gun get a tube: "grab
                // right gun p 2 6" loads 2 of 6.
                if (w.Length > 5)
                {
                    gun.internalMagazine = new MagazineData { platform = platform, rounds = (int)F(w[5]) };
                    gun.MagazineState = new MagazineState { magazineData = gun.internalMagazine, AmmoCount = (int)F(w[4]) };
                }
            }
            else if (w[2] == "mag" || w[2] == "shell")
            {
                Magazine mag = host.gameObject.AddComponent<Magazine>();
                mag.interactableHost = host;
                // A magazine holds 30 and a shell 1; AmmoCount is left at 0.
                mag.magazineState = new MagazineState { magazineData = new MagazineData { platform = platform, rounds = w[2] == "mag" ? 30 : 1 } };
                mag.magazinePlug = Part<AmmoPlug>("plug", host.transform, Vector3.zero);
                mag.magazinePlug.magazine = mag;
                // The plug sits at the item's own origin, so moving the item half a metre along z
                // moves the plug with it.
                host.transform.position += new Vector3(0f, 0f, 0.5f);
            }
            else throw new FormatException();
            // This replaces whatever the hand held without detaching it.
            hand.AttachedReceiver = grip;
        }

        /// <summary>
        /// The left hand is checked first; an empty hand yields null through ?. and is skipped, and
        /// the first Gun found wins.
        /// </summary>
        public static Gun HeldGun() => new[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand }
            .Select(h => (h.AttachedReceiver?.Host as Component)?.GetComponent<Gun>()).FirstOrDefault(g => g is not null);

        public static Magazine HeldMag() => new[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand }
            .Select(h => (h.AttachedReceiver?.Host as Component)?.GetComponent<Magazine>()).FirstOrDefault(m => m is not null);

        /// <summary>
        /// Puts the held magazine's plug that far from the held gun's socket, twisted that many
        /// degrees about the socket's up axis.
        /// </summary>
        private static void Align(float distance, float angle)
        {
            Gun gun = HeldGun();
            Magazine mag = HeldMag();
            // Both checks use the null-testing bool conversion.
            if (!gun || !mag)
            {
                Console.WriteLine("hold a gun in one hand and a magazine or shell in the other");
                return;
            }
            Transform socket = gun.ammoSocket.transform;
            // The rotation is set before the position step reads the plug, so the shift uses the
            // plug's final place.
            mag.transform.rotation = socket.rotation * Quaternion.AngleAxis(angle, Up);
            // The whole magazine shifts by the gap, putting the plug at the socket plus distance
            // along world x, not socket x. Example: socket at (0.3, 1.0, 0.3) with distance 0.02
            // puts the plug at (0.32, 1.0, 0.3).
            mag.transform.position += socket.position + new Vector3(distance, 0f, 0f) - mag.magazinePlug.transform.position;
        }

        // Touch the multiplayer mod's types only when it is loaded, so "nofusion" keeps it out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Knockout(float length, bool blind) => LocalRagdoll.Knockout(length, blind);

        /// <summary>
        /// Reached only from PrintState, and only when fusion is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FusionState() =>
            "knocked out " + LocalRagdoll.KnockedOut + ", blind " + LocalVision.Blind + " " + LocalVision.BlindColor;

        /// <summary>
        /// Sub-pages recurse with two more spaces of indent; elements that are not pages, bools or
        /// ints print nothing.
        /// </summary>
        private static void PrintPage(Page page, string indent)
        {
            if (page == null)
            {
                Console.WriteLine("menu not ready");
                return;
            }
            Console.WriteLine(indent + "page " + page.ElementName);
            foreach (Element e in page.Elements)
            {
                if (e is Page sub) PrintPage(sub, indent + "  ");
                else if (e is BoolElement b) Console.WriteLine(indent + "  " + b.ElementName + " = " + b.Value);
                else if (e is IntElement i) Console.WriteLine(indent + "  " + i.ElementName + " = " + i.Value + " (" + i.MinValue + ".." + i.MaxValue + " step " + i.Increment + ")");
            }
        }

        private static void Set(string name, string value)
        {
            // Searches only controls that sit directly on the root's sub-pages, not on the root
            // itself or on deeper pages; the first name match wins, and a null root ends in the
            // "no control" message.
            Element e = Page.Root?.Elements.OfType<Page>().SelectMany(p => p.Elements).FirstOrDefault(x => x.ElementName == name);
            if (e is BoolElement b) b.SetValue(bool.Parse(value));
            else if (e is IntElement i) i.SetValue((int)F(value));
            else Console.WriteLine("no control named: " + name);
        }

        private static void PrintState()
        {
            PhysicsRig rig = rm.physicsRig;
            // The cast holds because BuildPlayer installs an OpenControllerRig.
            var controller = (OpenControllerRig)rm.controllerRig;
            Gun gun = HeldGun();
            Console.WriteLine("health " + rm.health.curr_Health + "/" + rm.health.max_Health
                + ", torso shut down " + rig.torso.shutdown + ", ball loco " + rig.ballLocoEnabled
                + ", seated " + (bool)rm.activeSeat + (fusion ? ", " + FusionState() : ""));
            Console.WriteLine("physics head " + rig.m_head.position + ", controller head " + controller.m_head.position);
            // "-" marks a gun without a tube, whose state and internal magazine are null.
            if (gun) Console.WriteLine("gun socket filled " + gun.ammoSocket.HasMagazine + ", rounds " + (gun.MagazineState?.AmmoCount.ToString() ?? "-") + "/" + (gun.internalMagazine?.rounds.ToString() ?? "-"));
            Magazine mag = HeldMag();
            if (mag) Console.WriteLine("magazine inserted " + mag.isMagazineInserted);
            Console.WriteLine("left hand " + Held(rig.leftHand) + ", right hand " + Held(rig.rightHand));
        }

        /// <summary>
        /// Gives the held item's object name through its host, or "nothing" for an empty hand.
        /// </summary>
        private static string Held(Hand hand) => (hand.AttachedReceiver?.Host as UnityEngine.Object)?.name ?? "nothing";
    }
}
