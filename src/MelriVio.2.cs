using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace MellaDex
{
    public class MelriVio : MelonMod
    {
        private readonly HeldMag left = new HeldMag();
        private readonly HeldMag right = new HeldMag();

        /// <summary>
        /// -1 marks "no baseline yet". The first health reading sets the baseline instead of
        /// counting as a loss.
        /// </summary>
        private float lastHealth = -1f;
        private float lastMax = -1f;
        private readonly System.Collections.Generic.Queue<(float time, float pct)> recentLoss =
            new System.Collections.Generic.Queue<(float, float)>();
        /// <summary>
        /// Starting at -10 means the first ragdoll is never blocked by the 1.25 s cooldown.
        /// </summary>
        private static float lastRagdoll = -10f;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("evlarixragdollutil 0.7.3 loaded.");
            var cat = MelonPreferences.CreateCategory("MelriVio");
            damageOn = cat.CreateEntry("DamageOn", true);
            threshold = cat.CreateEntry("DamageAmount", 50);
            seconds = cat.CreateEntry("DamageSeconds", 3);
            // Stored values are brought into the menu's step and range on load.
            threshold.Value = Step5(threshold.Value);
            seconds.Value = Mathf.Clamp(seconds.Value, 1, 10);
            viewOn = cat.CreateEntry("RagdollView", true);
            ignoreWake = cat.CreateEntry("IgnoreAutoWake", true);
            reloadOn = cat.CreateEntry("RagdollReload", true);
        }

        public override void OnLateInitializeMelon()
        {
            try
            {
                fusion = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "LabFusion");
                MethodInfo info = FT("LocalRagdoll")?.GetMethod("Knockout",
                    AnyMember, null, new Type[] { typeof(float), typeof(bool) }, null);
                if (info == null)
                {
                    if (fusion != null)
                        LoggerInstance.Warning("Fusion Knockout(float, bool) not found - Ignore Auto Wake is off.");
                    return;
                }
                HarmonyInstance.Patch(info,
                    prefix: new HarmonyMethod(typeof(MelriVio)
                        .GetMethod(nameof(KnockoutPrefix), Static)));
                LoggerInstance.Msg("Fusion knockout patched.");
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Could not patch Fusion knockout: " + e.Message);
            }
        }

        public override void OnUpdate()
        {
            WatchDamage();
            // The menu page is built once, on the first frame its root exists. Damage watching
            // runs every frame regardless.
            if (menuMade || BoneLib.BoneMenu.Page.Root == null) return;
            menuMade = true;
            try
            {
                var page = BoneLib.BoneMenu.Page.Root.CreatePage("evlarixragdollutil", Color.gray);
                page.CreateBool("damage ragdoll", Color.gray, damageOn.Value,
                    (bool v) => Save(damageOn, v));
                page.CreateInt("damage threshold", Color.gray, threshold.Value, 5, 5, 100,
                    (int v) => Save(threshold, v));
                page.CreateInt("damage seconds", Color.gray, seconds.Value, 1, 1, 10,
                    (int v) => Save(seconds, v));
                page.CreateBool("ragdoll view", Color.gray, viewOn.Value,
                    (bool v) => Save(viewOn, v));
                page.CreateBool("ignore auto wake (fusion)", Color.gray, ignoreWake.Value,
                    (bool v) => Save(ignoreWake, v));
                page.CreateBool("ragdoll reload", Color.gray, reloadOn.Value,
                    (bool v) => { Save(reloadOn, v); Reset(); });
                LoggerInstance.Msg("BoneMenu page created.");
            }
            catch (Exception e) { LoggerInstance.Error("BoneMenu creation failed: " + e); }
        }

        private static void Save<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            MelonPreferences.Save();
        }

        /// <summary>
        /// Snaps to the menu's step of 5 within 5 to 100. For example, 47 becomes 45, 48 becomes
        /// 50, 0 becomes 5, and 120 becomes 100.
        /// </summary>
        private static int Step5(int value) =>
            Mathf.Clamp(Mathf.RoundToInt(value / 5f) * 5, 5, 100);

        private static bool IsRagdolled(Il2CppSLZ.Marrow.PhysicsRig rig) =>
            rig &&
            rig.torso &&
            (rig.torso.shutdown || !rig.ballLocoEnabled);

        private static void RagdollLikePlayerMod(Il2CppSLZ.Marrow.RigManager rm)
        {
            // Uses the RagdollPlayer mod's ragdoll routine when that mod is loaded, otherwise the
            // rig's own RagdollRig.
            MethodInfo info = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "RagdollPlayer")
                ?.GetType("RagdollPlayer.RagdollPlayerMod")
                ?.GetMethod("RagdollRig", Static);

            if (info != null)
                info.Invoke(null, new object[] { rm });
            else
                rm.physicsRig.RagdollRig();
        }

        private void WatchDamage()
        {
            try
            {
                Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
                if (!rm || !rm.health)
                {
                    lastMax = lastHealth = -1f;
                    recentLoss.Clear();
                    return;
                }

                float health = rm.health.curr_Health;
                float max = rm.health.max_Health;
                float now = Time.time;

                // The first frame always lands here because lastMax starts at -1, which seeds the
                // baseline. A changed max health also reseeds instead of counting as damage.
                if (!Mathf.Approximately(max, lastMax))
                {
                    lastMax = max;
                    lastHealth = health;
                    recentLoss.Clear();
                    return;
                }

                // max > 0 guards the percentage division.
                if (lastHealth >= 0f && health < lastHealth && max > 0f)
                {
                    float taken = lastHealth - health;
                    float pct = taken / max * 100f;
                    recentLoss.Enqueue((now, pct));
                    // Damage logging is limited to once per 0.1 s.
                    if (now >= nextDamageLog)
                    {
                        nextDamageLog = now + 0.1f;
                        MelonLogger.Msg("Damage seen: lost " + taken.ToString("0.##") + " (health " +
                            health.ToString("0.#") + "/" + max.ToString("0.#") + ") = " +
                            pct.ToString("0.#") + "%");
                    }
                }
                lastHealth = health;

                // Only losses from the last `seconds` stay counted. With 3 s and a threshold of
                // 50, a 20% loss at 0 s and a 35% loss at 2 s sum to 55% and trigger. If the
                // second loss came at 3.5 s, the first is already gone.
                while (recentLoss.Count > 0 && now - recentLoss.Peek().time > seconds.Value)
                    recentLoss.Dequeue();

                // A hit that kills clears the window, so dying never triggers a damage ragdoll.
                if (health <= 0f)
                {
                    recentLoss.Clear();
                    return;
                }
                if (!damageOn.Value) return;

                float counted = 0f;
                foreach (var loss in recentLoss) counted += loss.pct;

                // The window is cleared only when a ragdoll actually happened. A refused attempt
                // (cooldown, already limp) leaves the losses in place, so the next frame retries.
                if (counted >= threshold.Value && TryRagdoll(rm, counted))
                    recentLoss.Clear();
            }
            catch (Exception e)
            {
                // Any failure drops the baseline, so the next frame reseeds instead of reading a
                // stale health value.
                lastMax = lastHealth = -1f;
                recentLoss.Clear();
                MelonLogger.Error("Damage watch failed: " + e.Message);
            }
        }

        private static bool TryRagdoll(Il2CppSLZ.Marrow.RigManager rm, float counted)
        {
            // Cooldown is shared across all calls because lastRagdoll is static.
            if (Time.time - lastRagdoll < 1.25f) return false;

            try
            {
                Il2CppSLZ.Marrow.PhysicsRig rig = rm.physicsRig;
                if (!rig || IsRagdolled(rig)) return false;

                RagdollLikePlayerMod(rm);
                lastRagdoll = Time.time;
                MelonLogger.Msg("Damage ragdoll: lost " + counted.ToString("0.#") + "% of max health in " +
                    seconds.Value + "s (threshold " + threshold.Value + "%).");
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Error("Ragdoll failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Goes limp through Fusion's ToggleRagdoll(true) when Fusion is present, otherwise shuts
        /// the rig down and ragdolls it.
        /// </summary>
        private static void RagdollLimp(Il2CppSLZ.Marrow.RigManager rm)
        {
            MethodInfo info = FT("LocalRagdoll")?.GetMethod("ToggleRagdoll",
                Static, null, new Type[] { typeof(bool) }, null);
            if (info != null)
            {
                info.Invoke(null, new object[] { true });
                return;
            }
            rm.physicsRig.ShutdownRig();
            rm.physicsRig.RagdollRig();
        }

        private static bool KnockoutPrefix(object[] __args)
        {
            // With the option off or no local rig, Fusion's original method runs unchanged.
            if (!ignoreWake.Value || !BoneLib.Player.RigManager) return true;
            object knocked = FGet("LocalRagdoll", "KnockedOut");
            // Returning false skips Fusion's own Knockout. A call that arrives while already
            // knocked out is dropped.
            if (knocked is bool && (bool)knocked) return false;
            // The argument order matches the Knockout(float, bool) overload patched in
            // OnLateInitializeMelon.
            MelonCoroutines.Start(Knockout((float)__args[0], (bool)__args[1]));
            return false;
        }

        private static System.Collections.IEnumerator Knockout(float length, bool blind)
        {
            FT("LocalPlayer")?.GetMethod("ReleaseGrips", Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            RagdollLimp(BoneLib.Player.RigManager);
            FSet("LocalVision", "Blind", blind);
            FSet("LocalVision", "BlindColor", Color.black);
            // Fusion's knockout flag is set for the limp period and cleared after the loop.
            FT("LocalRagdoll")?.GetField("_knockedOut", Static)?.SetValue(null, true);

            // The fade covers at most the last 10 s. Length 25 gives a fade from 15 s to 25 s, and
            // length 4 fades over all 4 s. The 0.01 floor prevents a divide by zero when the
            // length is 0, in which case the loop never runs.
            float eyeLength = Mathf.Max(Mathf.Min(10f, length), 0.01f);
            float eyeStart = Mathf.Max(length - eyeLength, 0f);
            for (float t = 0f; t < length; t += Time.deltaTime)
            {
                float p = Mathf.Max(t - eyeStart, 0f) / eyeLength;
                // The cubic curve keeps the screen mostly dark until late: halfway through the
                // fade, p = 0.5 gives only 0.125 of the way to clear.
                FSet("LocalVision", "BlindColor", Color.Lerp(Color.black, Color.clear, Mathf.Pow(p, 3f)));
                yield return null;
            }

            FT("LocalRagdoll")?.GetField("_knockedOut", Static)?.SetValue(null, false);
            FSet("LocalVision", "Blind", false);
            FSet("LocalVision", "BlindColor", Color.black);

            Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
            if (!rm) yield break;
            rm.health.SetFullHealth();
            Il2CppSLZ.Marrow.PhysicsRig rig = rm.physicsRig;
            // Standing back up happens only if the rig is still limp when the knockout ends.
            if (IsRagdolled(rig))
            {
                rig.TurnOnRig();
                RagdollLikePlayerMod(rm);
            }
        }

        /// <summary>
        /// Returns null when Fusion isn't loaded, which turns every Fusion call here into a no-op.
        /// </summary>
        private static Type FT(string name) => fusion?.GetType("LabFusion.Player." + name);

        private static object FGet(string type, string prop) =>
            FT(type)?.GetProperty(prop, Static)?.GetValue(null);

        private static void FSet(string type, string prop, object value)
        {
            FT(type)?.GetProperty(prop, Static)?.SetValue(null, value);
        }

        public override void OnLateUpdate()
        {
            Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
            if (!viewOn.Value || !rm || Time.timeScale <= 0f) return;

            Il2CppSLZ.Marrow.PhysicsRig real = rm.physicsRig;
            Il2CppSLZ.Marrow.OpenControllerRig fake =
                rm.controllerRig.TryCast<Il2CppSLZ.Marrow.OpenControllerRig>();
            // Skipped while seated.
            if (!fake || !IsRagdolled(real) || rm.activeSeat) return;

            Transform realHead = fake.m_head.transform;
            Transform fakeRoot = fake.transform;
            Transform ragdollHead = real.m_head;
            // Clearing the local offset each frame keeps the head correction from adding up across
            // frames.
            fakeRoot.localPosition = Vector3.zero;
            fakeRoot.localRotation = Quaternion.identity;
            fakeRoot.rotation = Quaternion.identity;
            // Rotation is reset to identity first so realHead's world rotation is read without
            // last frame's offset, then the position is shifted after the rotation because
            // rotating the root moves the head. Reordering these lines makes the view drift.
            fakeRoot.rotation = ragdollHead.rotation * Quaternion.Inverse(realHead.rotation);
            fakeRoot.position += ragdollHead.position - realHead.position;
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName) => Reset();

        public override void OnFixedUpdate()
        {
            try { Tick(); }
            catch (Exception e)
            {
                Reset();
                // The warning is limited to one every 10 s, while state is still reset on every
                // failure.
                if (Time.realtimeSinceStartup > nextWarning)
                {
                    nextWarning = Time.realtimeSinceStartup + 10f;
                    LoggerInstance.Warning("Magazine insertion failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        private void Reset()
        {
            left.Clear();
            right.Clear();
            ClearCandidate();
            nextAttempt = 0f;
        }

        /// <summary>
        /// Native pointers of the socket and plug currently being timed for insertion.
        /// </summary>
        private IntPtr candSocket, candPlug;
        private float nearSince, nextAttempt, nextWarning;
        private bool menuMade;
        private float nextDamageLog;

        private void ClearCandidate()
        {
            candSocket = candPlug = IntPtr.Zero;
            nearSince = 0f;
        }

        private void Tick()
        {
            Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
            Il2CppSLZ.Marrow.PhysicsRig rig = rm ? rm.physicsRig : null;
            // A rig with no health component counts as alive.
            bool alive = rm && (!rm.health || rm.health.curr_Health > 0f);
            if (!reloadOn.Value || Time.timeScale <= 0f ||
                !rm ||
                rm.activeSeat ||
                !IsRagdolled(rig) ||
                !alive)
            {
                Reset();
                return;
            }

            left.Update(rig.leftHand, rm);
            right.Update(rig.rightHand, rm);

            Il2CppSLZ.Marrow.Gun gun = left.Gun;
            Il2CppSLZ.Marrow.Magazine mag = right.Mag;
            // Try gun-left with mag-right first, then the mirrored grip.
            if (!gun || !mag)
            {
                gun = right.Gun;
                mag = left.Mag;
            }
            if (!gun || !mag || !gun.isActiveAndEnabled || !mag.isActiveAndEnabled)
            {
                ClearCandidate();
                return;
            }

            Il2CppSLZ.Marrow.AmmoSocket socket = gun.ammoSocket;
            Il2CppSLZ.Marrow.AmmoPlug plug = mag.magazinePlug;
            Il2CppSLZ.Marrow.Data.MagazineData magData = mag.magazineState?.magazineData;
            bool canInsert = socket && plug && magData != null &&
                socket.isActiveAndEnabled && plug.isActiveAndEnabled &&
                !socket.HasMagazine &&
                !socket.IsLocked &&
                !socket.LockedPlug &&
                !mag.isMagazineInserted &&
                !plug._isLocked &&
                !plug._isExitTransition &&
                (!plug._isEnterTransition || (plug._lastSocket && plug._lastSocket.Pointer == socket.Pointer));
            if (!canInsert)
            {
                ClearCandidate();
                return;
            }

            Transform socketTransform = socket.transform;
            Transform plugTransform = plug.transform;
            float sqrDist = (socketTransform.position - plugTransform.position).sqrMagnitude;
            float angle = Quaternion.Angle(socketTransform.rotation, plugTransform.rotation);
            if (!CanInsert(socket.platform, magData.platform, sqrDist, angle))
            {
                ClearCandidate();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Pairs are compared by native pointer, so any change of gun or magazine restarts the
            // alignment timer.
            if (candSocket != socket.Pointer || candPlug != plug.Pointer)
            {
                candSocket = socket.Pointer;
                candPlug = plug.Pointer;
                nearSince = now;
            }
            // The same pair must stay aligned for 0.08 s before insertion, and attempts come at
            // most every 0.5 s.
            if (now - nearSince < 0.08f || now < nextAttempt)
                return;

            nextAttempt = now + 0.5f;
            plug.ForceInSocket(socket);
            ClearCandidate();
        }

        private static bool CanInsert(string socketPlatform, string magPlatform, float sqrDist, float angle)
        {
            return !string.IsNullOrEmpty(socketPlatform) &&
                string.Equals(socketPlatform, magPlatform, System.StringComparison.OrdinalIgnoreCase) &&
                float.IsFinite(sqrDist) &&
                sqrDist >= 0f &&
                sqrDist <= 0.0144f &&
                float.IsFinite(angle) &&
                angle >= 0f &&
                angle <= 65f;
        }

        /// <summary>
        /// Caches the gun and magazine held by one hand, keyed by the interactable host's pointer.
        /// </summary>
        private class HeldMag
        {
            public IntPtr Host;
            public Il2CppSLZ.Marrow.Gun Gun;
            public Il2CppSLZ.Marrow.Magazine Mag;

            public void Clear()
            {
                Host = IntPtr.Zero;
                Gun = null;
                Mag = null;
            }

            public void Update(Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.RigManager rm)
            {
                // A hand attached to a different rig manager is ignored.
                if (!hand || (hand.manager && hand.manager.Pointer != rm.Pointer))
                {
                    Clear();
                    return;
                }

                Il2CppSLZ.Marrow.HandReciever receiver = hand.AttachedReceiver;
                Il2CppSLZ.Marrow.InteractableHost host = receiver
                    ? receiver.Host?.TryCast<Il2CppSLZ.Marrow.InteractableHost>()
                    : null;
                if (!host)
                {
                    Clear();
                    return;
                }
                // Components are looked up only when the held host changes. An unchanged grip
                // reuses the cached results.
                if (Host == host.Pointer) return;

                Host = host.Pointer;
                Gun = host.GetComponent<Il2CppSLZ.Marrow.Gun>() ??
                    host.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>();
                Mag = host.GetComponent<Il2CppSLZ.Marrow.Magazine>() ??
                    host.GetComponentInChildren<Il2CppSLZ.Marrow.Magazine>();

                // A component found in children that belongs to another host is dropped, so it
                // doesn't count as held here.
                if (Gun && Gun.host && Gun.host.Pointer != Host) Gun = null;
                if (Mag && Mag.interactableHost && Mag.interactableHost.Pointer != Host) Mag = null;
            }
        }

        private const BindingFlags Static =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private const BindingFlags AnyMember =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static MelonPreferences_Entry<int> threshold;
        private static MelonPreferences_Entry<int> seconds;
        private static MelonPreferences_Entry<bool> damageOn;
        private static MelonPreferences_Entry<bool> viewOn;
        private static MelonPreferences_Entry<bool> ignoreWake;
        private static MelonPreferences_Entry<bool> reloadOn;

        private static System.Reflection.Assembly fusion;
    }
}
