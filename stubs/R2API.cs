// Stands in for the modding library's language and prefab helpers.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class PrefabAPI
    {
        // A networked object that lives in no scene, to be copied with Instantiate.
        public static GameObject CreateEmptyPrefab(string name)
        {
            var prefab = GameObject.Prefab(name);
            prefab.AddComponent<NetworkIdentity>();
            return prefab;
        }
    }
}
