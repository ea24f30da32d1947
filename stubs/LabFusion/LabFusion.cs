// Stand-in for the multiplayer mod (LabFusion): its local knockout, ragdoll toggle, grip release and
// blind overlay, as static state on the local player. No networking.
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace LabFusion.Player
{
    public static class LocalRagdoll
    {
        private static bool _knockedOut;
        public static bool KnockedOut => _knockedOut;

        /// <summary>
        /// Its own knockout: grips released, limp and knocked out, then awake after length
        /// seconds. Not inlined, so a Harmony patch on it holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Knockout(float length, bool blind)
        {
            LocalPlayer.ReleaseGrips();
            ToggleRagdoll(true);
            _knockedOut = true;
            LocalVision.Blind = blind;
            MelonCoroutines.Start(WakeAfter(length));
        }

        private static IEnumerator WakeAfter(float length)
        {
            for (float t = 0f; t < length; t += Time.deltaTime) yield return null;
            _knockedOut = false;
            LocalVision.Blind = false;
            ToggleRagdoll(false);
        }

        public static void ToggleRagdoll(bool ragdoll)
        {
            PhysicsRig rig = BoneLib.Player.RigManager.physicsRig;
            if (ragdoll)
            {
                rig.ShutdownRig();
                rig.RagdollRig();
                return;
            }
            rig.TurnOnRig();
            rig.ballLocoEnabled = true;
        }
    }

    public static class LocalPlayer
    {
        public static void ReleaseGrips()
        {
            PhysicsRig rig = BoneLib.Player.RigManager.physicsRig;
            foreach (Hand hand in new[] { rig.leftHand, rig.rightHand })
                hand.AttachedReceiver?.TryCast<Grip>()?.ForceDetach(hand);
        }
    }

    public static class LocalVision
    {
        public static bool Blind { get; set; }
        public static Color BlindColor { get; set; }
    }
}
