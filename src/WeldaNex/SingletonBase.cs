/*
 * Gives each component type T one lazily created instance, added to a shared root GameObject that
 * is found or made by name on first access.
 */
using UnityEngine;

namespace WeldaNex
{
	public class SingletonBase<T> : CoreBehaviour where T : CoreBehaviour
	{
		/// <summary>
		/// These fields are separate for each T, but every T finds the same root by its name, so
		/// all singletons share one GameObject.
		/// </summary>
		private static GameObject _managerRoot = null;
		private static T _instance = null;

		/// <summary>
		/// シングルトンインスタンス実装.
		/// </summary>
		public static T Instance
		{
			get
			{
                if (_managerRoot == null)
                {
                    _managerRoot = GameObject.Find("WeldaNexManagerRoot");
                    if (_managerRoot == null)
                    {
                        _managerRoot = new GameObject ("WeldaNexManagerRoot");
                    }
                }

                // Unity's null check also treats a destroyed component as missing, so a new one is
                // added.
                if (_instance == null)
                {
                    _instance = _managerRoot.AddComponent<T>();
                }

                return _instance;
			}
		}
	}
}
