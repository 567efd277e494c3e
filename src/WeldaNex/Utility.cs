/*
 * Static helpers for instantiating a prefab under a parent Transform.
 */
using UnityEngine;

namespace WeldaNex
{
	/// <summary>
	/// 汎用機能クラス.
	/// </summary>
	public abstract class Utility
	{
		/// <summary>
		/// A private constructor on an abstract class keeps it from being created or extended
		/// elsewhere.
		/// </summary>
		private Utility()
		{}

        /// <summary>
        /// 指定Prefabをオーナーを指定して生成.
        /// </summary>
        public static GameObject CreateWork(GameObject prefab, Transform owner)
        {
            // The prefab's own position becomes the local offset under owner.
            return CreateWork(prefab, owner, prefab.transform.position);
        }

        /// <summary>
        /// 指定Prefabをオーナーを指定して生成.
        /// </summary>
        public static GameObject CreateWork(GameObject prefab, Transform owner, Vector3 pos)
        {
            var obj = UnityEngine.Object.Instantiate(prefab);
            // Setting parent keeps the world pose, so position and scale are reset in local space
            // right after, while rotation keeps its world value.
            obj.transform.parent = owner;
            obj.transform.localPosition = pos;
            obj.transform.localScale = prefab.transform.localScale;

            return obj;
        }
	}
}
