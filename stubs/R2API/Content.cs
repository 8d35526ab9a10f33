// Stand-in for R2API's LanguageAPI (tokens into the game's Language table) and PrefabAPI (prefab copies kept out of the scene).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            RoR2.Language.SetToken(key, value);
        }

        public static void Add(string key, string value, string language)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(language)) RoR2.Language.SetToken(key, value);
            else RoR2.Language.SetToken(key, value, language);
        }
    }

    public static class PrefabAPI
    {
        private static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        // The prefabs given a NetworkIdentity for the network (registerNetwork true), in the order made.

        // The engine's inactive prefab holder: copies under it stay out of play (no Awake, Update...) until instantiated themselves.
        private static Transform Holder => StandIn.Engine.PrefabRoot.transform;

        public static GameObject InstantiateClone(GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            GameObject copy = UnityEngine.Object.Instantiate(g, Holder);
            copy.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(copy);
            return copy;
        }

        public static GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Holder, false);
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefab) throw new ArgumentNullException(nameof(prefab));
            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>() ?? prefab.AddComponent<NetworkIdentity>();
            // Its own asset id from its name, so a copy is not taken for the prefab it was cloned from.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                identity.assetId = NetworkHash128.FromBytes(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(prefab.name)));
            if (!networkPrefabs.Contains(prefab)) networkPrefabs.Add(prefab);
        }
    }
}

namespace RoR2
{
    // Stand-in for the game's LegacyResourcesAPI (kept here with R2API's loaders): the game's content found by its old Resources path.
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            return StandIn.Game.LoadLegacy(path) as T ?? Resources.Load<T>(path);
        }
    }
}
