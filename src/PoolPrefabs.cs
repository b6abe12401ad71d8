using Photon.Pun;
using UnityEngine;

namespace BriraRex
{
    /// <summary>Photon 预制体池的 key 查询（生成网络钱袋用）。</summary>
    internal static class PoolPrefabs
    {
        /// <summary>The key under which the default pool holds this prefab, else null.</summary>
        internal static string KeyFor(GameObject prefab)
        {
            if (prefab == null || !(PhotonNetwork.PrefabPool is DefaultPool pool)) return null;
            foreach (var pair in pool.ResourceCache)
                if (pair.Value == prefab) return pair.Key;
            return null;
        }

        /// <summary>True when the pool holds the key or Resources can load it.</summary>
        internal static bool KeyExists(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (PhotonNetwork.PrefabPool is DefaultPool pool && pool.ResourceCache.ContainsKey(key)) return true;
            return Resources.Load(key) != null;
        }
    }
}
