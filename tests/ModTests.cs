// Drives the mod as the loader does, through the example host's commands, over the stand-in hosts.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Example;
using Il2CppSLZ.Marrow;
using LabFusion.Player;
using MellaDex;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod and the hosts keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a new instance, so a fresh mod and log; the mod and hosts still share static
    /// state, which the constructor resets.
    /// </summary>
    public class ModTests : IDisposable
    {
        /// <summary>
        /// Driven only through the loader's calls and the example host's commands, as the loader
        /// would drive it.
        /// </summary>
        private readonly MelriVio mod = new MelriVio();
        /// <summary>
        /// Kept so Dispose can put the real console back after the log captured it.
        /// </summary>
        private readonly TextWriter stdout = Console.Out;
        /// <summary>
        /// Holds everything the mod and host print; the assertions search it for messages.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        /// <summary>
        /// Order matters: the preferences file is deleted and output redirected before init, so no
        /// earlier test's values load and the load messages land in the log. The multiplayer
        /// assembly is loaded before init so the knockout gets patched, and the player is built
        /// last.
        /// </summary>
        public ModTests()
        {
            File.Delete(MelonPreferences.FilePath);
            Console.SetOut(log);
            Page.Root = null;
            // Restores normal time in case an earlier test changed the time scale.
            Time.timeScale = 1f;
            // Past the ragdoll cooldown and log throttles of the test before.
            Time.time += 2f;
            // Moved with the game clock so both kinds of throttle have elapsed.
            Time.realtimeSinceStartup += 2f;
            Assembly.Load("LabFusion");
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            Program.BuildPlayer();
        }

        public void Dispose()
        {
            // Removes only this mod's patches, so the next test's init patches the methods afresh
            // instead of stacking a second patch.
            mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
            Console.SetOut(stdout);
        }

        private static PhysicsRig Rig => Player.RigManager.physicsRig;

        /// <summary>
        /// Commands are split on ';' and their arguments on spaces, so no argument can hold a
        /// space.
        /// </summary>
        private void Do(string script)
        {
            foreach (string command in script.Split(';'))
                Program.Run(mod, command.Split(' '));
        }

        [Fact]
        public void LoadLogsItsVersionAndClampsStoredValues()
        {
            File.WriteAllLines(MelonPreferences.FilePath, new[] { "[MelriVio]", "DamageAmount = 52", "DamageSeconds = 12" });
            mod.OnInitializeMelon();
            Assert.Contains("[MelriVio] brinoliasragdollutil 1.0.9 loaded.", log.ToString());
            var entries = MelonPreferences.CreateCategory("MelriVio").Entries;
            Assert.Equal(50, entries.Single(e => e.Identifier == "DamageAmount").BoxedValue);
            Assert.Equal(10, entries.Single(e => e.Identifier == "DamageSeconds").BoxedValue);
        }

        [Fact]
        public void MenuIsBuiltOnceWhenReadyAndSavesChanges()
        {
            // One frame is too early for the menu; three more build it. The setting is written to
            // the file straight away.
            Do("frames 1");
            Assert.Empty(Page.Root.Elements);
            Do("frames 3");
            Page page = Assert.IsType<Page>(Assert.Single(Page.Root.Elements));
            Assert.Equal("brinoliasragdollutil", page.ElementName);
            Assert.Equal(8, page.Elements.Count);
            Do("set damage threshold 35");
            Assert.Contains("DamageAmount = 35", File.ReadAllText(MelonPreferences.FilePath));
        }

        [Fact]
        public void HeavyDamageInsideTheWindowRagdolls()
        {
            // The two hits add up to 30 + 25 = 55% of max health, 60 frames apart, which passes
            // the 50% threshold inside the 3-second window.
            Do("frames 1;damage 30;frames 60;damage 25;frames 1");
            Assert.False(Rig.ballLocoEnabled);
            Assert.Contains("Damage ragdoll: lost 55% of max health in 3s (threshold 50%).", log.ToString());
        }

        [Theory]
        [InlineData("damage 45")]
        [InlineData("damage 30;frames 210;damage 25")]
        [InlineData("damage 20;frames 1;damage 80")]
        [InlineData("damage 30;frames 1;maxhealth 200;frames 1;damage 30")]
        [InlineData("set damage ragdoll false;damage 60")]
        public void DamageTooLittleTooSlowLethalAcrossAMaxChangeOrSwitchedOffDoesNotRagdoll(string script)
        {
            Do("frames 2;" + script + ";frames 1");
            Assert.True(Rig.ballLocoEnabled);
            Assert.DoesNotContain("Damage ragdoll", log.ToString());
        }

        [Fact]
        public void DamageRagdollWaitsOutTheCooldownThenUsesTheLossesStillInTheWindow()
        {
            // With the threshold at 30%, a single 30% hit is enough to ragdoll.
            Do("frames 2;set damage threshold 30;damage 30;frames 1");
            Assert.False(Rig.ballLocoEnabled);
            // After getting up, 20 + 15 = 35% is over the threshold, but the cooldown holds the
            // ragdoll back for these 31 frames.
            Do("getup;damage 20;frames 1;damage 15;frames 30");
            Assert.True(Rig.ballLocoEnabled);
            // Once the cooldown ends, the losses still inside the window trigger it without any
            // new hit.
            Do("frames 50");
            Assert.False(Rig.ballLocoEnabled);
        }

        [Fact]
        public void RagdollViewPutsTheControllerHeadOnThePhysicsHead()
        {
            // After one frame the controller head must sit within 1e-3 units of the physics head
            // (squared distance 1e-6) and within 0.1 degrees of its rotation.
            Do("frames 1;ragdoll;head 1 0.5 2 90;frames 1");
            Transform head = ((OpenControllerRig)Player.RigManager.controllerRig).m_head;
            Assert.True((head.position - Rig.m_head.position).sqrMagnitude < 1e-6f);
            Assert.True(Quaternion.Angle(head.rotation, Rig.m_head.rotation) < 0.1f);
        }

        [Theory]
        [InlineData("frames 1")]
        [InlineData("ragdoll;pause")]
        [InlineData("ragdoll;seat")]
        [InlineData("ragdoll;set ragdoll view false")]
        public void ViewStaysWhenStandingPausedSeatedOrSwitchedOff(string script)
        {
            Do("frames 2;" + script + ";head 1 0.5 2 90;frames 1");
            Transform head = ((OpenControllerRig)Player.RigManager.controllerRig).m_head;
            // The head command's values never reach the controller head, which stays where the
            // player was built.
            Assert.Equal("(2.00, 1.70, 0.10)", head.position.ToString());
        }

        [Fact]
        public void RagdolledPlayerInsertsAMagazineLinedUpFor80Milliseconds()
        {
            // The magazine is 0.1 away and 30 degrees off, which is inside tolerance. Five frames
            // are not yet long enough; the sixth completes the hold.
            Do("frames 1;ragdoll;grab left gun 9MM;grab right mag 9mm;align 0.1 30;frames 5");
            Gun gun = Program.HeldGun();
            Assert.False(gun.ammoSocket.HasMagazine);
            Do("frames 1");
            Assert.True(gun.ammoSocket.HasMagazine);
            Assert.True(Program.HeldMag().isMagazineInserted);
        }

        [Fact]
        public void ShellIsReleasedAndSlidInHalfASecondApartUntilTheTubeIsFull()
        {
            // The tube starts at 3 of 5. After 6 frames the shell is out of the hand, and it is in
            // the tube by the count of 4.
            Do("frames 1;ragdoll;grab right gun SHELL12 3 5;grab left shell SHELL12;align 0.04 120;frames 6");
            Gun gun = Program.HeldGun();
            Assert.Null(Rig.leftHand.AttachedReceiver);
            Do("frames 12");
            Assert.Equal(4, gun.MagazineState.AmmoCount);
            // A shell grabbed right after must wait: still held 6 frames on, released 14 frames
            // later.
            Do("grab left shell SHELL12;align 0 0;frames 6");
            Assert.NotNull(Rig.leftHand.AttachedReceiver);
            Do("frames 14");
            Assert.Null(Rig.leftHand.AttachedReceiver);
            // At 5 of 5 the tube is full, so a new shell stays in the hand.
            Do("frames 12;grab left shell SHELL12;align 0 0;frames 60");
            Assert.Equal(5, gun.MagazineState.AmmoCount);
            Assert.NotNull(Rig.leftHand.AttachedReceiver);
        }

        [Theory]
        [InlineData("gun 9MM", "mag 9MM", "0.13 0")]
        [InlineData("gun 9MM", "mag 9MM", "0.1 70")]
        [InlineData("gun 9MM", "mag 556", "0 0")]
        [InlineData("gun SHELL12 0 5", "shell SHELL12", "0.06 0")]
        public void ReloadRefusesAPairOutOfLineOrOfAnotherPlatform(string gun, string mag, string align)
        {
            Do("frames 1;ragdoll;grab left " + gun + ";grab right " + mag + ";align " + align + ";frames 30");
            Assert.NotNull(Rig.rightHand.AttachedReceiver);
            Assert.False(Program.HeldMag().isMagazineInserted);
        }

        [Theory]
        [InlineData("frames 1")]
        [InlineData("ragdoll;seat")]
        [InlineData("ragdoll;damage 100")]
        [InlineData("ragdoll;set ragdoll reload false")]
        public void ReloadNeedsALivingUnseatedRagdolledPlayerAndTheOption(string script)
        {
            Do("frames 2;" + script + ";grab left gun 9MM;grab right mag 9MM;align 0 0;frames 30");
            Assert.False(Program.HeldGun().ammoSocket.HasMagazine);
        }

        [Theory]
        [InlineData("unload")]
        [InlineData("set ragdoll reload true")]
        public void UnloadAndTheReloadToggleRestartAPendingInsert(string clear)
        {
            // Clearing at frame 4 restarts the hold, so 6 frames in there is still no magazine,
            // and it takes 6 more.
            Do("frames 2;ragdoll;grab left gun 9MM;grab right mag 9MM;align 0.1 30;frames 4;" + clear + ";frames 2");
            Assert.False(Program.HeldGun().ammoSocket.HasMagazine);
            Do("frames 6");
            Assert.True(Program.HeldGun().ammoSocket.HasMagazine);
        }

        [Fact]
        public void KnockoutIsReplacedByALimpFadeThatWakes()
        {
            // This message is only printed when the multiplayer assembly was loaded in the
            // constructor.
            Assert.Contains("[MelriVio] Fusion knockout patched.", log.ToString());
            Do("frames 2;set exit vehicle when knockout (fusion) true;seat;grab left gun 9MM;damage 40;frames 1");
            // The patched knockout leaves the seat, drops the grip and goes limp and blind in
            // black; the 40 damage taken before is healed by waking.
            LocalRagdoll.Knockout(4f, true);
            Do("frames 1");
            Assert.Null(Player.RigManager.activeSeat);
            Assert.Null(Rig.leftHand.AttachedReceiver);
            Assert.True(Rig.torso.shutdown && LocalRagdoll.KnockedOut && LocalVision.Blind);
            Assert.Equal(Color.black, LocalVision.BlindColor);
            // A knockout while knocked out is dropped: the new grip stays held.
            Do("grab left gun 9MM");
            LocalRagdoll.Knockout(4f, true);
            Do("frames 179");
            Assert.NotNull(Rig.leftHand.AttachedReceiver);
            // By frame 180 the blind overlay is part way through its fade.
            Assert.InRange(LocalVision.BlindColor.a, 0.1f, 0.9f);
            Do("frames 62");
            Assert.False(LocalRagdoll.KnockedOut || LocalVision.Blind || Rig.torso.shutdown);
            Assert.Equal(100f, Player.RigManager.health.curr_Health);
        }

        [Fact]
        public void StayLimpLeavesTheBodyLimpAfterTheKnockout()
        {
            // The body stays limp after waking, even though the knocked-out flag clears.
            Do("frames 2;set stay limp after ignore auto wake true");
            LocalRagdoll.Knockout(1f, false);
            Do("frames 70");
            Assert.False(LocalRagdoll.KnockedOut);
            Assert.True(Rig.torso.shutdown);
        }

        [Fact]
        public void WithoutIgnoreAutoWakeTheMultiplayerKnockoutRunsAndTheSeatIsLeft()
        {
            Do("frames 2;set ignore auto wake (fusion) false;set exit vehicle when knockout (fusion) true;seat");
            // With the patch bypassed, the multiplayer knockout runs straight away, and its own
            // timer turns the rig back on.
            LocalRagdoll.Knockout(1f, true);
            Assert.Null(Player.RigManager.activeSeat);
            Assert.True(LocalRagdoll.KnockedOut);
            Do("frames 70");
            Assert.True(Rig.ballLocoEnabled);
        }

        [Fact]
        public void WithoutTheMultiplayerModNothingIsPatchedOrWarned()
        {
            // A separate process, started in an empty temporary folder, has no saved preferences,
            // and the nofusion argument keeps the multiplayer assembly out.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" nofusion")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName
            };
            using Process host = Process.Start(start);
            host.StandardInput.WriteLine("frames 2");
            // Closing input ends the host after its two frames.
            host.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot block the exit.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("brinoliasragdollutil 1.0.9 loaded.", output);
            Assert.Contains("BoneMenu page created.", output);
            Assert.DoesNotContain("patched", output);
            Assert.DoesNotContain("WARNING", output);
        }
    }
}
