/*
 * Builds and checks per-slot fingerprints of the prefab directory, so host and guest agree on what
 * each saved prefab index means. Capture fills a manifest with a hashed identity for each non-null
 * slot. WorldItemProblem checks a host save and manifest against local slots, LiveItemProblem
 * checks a single slot, and PersonalItemProblem checks the joined world itself. Each check returns
 * a readable problem string, or null when it passes. Identify hashes a prefab's name, component
 * types, index, category, firewood and sorted mesh names with SHA-256.
 */
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Shared world save prefabIndex values refer to PrefabsDirectory slots.
    // Every installed player must name the same package in each slot. Hash a
    // stable load-time footprint instead of memory mutated while playing.
    internal static class SharedPrefabRegistry
    {
        internal static bool TryGetDirectory(out GameObject[] entries)
        {
            var directory = PrefabsDirectory.instance;
            // entries is left null when the instance or its shipItems is missing; an empty
            // directory also reports false.
            entries = directory != null && directory.shipItems != null ? directory.directory : null;
            return entries != null && entries.Length != 0;
        }

        internal static void Capture(GameObject[] entries, JoinWorldManifest manifest)
        {
            // One SHA-256 instance serves every slot; null slots are left out, so keys keep their
            // real indices: with only slots 0 and 2 filled, the keys are 0 and 2.
            using (var hash = SHA256.Create())
                for (int i = 0; i < entries.Length; i++)
                    if (entries[i] != null) manifest.Prefabs.Add(i, Identify(entries[i], hash));
        }

        internal static string WorldItemProblem(JoinWorldManifest host, GameObject[] local,
            SaveContainer world, out bool waiting)
        {
            // waiting is set only when the save needs a slot this side lacks; every other problem
            // leaves it false.
            waiting = false;
            if (world.savedPrefabs == null) return "the host's save is missing its item list";
            foreach (var saved in world.savedPrefabs)
            {
                if (saved == null) return "the host's save contains an empty item record";
                // Personal belt items are skipped here; PersonalItemProblem checks them against
                // local slots.
                if (CoopProfile.IsPersonalBelt(saved)) continue;
                // A slot that the save uses but the host's manifest lacks is reported through the
                // host's own message.
                if (!host.Prefabs.ContainsKey(saved.prefabIndex))
                    return host.ItemProblem(saved.prefabIndex);
                // Negative, out-of-range or empty local slots set waiting before returning.
                if (saved.prefabIndex < 0 || saved.prefabIndex >= local.Length || local[saved.prefabIndex] == null)
                {
                    waiting = true;
                    return host.ItemProblem(saved.prefabIndex);
                }
                if (local[saved.prefabIndex].GetComponent<SaveablePrefab>() == null)
                    return "the host's save uses item slot " + saved.prefabIndex + " without a saveable prefab";
            }

            // Detect package drift before joining. Host slots that are not
            // installed here are skipped so unused content is not a blanket
            // failure.
            using (var hash = SHA256.Create())
                foreach (var pair in host.Prefabs)
                {
                    // Slots beyond the local directory or empty here are skipped, so only slots
                    // present on both sides are compared.
                    if (pair.Key >= local.Length || local[pair.Key] == null) continue;
                    string problem = host.ItemProblem(pair.Key, Identify(local[pair.Key], hash));
                    if (problem != null) return problem;
                }
            return null;
        }

        // Server-owned live requests only need their one slot; they must not
        // adopt or reject the guest's unrelated world.
        internal static string LiveItemProblem(JoinWorldManifest host, int index, GameObject local)
        {
            // A missing local prefab or host slot is reported without hashing.
            if (local == null || !host.Prefabs.ContainsKey(index)) return host.ItemProblem(index);
            using (var hash = SHA256.Create())
                return host.ItemProblem(index, Identify(local, hash));
        }

        // Checks every item of the joined world, personal belt included,
        // against the locally installed slots.
        internal static string PersonalItemProblem(GameObject[] local, SaveContainer world)
        {
            // A save with no item list passes here; WorldItemProblem reports that case.
            if (world.savedPrefabs == null) return null;
            foreach (var saved in world.savedPrefabs)
                if (saved == null || saved.prefabIndex < 0 || saved.prefabIndex >= local.Length ||
                    local[saved.prefabIndex] == null || local[saved.prefabIndex].GetComponent<SaveablePrefab>() == null)
                    return "the joined world or your personal belt references an item that is not installed here (slot " +
                        (saved != null ? saved.prefabIndex.ToString() : "unknown") + "). Install its package and restart";
            return null;
        }

        /// <summary>
        /// Changing what is written, or its order, changes every fingerprint, so both sides must
        /// use the same layout.
        /// </summary>
        private static JoinWorldManifest.PrefabIdentity Identify(GameObject prefab, HashAlgorithm hash)
        {
            string key = prefab.name;
            var ship = prefab.GetComponent<ShipItem>();
            var saveable = prefab.GetComponent<SaveablePrefab>();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter length-prefixes strings, so adjacent fields cannot run into one
                // another.
                writer.Write(key);
                // Full names identify a component's source type. Assembly/type
                // tags distinguish packages that reuse the same Unity name.
                writer.Write(TypeName(ship));
                writer.Write(TypeName(saveable));
                writer.Write(TypeName(prefab.GetComponent<Good>()));
                // -1 stands for a missing SaveablePrefab; the ship fields are written only when a
                // ShipItem exists.
                writer.Write(saveable != null ? saveable.prefabIndex : -1);
                if (ship != null) { writer.Write((int)ship.category); writer.Write(ship.firewoodAmount); }
                WriteMeshNames(writer, prefab);
                writer.Flush();
                // Rewinds so the hash reads the written bytes from the start.
                stream.Position = 0;
                byte[] fingerprint = hash.ComputeHash(stream);
                // Keeps the first 16 of SHA-256's 32 bytes.
                System.Array.Resize(ref fingerprint, 16);
                return new JoinWorldManifest.PrefabIdentity(key, fingerprint);
            }
        }

        private static string TypeName(Component component)
        {
            // A missing component writes an empty name; type Ns.T from assembly A gives A:Ns.T.
            if (component == null) return "";
            var type = component.GetType();
            return type.Assembly.GetName().Name + ":" + type.FullName;
        }

        private static void WriteMeshNames(BinaryWriter writer, GameObject prefab)
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (mesh != null && mesh.sharedMesh != null) names.Add(mesh.sharedMesh.name);
            // Ordinal sorting makes the result independent of child order; the count is written
            // before the names.
            names.Sort(System.StringComparer.Ordinal);
            writer.Write(names.Count);
            foreach (string name in names) writer.Write(name);
        }
    }
}
