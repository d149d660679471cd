// Stand-in for the Hooks Hang More mod (a BepInEx plug-in): hooks that items hang on. Its hook is the
// item named "hook" (a content mod's item, installed in a slot by the game folder's items.txt). Every
// ship item gets an AttachableItem and every hook an AttachableItemHolder as they appear. The right
// mouse button with an item in hand hangs it on the nearest free hook within 3 m (AttachItem, then
// the hand lets go); the item stays under the hook, still, until a pointer picks it up, which takes
// it off the hook (DetachItem). HHM_Plugin.AttachedItems pairs each hung item with its hook.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HooksHangMore
{
    [BepInPlugin("com.hookauthor.hookshangmore", "Hooks Hang More", "1.0.0")]
    public class HHM_Plugin : BaseUnityPlugin
    {
        private const float Reach = 3f;

        /// <summary>Each hung item and the hook it hangs on.</summary>
        public static Dictionary<PickupableItem, AttachableItemHolder> AttachedItems { get; } =
            new Dictionary<PickupableItem, AttachableItemHolder>();

        private void Awake()
        {
            new Harmony("com.hookauthor.hookshangmore").Patch(AccessTools.Method(typeof(GoPointer), nameof(GoPointer.PickUpItem)),
                postfix: new HarmonyMethod(typeof(HHM_Plugin), nameof(TakenOff)));
        }

        private void Update()
        {
            foreach (ShipItem item in FindObjectsOfType<ShipItem>())
            {
                if (item.GetComponent<AttachableItem>() == null) item.gameObject.AddComponent<AttachableItem>();
                if (item.name == "hook" && item.GetComponent<AttachableItemHolder>() == null) item.gameObject.AddComponent<AttachableItemHolder>();
            }
            GoPointer pointer = FindObjectOfType<GoPointer>();
            PickupableItem held = pointer != null ? pointer.GetHeldItem() : null;
            if (held == null || !Input.GetKeyDown(KeyCode.Mouse1)) return;
            AttachableItemHolder hook = Nearest(held);
            if (hook == null) return;
            hook.AttachItem(held);
            pointer.DropItem();
        }

        private static AttachableItemHolder Nearest(PickupableItem item)
        {
            AttachableItemHolder best = null;
            float bestDistance = Reach;
            foreach (AttachableItemHolder hook in FindObjectsOfType<AttachableItemHolder>())
            {
                float distance = Vector3.Distance(hook.transform.position, item.transform.position);
                if (hook.AttachedItem == null && hook.gameObject != item.gameObject && distance <= bestDistance)
                {
                    best = hook;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>A pointer took a hung item in hand: it comes off its hook.</summary>
        private static void TakenOff(PickupableItem item)
        {
            AttachableItem attachable = item != null && item.held != null ? item.GetComponent<AttachableItem>() : null;
            if (attachable != null && attachable.Holder != null) attachable.Holder.DetachItem();
        }
    }

    /// <summary>An item that can hang on a hook.</summary>
    public class AttachableItem : MonoBehaviour
    {
        /// <summary>The hook it hangs on, or null.</summary>
        public AttachableItemHolder Holder { get; set; }
    }

    /// <summary>A hook: holds one item, hung under it.</summary>
    public class AttachableItemHolder : MonoBehaviour
    {
        /// <summary>The item on the hook, or null.</summary>
        public PickupableItem AttachedItem { get; private set; }

        /// <summary>Hangs the item on this hook: under it, still, parented to it.</summary>
        public void AttachItem(PickupableItem item)
        {
            AttachedItem = item;
            HHM_Plugin.AttachedItems[item] = this;
            AttachableItem attachable = item.GetComponent<AttachableItem>();
            if (attachable != null) attachable.Holder = this;
            item.transform.SetParent(transform, true);
            item.transform.position = transform.position + Vector3.down * 0.2f;
            Rigidbody body = item.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
        }

        /// <summary>Takes the item off the hook; it keeps where it is, in the hand or under the hook.</summary>
        public void DetachItem()
        {
            PickupableItem item = AttachedItem;
            if (item == null) return;
            AttachedItem = null;
            HHM_Plugin.AttachedItems.Remove(item);
            AttachableItem attachable = item.GetComponent<AttachableItem>();
            if (attachable != null) attachable.Holder = null;
            if (item.transform.parent == transform) item.transform.SetParent(transform.parent, true);
        }

        private void LateUpdate()
        {
            if (AttachedItem == null || AttachedItem.held != null) return;
            AttachedItem.transform.position = transform.position + Vector3.down * 0.2f;
            Rigidbody body = AttachedItem.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
        }
    }
}
