// Stand-in for the game's rig, health, seat, grip and gun types (Il2CppSLZ.Marrow): plain state the
// host sets up, and the few game calls the mod makes, each changing that state. No physics.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Health health;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Seat activeSeat;
    }

    public class Health : MonoBehaviour
    {
        public float curr_Health;
        public float max_Health;

        public void SetFullHealth()
        {
            curr_Health = max_Health;
        }
    }

    public class Torso : MonoBehaviour
    {
        public bool shutdown;
    }

    /// <summary>
    /// The body: the torso goes limp when shut down, and the legs stop walking it when ragdolled.
    /// </summary>
    public class PhysicsRig : MonoBehaviour
    {
        public Torso torso;
        public bool ballLocoEnabled = true;
        public Hand leftHand;
        public Hand rightHand;
        public Transform m_head;

        public void ShutdownRig()
        {
            torso.shutdown = true;
        }

        public void RagdollRig()
        {
            ballLocoEnabled = false;
        }

        public void TurnOnRig()
        {
            torso.shutdown = false;
        }
    }

    public class ControllerRig : MonoBehaviour
    {
    }

    /// <summary>
    /// The tracked rig that carries the view; m_head sits under its transform.
    /// </summary>
    public class OpenControllerRig : ControllerRig
    {
        public Transform m_head;
    }

    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;

        private void DeRegister()
        {
            rigManager.activeSeat = null;
            rigManager = null;
        }
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public HandReciever AttachedReceiver;
    }

    public class HandReciever : MonoBehaviour
    {
        public Il2CppObjectBase Host;
    }

    public class Grip : HandReciever
    {
        public void ForceDetach(Hand hand)
        {
            if (hand.AttachedReceiver == this) hand.AttachedReceiver = null;
        }
    }

    public class InteractableHost : MonoBehaviour
    {
    }

    /// <summary>
    /// A gun with a tube has internalMagazine and MagazineState; one that takes magazines has neither.
    /// </summary>
    public class Gun : MonoBehaviour
    {
        public InteractableHost host;
        public AmmoSocket ammoSocket;
        public MagazineState MagazineState;
        public MagazineData internalMagazine;
    }

    public class Magazine : MonoBehaviour
    {
        public InteractableHost interactableHost;
        public AmmoPlug magazinePlug;
        public MagazineState magazineState;
        public bool isMagazineInserted;
    }

    public class AmmoSocket : MonoBehaviour
    {
        public Gun gun;
        public string platform;
        public bool HasMagazine;
        public bool IsLocked;
        public AlignPlug LockedPlug;
    }

    public class AlignPlug : MonoBehaviour
    {
        public bool _isLocked;
        public bool _isEnterTransition;
        public bool _isExitTransition;
        public AmmoSocket _lastSocket;

        public virtual void ForceInSocket(AmmoSocket socket)
        {
            _lastSocket = socket;
        }
    }

    /// <summary>
    /// The plug of a magazine or a shell. Forced into a gun with a tube, the shell adds one round
    /// and is used up; otherwise the magazine fills the socket.
    /// </summary>
    public class AmmoPlug : AlignPlug
    {
        public Magazine magazine;

        public override void ForceInSocket(AmmoSocket socket)
        {
            base.ForceInSocket(socket);
            Gun gun = socket.gun;
            if (gun.internalMagazine != null)
            {
                gun.MagazineState.AmmoCount++;
                magazine.enabled = enabled = false;
                return;
            }
            socket.HasMagazine = true;
            magazine.isMagazineInserted = true;
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class MagazineData
    {
        public string platform;
        public int rounds;
    }

    public class MagazineState
    {
        public MagazineData magazineData;
        public int AmmoCount;
    }
}
