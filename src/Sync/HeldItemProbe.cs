/*
 * Keeps the disabled physics proxy of a locally held item lined up with the item. This lets the
 * pickup collision checker receive trigger contacts. Tick checks the item with Probes, moves the
 * proxy with Place, makes the proxy's colliders enabled triggers and turns on collision detection.
 * Release undoes the trigger changes it made and, if the proxy is still disabled, turns its
 * colliders and detection off again. An exception in Tick stops the probe until Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal sealed class HeldItemProbe
    {
        private readonly List<Collider> _colliders = new List<Collider>();
        /// <summary>
        /// Only colliders this class switched to triggers, so Release reverts those and leaves
        /// colliders that were already triggers alone.
        /// </summary>
        private readonly List<Collider> _madeTrigger = new List<Collider>();
        private ShipItem _item;
        /// <summary>
        /// Set by the first exception in Tick; Tick then does nothing until Reset.
        /// </summary>
        private bool _failed;

        internal void Reset()
        {
            Release();
            _failed = false;
        }
        /// <summary>
        /// True only for the tracked item while it is still held.
        /// </summary>
        internal bool Holds(ShipItem item) => item != null && item == _item && item.held != null;

        internal void Tick(ShipItem held)
        {
            if (_failed)
                return;
            try
            {
                // Switching to another item releases the previous one first.
                if (held != _item)
                    Release();
                if (held == null || !Probes(held, out var irb, out var body))
                {
                    Release();
                    return;
                }
                // Tracked before posing, so if a later step throws, Release still cleans up this
                // item.
                _item = held;
                Place(held, irb.transform);

                // Native PickupCollisionChecker uses the physics trigger event as its
                // validation filter. Make the clone's actual model colliders triggers and
                // enable them; the native cleanup restores both.
                irb.GetComponentsInChildren(true, _colliders);
                foreach (var collider in _colliders)
                {
                    if (collider == null)
                        continue;
                    if (!collider.isTrigger)
                    {
                        collider.isTrigger = true;
                        _madeTrigger.Add(collider);
                    }
                    if (!collider.enabled)
                        collider.enabled = true;
                }
                _colliders.Clear();
                if (!body.detectCollisions)
                    body.detectCollisions = true;
                ItemSync.PruneCollisionChecker(held);
            }
            catch (Exception error)
            {
                _failed = true;
                Plugin.Logger.LogWarning("[HeldItemProbe] disabled: " + error);
                Release();
            }
        }

        /// <summary>
        /// Trigger changes are always reverted. Colliders and detection are turned off only while
        /// the proxy stays disabled, so a proxy that is back in normal use is left alone.
        /// </summary>
        internal void Release()
        {
            var item = _item;
            _item = null;
            _colliders.Clear();
            foreach (var collider in _madeTrigger)
            {
                if (collider != null)
                    collider.isTrigger = false;
            }
            _madeTrigger.Clear();

            if (item == null)
                return;
            try
            {
                var irb = item.GetItemRigidbody();
                if (irb == null || irb.enabled)
                    return;
                irb.GetComponentsInChildren(true, _colliders);
                foreach (var collider in _colliders)
                    if (collider != null && collider.enabled)
                        collider.enabled = false;
                _colliders.Clear();
                var body = irb.GetBody();
                if (body != null)
                    body.detectCollisions = false;
                ItemSync.ClearCollisionChecker(item);
            }
            catch (Exception error)
            {
                _colliders.Clear();
                Plugin.Logger.LogWarning("[HeldItemProbe] release: " + error.Message);
            }
        }

        /// <summary>
        /// The item must be held, have a collision checker, be active and not in a stove. Its proxy
        /// must be disabled, outside any inventory slot and backed by a kinematic body.
        /// </summary>
        private static bool Probes(ShipItem item, out ItemRigidbody irb, out Rigidbody body)
        {
            irb = null;
            body = null;
            if (item.held == null || item.colChecker == null || !item.gameObject.activeInHierarchy)
                return false;
            if (ItemComponents.InStove(item))
                return false;
            irb = item.GetItemRigidbody();
            if (irb == null || irb.enabled || irb.inStove || irb.GetCurrentInventorySlot() != null)
                return false;
            body = irb.GetBody();
            return body != null && body.isKinematic;
        }

        /// <summary>
        /// The item's pose relative to its actual boat is moved into walk collider space. An item 2
        /// m ahead of the boat's origin ends up 2 m ahead of the walk collider's origin, with the
        /// same relative rotation.
        /// </summary>
        private static void Place(ShipItem item, Transform proxy)
        {
            if (item.currentActualBoat != null && item.currentWalkCol != null)
            {
                var p = item.currentActualBoat.InverseTransformPoint(item.transform.position);
                var r = Quaternion.Inverse(item.currentActualBoat.rotation) * item.transform.rotation;
                proxy.position = item.currentWalkCol.TransformPoint(p);
                proxy.rotation = item.currentWalkCol.rotation * r;
                return;
            }
            proxy.position = item.transform.position;
            proxy.rotation = item.transform.rotation;
        }

    }
}
