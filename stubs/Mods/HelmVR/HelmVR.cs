// Stand-in for the HelmVR mod (a BepInEx plug-in): the game played in VR, with two hands. Once a
// world is played, its rig (VrRigController, on "VR rig") puts two tracked hands on the player's
// head, "left hand" and "right hand", each with its own pointer (a GoPointer) and its own main
// button, its controller's trigger (left JoystickButton14, right JoystickButton15). A tracked hand
// is where the player holds it (do "right hand" position X Y Z). Each frame the hand interactor
// reads the triggers: a pressed trigger lets go of what its hand holds or turns; with the hand empty
// it takes the nearest free item within the hand's reach, or, with none there, grabs the steering
// wheel within reach (VrRotaryController keeps the controls hands turn).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace HelmVR
{
    [BepInPlugin("com.modauthor.sailwind.helmvr", "HelmVR", "0.11.0")]
    public class HelmVRPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (VrRigController.Instance != null || !GameState.playing) return;
            Camera head = Camera.main;
            if (head != null) new GameObject("VR rig").AddComponent<VrRigController>().Track(head.transform);
        }
    }

    /// <summary>The VR rig: the headset's view and the two hands tracked beside it.</summary>
    public class VrRigController : MonoBehaviour
    {
        public static VrRigController Instance { get; private set; }

        /// <summary>The hands' input, or null before the rig tracks a head.</summary>
        public VrHandInteractor HandInteractor { get; private set; }

        /// <summary>The game is played in VR: the rig tracks the player's head and hands.</summary>
        public bool IsVrActive => HandInteractor != null && HandInteractor.enabled;

        /// <summary>The rig tracks the player's head: the hands are put before it, low, either side.</summary>
        internal void Track(Transform head)
        {
            Instance = this;
            HandInteractor = gameObject.AddComponent<VrHandInteractor>();
            HandInteractor.Left = new VrHandSlot(Hand(head, "left hand", -0.25f), KeyCode.JoystickButton14);
            HandInteractor.Right = new VrHandSlot(Hand(head, "right hand", 0.25f), KeyCode.JoystickButton15);
        }

        private static GoPointer Hand(Transform head, string name, float side)
        {
            var hand = new GameObject(name, typeof(GoPointer));
            hand.transform.SetParent(head, false);
            hand.transform.localPosition = new Vector3(side, -0.35f, 0.35f);
            return hand.GetComponent<GoPointer>();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>A hand: its pointer and its controller's main button.</summary>
    public class VrHandSlot
    {
        public GoPointer Pointer;
        public KeyCode Trigger;

        public VrHandSlot(GoPointer pointer, KeyCode trigger)
        {
            Pointer = pointer;
            Trigger = trigger;
        }
    }

    /// <summary>The hands' input, each frame.</summary>
    public class VrHandInteractor : MonoBehaviour
    {
        /// <summary>How far from a hand it takes an item or grabs a control, in metres.</summary>
        private const float Reach = 0.5f;

        public VrHandSlot Left;
        public VrHandSlot Right;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Use(Left);
            Use(Right);
        }

        private static void Use(VrHandSlot hand)
        {
            if (hand == null || hand.Pointer == null || !Input.GetKeyDown(hand.Trigger)) return;
            GoPointer pointer = hand.Pointer;
            if (pointer.GetHeldItem() != null)
            {
                pointer.DropItem();
                return;
            }
            if (VrRotaryController.Release(hand)) return;
            Vector3 at = pointer.transform.position;
            ShipItem nearest = null;
            foreach (ShipItem item in FindObjectsOfType<ShipItem>())
                if (item.held == null && Vector3.Distance(item.transform.position, at) <= Reach
                    && (nearest == null || Vector3.Distance(item.transform.position, at) < Vector3.Distance(nearest.transform.position, at)))
                    nearest = item;
            if (nearest != null)
            {
                pointer.PickUpItem(nearest);
                return;
            }
            foreach (GPButtonSteeringWheel wheel in FindObjectsOfType<GPButtonSteeringWheel>())
                if (Vector3.Distance(wheel.transform.position, at) <= Reach)
                {
                    VrRotaryController.Grab(wheel, hand);
                    return;
                }
        }
    }

    /// <summary>The controls (a helm) the hands turn.</summary>
    public static class VrRotaryController
    {
        /// <summary>Each control a hand turns now, with the hand (VrHandSlot).</summary>
        public static IDictionary ActiveByControl = new Dictionary<GoPointerButton, VrHandSlot>();

        /// <summary>The hand takes the wheel, which steers as it does for the game's pointer.</summary>
        internal static void Grab(GPButtonSteeringWheel wheel, VrHandSlot hand)
        {
            wheel.OnActivate(hand.Pointer);
            ActiveByControl[wheel] = hand;
        }

        /// <summary>The hand lets go of the control it turns; false when it turns none.</summary>
        internal static bool Release(VrHandSlot hand)
        {
            foreach (DictionaryEntry entry in ActiveByControl)
            {
                if (entry.Value != hand) continue;
                var control = (GoPointerButton)entry.Key;
                control.OnUnactivate(hand.Pointer);
                ActiveByControl.Remove(control);
                return true;
            }
            return false;
        }
    }
}
