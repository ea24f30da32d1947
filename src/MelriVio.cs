/*
 * Watches the local player's health every frame, sums the percentage of max health lost within a
 * sliding time window, and ragdolls the body once that sum reaches the threshold. While the body
 * is ragdolled, late update moves the controller rig so its head sits on the physics head, and
 * fixed update pairs a gun held in one hand with a magazine or shell in the other, inserting it
 * once the two stay lined up. When LabFusion is loaded, a Harmony prefix on its knockout can exit
 * a seat and can replace the knockout with a coroutine that goes limp, fades a blind overlay and
 * then wakes. Fusion types and members are reached only by name through reflection and
 * null-conditional chains, so when one is missing that step either does nothing or falls back to
 * direct rig calls. Preferences are created in OnInitializeMelon before anything reads them, and
 * the BoneMenu page is built once, on the first update where Page.Root exists.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MellaDex
{
    public class MelriVio : MelonMod
    {
        /// <summary>
        /// Static takes static members of any visibility; AnyMember also adds instance members, for
        /// lookups where the target could be either kind.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Percentage of max health that must be lost inside the window; Step5 keeps it between 5
        /// and 100 in steps of 5.
        /// </summary>
        private static MelonPreferences_Entry<int> threshold;
        /// <summary>
        /// Length of the damage window in whole seconds, kept between 1 and 10.
        /// </summary>
        private static MelonPreferences_Entry<int> seconds;
        private static MelonPreferences_Entry<bool> damageOn;
        private static MelonPreferences_Entry<bool> viewOn;
        /// <summary>
        /// Read by KnockoutPrefix to decide whether Fusion's own knockout runs or is replaced by
        /// the Knockout coroutine here.
        /// </summary>
        private static MelonPreferences_Entry<bool> ignoreWake;
        /// <summary>
        /// Read when the replacement knockout ends; when true, the rig is left as it is instead of
        /// being turned back on.
        /// </summary>
        private static MelonPreferences_Entry<bool> stayLimp;
        private static MelonPreferences_Entry<bool> exitSeat;
        private static MelonPreferences_Entry<bool> reloadOn;
        /// <summary>
        /// The LabFusion assembly, or null when it is not loaded; FusionType, GetFusionProperty and
        /// SetFusionProperty all depend on it.
        /// </summary>
        private static Assembly fusion;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("brinoliasragdollutil 1.0.9 loaded.");

            MelonPreferences_Category cat = MelonPreferences.CreateCategory("MelriVio");
            damageOn = cat.CreateEntry("DamageOn", true);
            threshold = cat.CreateEntry("DamageAmount", 50);
            seconds = cat.CreateEntry("DamageSeconds", 3);

            // BoneMenu uses steps of 5, so clamp stored values to bounds and steps.
            threshold.Value = Step5(threshold.Value);
            // Matches the 1 to 10 range of the menu's seconds control.
            seconds.Value = Mathf.Clamp(seconds.Value, 1, 10);
            viewOn = cat.CreateEntry("RagdollView", true);
            ignoreWake = cat.CreateEntry("IgnoreAutoWake", true);
            stayLimp = cat.CreateEntry("StayLimpAfterKnockout", false);
            exitSeat = cat.CreateEntry("ExitVehicleOnKnockout", false);
            reloadOn = cat.CreateEntry("RagdollReload", true);
        }

        public override void OnLateInitializeMelon()
        {
            try
            {
                fusion = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LabFusion");
                // The (float, bool) overload is requested explicitly; without Fusion, FusionType
                // returns null, so knockout is null and the method returns without a warning.
                MethodInfo knockout = FusionType("LocalRagdoll")?.GetMethod("Knockout", AnyMember, null, new Type[] { typeof(float), typeof(bool) }, null);
                if (knockout == null)
                {
                    if (fusion != null) LoggerInstance.Warning("Fusion Knockout(float, bool) not found - Ignore Auto Wake is off.");
                    return;
                }
                // KnockoutPrefix is private static, so it is found through the Static flags, which
                // include NonPublic.
                HarmonyInstance.Patch(knockout, prefix: new HarmonyMethod(typeof(MelriVio).GetMethod("KnockoutPrefix", Static)));
                LoggerInstance.Msg("Fusion knockout patched.");
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Could not patch Fusion knockout: " + e.Message);
            }
        }

        /// <summary>
        /// Set before the page is built, so a failed creation is logged once and not retried every
        /// frame.
        /// </summary>
        private bool menuMade;
        public override void OnUpdate()
        {
            // Damage watching runs every frame, whether or not the menu exists yet.
            WatchDamage();
            // Page.Root stays null until BoneMenu is ready, so creation waits for a later frame.
            if (menuMade || Page.Root == null) return;
            menuMade = true;
            try
            {
                Page page = Page.Root.CreatePage("brinoliasragdollutil", Color.gray);
                page.CreateBool("damage ragdoll", Color.gray, damageOn.Value, v => Save(damageOn, v));
                // The start value, step 5, minimum 5 and maximum 100 match what Step5 forces on
                // the stored value.
                page.CreateInt("damage threshold", Color.gray, threshold.Value, 5, 5, 100, v => Save(threshold, v));
                page.CreateInt("damage seconds", Color.gray, seconds.Value, 1, 1, 10, v => Save(seconds, v));
                page.CreateBool("ragdoll view", Color.gray, viewOn.Value, v => Save(viewOn, v));
                page.CreateBool("ignore auto wake (fusion)", Color.gray, ignoreWake.Value, v => Save(ignoreWake, v));
                page.CreateBool("stay limp after ignore auto wake", Color.gray, stayLimp.Value, v => Save(stayLimp, v));
                page.CreateBool("exit vehicle when knockout (fusion)", Color.gray, exitSeat.Value, v => Save(exitSeat, v));
                // Changing the reload setting also clears held-item caches and any pending
                // insertion.
                page.CreateBool("ragdoll reload", Color.gray, reloadOn.Value, v => { Save(reloadOn, v); Reset(); });
                LoggerInstance.Msg("BoneMenu page created.");
            }
            catch (Exception e)
            {
                LoggerInstance.Error("BoneMenu creation failed: " + e);
            }
        }

        /// <summary>
        /// Every change writes all preferences to disk immediately.
        /// </summary>
        private static void Save<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            MelonPreferences.Save();
        }

        /// <summary>
        /// Rounds to the nearest multiple of 5 and clamps: 52 becomes 10.4, rounded to 10, giving
        /// 50; 3 gives 5; 0 is clamped up to 5.
        /// </summary>
        private static int Step5(int value)
        {
            return Mathf.Clamp(Mathf.RoundToInt(value / 5f) * 5, 5, 100);
        }

        /// <summary>
        /// False for a missing rig or torso; otherwise true when the torso is shut down or ball
        /// locomotion is off.
        /// </summary>
        private static bool IsRagdolled(PhysicsRig rig)
        {
            return rig && rig.torso && (rig.torso.shutdown || !rig.ballLocoEnabled);
        }

        /// <summary>
        /// Uses the RagdollPlayer mod's static RagdollRig(RigManager) when that assembly and method
        /// are found, otherwise ragdolls the physics rig directly.
        /// </summary>
        private static void RagdollLikePlayerMod(RigManager rm)
        {
            Assembly rp = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "RagdollPlayer");
            MethodInfo use = rp?.GetType("RagdollPlayer.RagdollPlayerMod")?.GetMethod("RagdollRig", Static);
            if (use != null) use.Invoke(null, new object[] { rm });
            else rm.physicsRig.RagdollRig();
        }

        // Health lost, as a percentage of max health, over the last few seconds.
        private readonly Queue<(float t, float pct)> recentLoss = new Queue<(float, float)>();
        /// <summary>
        /// A negative value means there is no baseline yet, so the next reading cannot count as
        /// damage.
        /// </summary>
        private float lastHealth = -1f;
        private float lastMax = -1f;
        /// <summary>
        /// Starts at -10 so the 1.25 second cooldown in TryRagdoll cannot block the first ragdoll,
        /// because Time.time starts near 0.
        /// </summary>
        private static float lastRagdoll = -10f;
        // Throttle damage logging to 10 per second.
        private float nextDamageLog;
        /// <summary>
        /// Compares health with the previous frame, queues each drop as a percentage of max health,
        /// drops entries older than the window, then sums what is left. Example with max 100,
        /// threshold 50 and 3 seconds: hits of 20 at t=1, 20 at t=2 and 15 at t=3.5 sum to 55 and
        /// ragdoll; if the third hit lands at t=4.2, the first entry is 3.2 seconds old and drops
        /// out, leaving 35.
        /// </summary>
        private void WatchDamage()
        {
            try
            {
                RigManager rm = Player.RigManager;
                // With no rig or health, the baseline is reset so the first reading afterwards
                // only becomes a new baseline.
                if (!rm || !rm.health)
                {
                    lastMax = lastHealth = -1f;
                    recentLoss.Clear();
                    return;
                }
                float health = rm.health.curr_Health;
                float max = rm.health.max_Health;
                float now = Time.time;

                // A change in max health just resets the baseline.
                if (!Mathf.Approximately(max, lastMax))
                {
                    lastMax = max;
                    lastHealth = health;
                    recentLoss.Clear();
                    return;
                }
                // Only drops count; healing just raises the baseline without adding an entry.
                if (lastHealth >= 0f && health < lastHealth && max > 0f)
                {
                    float lost = lastHealth - health;
                    float pct = lost / max * 100f;
                    recentLoss.Enqueue((now, pct));
                    // Keeps the damage log to at most one line per 0.1 seconds.
                    if (now >= nextDamageLog)
                    {
                        nextDamageLog = now + 0.1f;
                        MelonLogger.Msg("Damage seen: lost " + lost.ToString("0.##") + " (health " + health.ToString("0.#") + "/" + max.ToString("0.#") + ") = " + pct.ToString("0.#") + "%");
                    }
                }
                lastHealth = health;

                // Only entries strictly older than the window are removed, so an entry exactly
                // seconds old still counts.
                while (recentLoss.Count > 0 && now - recentLoss.Peek().t > seconds.Value)
                    recentLoss.Dequeue();

                // A lethal hit is discarded along with the rest of the window, so death does not
                // trigger a ragdoll.
                if (health <= 0f)
                {
                    // Dead: nothing to count.
                    recentLoss.Clear();
                    return;
                }
                // With damage ragdoll off, the window is still kept, so turning it on can ragdoll
                // at once from recent losses.
                if (!damageOn.Value) return;

                float counted = 0f;
                foreach (var entry in recentLoss) counted += entry.pct;
                // The window is cleared only when a ragdoll actually happened; if TryRagdoll
                // declines, the same losses are retried every frame until they age out.
                if (counted >= threshold.Value && TryRagdoll(rm, counted))
                    recentLoss.Clear();
            }
            catch (Exception e)
            {
                // After any error the baseline is reset, so the next frame starts clean.
                lastMax = lastHealth = -1f;
                recentLoss.Clear();
                MelonLogger.Error("Damage watch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Refuses within 1.25 seconds of the last damage ragdoll, or when the rig is missing or
        /// already ragdolled; lastRagdoll is updated only after a successful ragdoll.
        /// </summary>
        private static bool TryRagdoll(RigManager rm, float counted)
        {
            if (Time.time - lastRagdoll < 1.25f) return false;
            try
            {
                PhysicsRig rig = rm.physicsRig;
                if (!rig || IsRagdolled(rig)) return false;
                RagdollLikePlayerMod(rm);
                lastRagdoll = Time.time;
                MelonLogger.Msg("Damage ragdoll: lost " + counted.ToString("0.#") + "% of max health in " + seconds.Value + "s (threshold " + threshold.Value + "%).");
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Error("Ragdoll failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Earliest realtime at which Tick may try another insertion; set 0.5 seconds ahead on each
        /// attempt and zeroed by Reset.
        /// </summary>
        private float nextAttempt;

        /// <summary>
        /// Prefers Fusion's static ToggleRagdoll(true); without it, the rig is shut down first and
        /// then ragdolled.
        /// </summary>
        private static void RagdollLimp(RigManager rm)
        {
            MethodInfo toggle = FusionType("LocalRagdoll")?.GetMethod("ToggleRagdoll", Static, null, new Type[] { typeof(bool) }, null);
            if (toggle != null)
            {
                toggle.Invoke(null, new object[] { true });
            }
            else
            {
                rm.physicsRig.ShutdownRig();
                rm.physicsRig.RagdollRig();
            }
        }

        /// <summary>
        /// Calls the seat's parameterless DeRegister of any visibility through reflection; errors
        /// are logged and not rethrown, so the knockout prefix carries on.
        /// </summary>
        private static void ExitVehicle(RigManager rm)
        {
            try
            {
                Seat seat = rm.activeSeat;
                if (!seat) return;
                MethodInfo deregister = seat.GetType().GetMethod("DeRegister", AnyMember, null, Type.EmptyTypes, null);
                if (deregister == null)
                {
                    MelonLogger.Warning("Seat.DeRegister not found, can't exit the vehicle.");
                    return;
                }
                deregister.Invoke(seat, null);
                MelonLogger.Msg("Knocked out: exited vehicle.");
            }
            catch (Exception e)
            {
                MelonLogger.Error("Exit vehicle failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returning true lets Fusion's Knockout run, and false skips it; __args holds its length
        /// and blind arguments. A missing KnockedOut property reads as not knocked out. The seat is
        /// exited only for a knockout that begins while not already knocked out, and a knockout
        /// arriving while one is running is dropped rather than extended.
        /// </summary>
        private static bool KnockoutPrefix(object[] __args)
        {
            if (!Player.RigManager) return true;
            if (exitSeat.Value && !(GetFusionProperty("LocalRagdoll", "KnockedOut") is bool knocked && knocked)) ExitVehicle(Player.RigManager);
            if (!ignoreWake.Value) return true;
            if (GetFusionProperty("LocalRagdoll", "KnockedOut") is bool running && running) return false;
            MelonCoroutines.Start(Knockout((float)__args[0], (bool)__args[1]));
            return false;
        }

        /// <summary>
        /// Releases grips, goes limp, blinds the view in black and sets Fusion's _knockedOut field
        /// until the time runs out, then clears the blind, restores full health and, unless
        /// stayLimp is set, wakes the rig.
        /// </summary>
        private static IEnumerator Knockout(float length, bool blind)
        {
            FusionType("LocalPlayer")?.GetMethod("ReleaseGrips", Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            RagdollLimp(Player.RigManager);
            SetFusionProperty("LocalVision", "Blind", blind);
            SetFusionProperty("LocalVision", "BlindColor", Color.black);
            FusionType("LocalRagdoll")?.GetField("_knockedOut", Static)?.SetValue(null, true);
            // The fade covers at most the last 10 seconds: for length 30, the view stays black for
            // 20 seconds, then fades over 10; for length 4, it fades over all 4; for length 0,
            // eyeLength is 0.01 and the loop never runs.
            float eyeLength = Mathf.Max(Mathf.Min(10f, length), 0.01f);
            float eyeStart = Mathf.Max(length - eyeLength, 0f);
            // Advances by scaled deltaTime, so a paused game also pauses the knockout.
            for (float t = 0f; t < length; t += Time.deltaTime)
            {
                // p goes from 0 to 1 across the fade and is cubed, so the overlay stays dark for
                // longer: halfway through, p is 0.5 and the colour is only 0.125 of the way to
                // clear.
                float p = Mathf.Max(t - eyeStart, 0f) / eyeLength;
                SetFusionProperty("LocalVision", "BlindColor", Color.Lerp(Color.black, Color.clear, Mathf.Pow(p, 3f)));
                yield return null;
            }
            FusionType("LocalRagdoll")?.GetField("_knockedOut", Static)?.SetValue(null, false);
            SetFusionProperty("LocalVision", "Blind", false);
            SetFusionProperty("LocalVision", "BlindColor", Color.black);

            RigManager rm = Player.RigManager;
            if (!rm) yield break;
            rm.health.SetFullHealth();
            PhysicsRig rig = rm.physicsRig;
            // When still ragdolled, the rig is turned back on and then ragdolled again through the
            // same call the damage path uses.
            if (!stayLimp.Value && IsRagdolled(rig))
            {
                rig.TurnOnRig();
                RagdollLikePlayerMod(rm);
            }
        }
        /// <summary>
        /// Looks up a type in the LabFusion.Player namespace; null when Fusion is absent or the
        /// type is missing.
        /// </summary>
        private static Type FusionType(string name)
        {
            return fusion?.GetType("LabFusion.Player." + name);
        }
        /// <summary>
        /// Reads a static property of any visibility; a missing type or property gives null.
        /// </summary>
        private static object GetFusionProperty(string type, string prop)
        {
            return FusionType(type)?.GetProperty(prop, Static)?.GetValue(null);
        }
        /// <summary>
        /// Writes a static property of any visibility; a missing type or property makes this do
        /// nothing.
        /// </summary>
        private static void SetFusionProperty(string type, string prop, object value)
        {
            FusionType(type)?.GetProperty(prop, Static)?.SetValue(null, value);
        }

        // While ragdolled, move the controller rig so its head matches the body's head.
        public override void OnLateUpdate()
        {
            RigManager rm = Player.RigManager;
            // Nothing is moved while the game is paused or the view option is off.
            if (!viewOn.Value || !rm || Time.timeScale <= 0f) return;
            PhysicsRig rig = rm.physicsRig;
            OpenControllerRig controllerRig = rm.controllerRig.TryCast<OpenControllerRig>();
            // Skipped while seated, where the seat governs the view.
            if (!controllerRig || !IsRagdolled(rig) || rm.activeSeat) return;
            Transform rigHead = controllerRig.m_head.transform;
            Transform controllerTransform = controllerRig.transform;
            Transform bodyHead = rig.m_head;
            controllerTransform.localPosition = Vector3.zero;
            controllerTransform.localRotation = Quaternion.identity;
            // The controller is reset to the identity rotation first, so that rigHead.rotation now
            // holds only the head's rotation relative to the controller.
            controllerTransform.rotation = Quaternion.identity;
            // Rotating by body rotation times the inverse of that relative rotation makes the rig
            // head's world rotation equal the body head's rotation.
            controllerTransform.rotation = bodyHead.rotation * Quaternion.Inverse(rigHead.rotation);
            // Position is shifted after rotating, because the rotation itself moves the rig head;
            // the offset then lands it exactly on the body head.
            controllerTransform.position += bodyHead.position - rigHead.position;
        }

        /// <summary>
        /// Held-item caches and pending pairs point at objects from the old scene, so they are
        /// dropped.
        /// </summary>
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            Reset();
        }

        /// <summary>
        /// Any error clears reload state, and its warning is limited to one every 10 seconds of
        /// real time.
        /// </summary>
        public override void OnFixedUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Reset();
                if (Time.realtimeSinceStartup > nextWarning)
                {
                    nextWarning = Time.realtimeSinceStartup + 10f;
                    LoggerInstance.Warning("Magazine insertion failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }


        // Items are considered inside their socket only while this close.
        private const float MagMaxDistance = 0.12f;   // 12cm
        private const float ShellMaxDistance = 0.05f; // 5cm
        /// <summary>
        /// Seconds LoadShell spends sliding a shell into its socket.
        /// </summary>
        private const float ShellEnterTime = 0.15f;
        /// <summary>
        /// Realtime when the current socket and plug pair first lined up; the pair must stay lined
        /// up for 0.08 seconds before an attempt.
        /// </summary>
        private float nearSince;
        private float nextWarning;

        /// <summary>
        /// One cache per hand, so each hand's gun and magazine lookup is redone only when it grabs
        /// a different host.
        /// </summary>
        private readonly HeldItem left = new HeldItem();
        private readonly HeldItem right = new HeldItem();

        /// <summary>
        /// Native pointers of the pair being timed; zero means no candidate.
        /// </summary>
        private nint candSocket, candPlug;
        private void Reset()
        {
            left.Clear();
            right.Clear();
            ClearCandidate();
            nextAttempt = 0f;
        }

        private void ClearCandidate()
        {
            candSocket = candPlug = IntPtr.Zero;
            nearSince = 0f;
        }

        // The mag host with a magazine attached, found on either held hand,
        // and the ragdoll state that allows the reload.
        private void Tick()
        {
            RigManager rm = Player.RigManager;
            PhysicsRig rig = rm ? rm.physicsRig : null;
            // A missing health component counts as alive.
            bool alive = rm && (!rm.health || rm.health.curr_Health > 0f);
            if (!reloadOn.Value || Time.timeScale <= 0f || !rm || rm.activeSeat || !IsRagdolled(rig) || !alive)
            {
                Reset();
                return;
            }
            // Both hands are refreshed every tick, before deciding which one holds the gun.
            left.Update(rig.leftHand, rm);
            right.Update(rig.rightHand, rm);

            // Tries a gun in the left hand with a magazine in the right first, then the mirrored
            // pairing.
            Gun gun = left.Gun;
            Magazine mag = right.Mag;
            Hand magHand = rig.rightHand;
            if (!gun || !mag)
            {
                gun = right.Gun;
                mag = left.Mag;
                magHand = rig.leftHand;
            }
            if (!gun || !mag || !gun.isActiveAndEnabled || !mag.isActiveAndEnabled)
            {
                ClearCandidate();
                return;
            }

            AmmoSocket socket = gun.ammoSocket;
            AlignPlug plug = mag.magazinePlug;
            MagazineData data = mag.magazineState?.magazineData;
            // Blocks a socket that is full or locked, a magazine already inserted, and a plug that
            // is locked or leaving; a plug already entering is allowed only if it is entering this
            // same socket.
            if (!socket || !plug || data == null || !socket.isActiveAndEnabled || !plug.isActiveAndEnabled ||
                socket.HasMagazine || socket.IsLocked || socket.LockedPlug || mag.isMagazineInserted ||
                plug._isLocked || plug._isExitTransition ||
                (plug._isEnterTransition && (!plug._lastSocket || plug._lastSocket.Pointer != socket.Pointer)))
            {
                // Goes through ReloadDebug, so at most one such line appears every 1.5 seconds.
                ReloadDebug("blocked: socket=" + (socket ? "ok" : "null") + " plug=" + (plug ? "ok" : "null") + " data=" + (data != null ? "ok" : "null") +
                    (socket ? " socketActive=" + socket.isActiveAndEnabled : "") +
                    (plug ? " plugActive=" + plug.isActiveAndEnabled : "") +
                    (socket ? " hasMag=" + socket.HasMagazine + " locked=" + socket.IsLocked + " lockedPlug=" + (socket.LockedPlug ? "yes" : "no") : "") +
                    (plug ? " plugLocked=" + plug._isLocked + " exit=" + plug._isExitTransition + " enter=" + plug._isEnterTransition : "") +
                    " magInserted=" + mag.isMagazineInserted);
                ClearCandidate();
                return;
            }
            Transform sockT = socket.transform;
            Transform plugT = plug.transform;
            // Squared distance is compared with the squared maximum inside CanInsert, so no square
            // root is needed.
            float sqrDist = (sockT.position - plugT.position).sqrMagnitude;
            float angle = Quaternion.Angle(sockT.rotation, plugT.rotation);
            // Example: a plug 0.10 m away passes the 0.12 m magazine limit but fails the 0.05 m
            // shell limit; a 70 degree twist fails for magazines at 65 but never for shells.
            if (!CanInsert(socket.platform, data.platform, sqrDist, angle))
            {
                ReloadDebug("not lined up: gun=" + gun.name + " mag=" + mag.name + " socketPlatform=" + socket.platform + " magPlatform=" + data.platform + " distance=" + Mathf.Sqrt(sqrDist).ToString("0.000") + "m (max " + MaxDistance(socket.platform).ToString("0.000") + ") angle=" + angle.ToString("0") + " (max " + MaxAngle(socket.platform).ToString("0") + ")");
                ClearCandidate();
                return;
            }
            // Skip shell inserts while the gun's internal magazine is full.
            if (IsShell(socket.platform) && ShellTubeFull(gun))
            {
                ReloadDebug("shell tube full: " + gun.name + " already has " + gun.MagazineState.AmmoCount + "/" + gun.internalMagazine.rounds);
                ClearCandidate();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // A different pair restarts the 0.08 second timer.
            if (candSocket != socket.Pointer || candPlug != plug.Pointer)
            {
                candSocket = socket.Pointer;
                candPlug = plug.Pointer;
                nearSince = now;
            }
            // Any frame that fails the checks clears the candidate, so the 0.08 seconds must be
            // continuous; nextAttempt is set before inserting, so even a failed insert waits 0.5
            // seconds.
            if (now - nearSince < 0.08f || now < nextAttempt) return;
            nextAttempt = now + 0.5f;
            // The hand lets go of a shell before it slides in, and the valid check is run again on
            // every frame of the slide; a magazine is forced in at once.
            if (IsShell(socket.platform))
            {
                // Let go of the shell first, then slide it into the socket.
                ReleaseHand(magHand);
                MelonCoroutines.Start(LoadShell(mag, socket, plug.transform, () => plug && plug.isActiveAndEnabled && socket && socket.isActiveAndEnabled && gun && !ShellTubeFull(gun), () => plug.ForceInSocket(socket)));
            }
            else
            {
                plug.ForceInSocket(socket);
            }
            // Cleared after every attempt, so the next one needs another 0.08 seconds of
            // alignment.
            ClearCandidate();
        }

        // Slides the mag root so the plug lines up with the socket over a few
        // frames, then inserts. Stops if the pair becomes invalid.
        private static IEnumerator LoadShell(Magazine mag, AmmoSocket socket, Transform plugT, Func<bool> valid, Action insert)
        {
            Transform root = mag.transform;
            Transform sockT = socket.transform;
            for (float t = 0f; t < ShellEnterTime; t += Time.deltaTime)
            {
                if (!mag || !socket || !valid()) yield break;
                // f is this frame's share of the remaining gap, the frame time over the time left:
                // with 0.05 second frames it is 1/3, then 1/2, then 1, closing the gap on the last
                // frame. The Max keeps the divisor at least one frame long near the end.
                float f = Mathf.Clamp01(Time.deltaTime / Mathf.Max(ShellEnterTime - t, Time.deltaTime));
                root.position += (sockT.position - plugT.position) * f;
                // Applies fraction f of the world rotation that turns the plug onto the socket, on
                // top of the root's current rotation.
                root.rotation = Quaternion.Slerp(Quaternion.identity, sockT.rotation * Quaternion.Inverse(plugT.rotation), f) * root.rotation;
                yield return null;
            }
            try
            {
                // Validity is checked once more after sliding, and a failed insert is only logged.
                if (valid()) insert();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Shell insert failed: " + e.Message);
            }
        }

        /// <summary>
        /// True only when both state and capacity are known, capacity is positive and the ammo
        /// count has reached it; a capacity of 0 counts as not full.
        /// </summary>
        private static bool ShellTubeFull(Gun gun)
        {
            MagazineState state = gun.MagazineState;
            MagazineData data = gun.internalMagazine;
            return state != null && data != null && data.rounds > 0 && state.AmmoCount >= data.rounds;
        }

        private static float nextReloadDebug;
        /// <summary>
        /// Messages within 1.5 seconds of the last printed one are dropped, not queued.
        /// </summary>
        private static void ReloadDebug(string message)
        {
            if (Time.realtimeSinceStartup < nextReloadDebug) return;
            nextReloadDebug = Time.realtimeSinceStartup + 1.5f;
            MelonLogger.Msg("Ragdoll reload " + message);
        }

        /// <summary>
        /// Case-insensitive substring test, so any platform name containing SHELL counts; null or
        /// empty is false.
        /// </summary>
        private static bool IsShell(string platform)
        {
            return !string.IsNullOrEmpty(platform) && platform.IndexOf("SHELL", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Limit in degrees on Quaternion.Angle: 65 for magazines; 180 is the largest angle it
        /// returns, so shells always pass.
        /// </summary>
        private static float MaxAngle(string platform)
        {
            // Shell sockets accept any angle.
            return IsShell(platform) ? 180f : 65f;
        }

        private static float MaxDistance(string platform)
        {
            return IsShell(platform) ? ShellMaxDistance : MagMaxDistance;
        }

        // Detaches the hand from the grip it is holding.
        private static void ReleaseHand(Hand hand)
        {
            try
            {
                // Only a receiver that casts to Grip is detached; any other receiver is left held.
                HandReciever reciever = hand ? hand.AttachedReceiver : null;
                Grip grip = reciever ? reciever.TryCast<Grip>() : null;
                if (grip) grip.ForceDetach(hand);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Release shell hand failed: " + e.Message);
            }
        }

        /// <summary>
        /// Platforms must be non-empty and equal ignoring case; NaN or infinite distance or angle
        /// fails the comparisons.
        /// </summary>
        private static bool CanInsert(string socketPlatform, string magPlatform, float sqrDist, float angle)
        {
            return !string.IsNullOrEmpty(socketPlatform)
                && string.Equals(socketPlatform, magPlatform, StringComparison.OrdinalIgnoreCase)
                && float.IsFinite(sqrDist) && sqrDist >= 0f && sqrDist <= MaxDistance(socketPlatform) * MaxDistance(socketPlatform)
                && float.IsFinite(angle) && angle >= 0f && angle <= MaxAngle(socketPlatform);
        }

        // Remembers the gun or magazine held in one hand.
        private class HeldItem
        {
            /// <summary>
            /// Pointer of the last host seen; an unchanged host keeps its Gun and Mag, so a
            /// component added under it later is not seen until the hand grabs something else.
            /// </summary>
            public nint Host;
            public Gun Gun;
            public Magazine Mag;

            public void Clear()
            {
                Host = IntPtr.Zero;
                Gun = null;
                Mag = null;
            }

            public void Update(Hand hand, RigManager rm)
            {
                // A missing hand, or one whose manager is another rig, clears the cache.
                if (!hand || (hand.manager && hand.manager.Pointer != rm.Pointer)) { Clear(); return; }
                HandReciever reciever = hand.AttachedReceiver;
                InteractableHost host = reciever ? reciever.Host?.TryCast<InteractableHost>() : null;
                if (!host) { Clear(); return; }
                if (Host == host.Pointer) return;
                Host = host.Pointer;
                // Looks on the host first, then in its children.
                Gun = host.GetComponent<Gun>() ?? host.GetComponentInChildren<Gun>();
                Mag = host.GetComponent<Magazine>() ?? host.GetComponentInChildren<Magazine>();
                // A gun or magazine whose own host is a different host is dropped, so only
                // components belonging to the held host count.
                if (Gun && Gun.host && Gun.host.Pointer != Host) Gun = null;
                if (Mag && Mag.interactableHost && Mag.interactableHost.Pointer != Host) Mag = null;
            }
        }
    }
}
