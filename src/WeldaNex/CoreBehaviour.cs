/*
 * Base component that caches its GameObject and Transform on first access. It forwards Unity's
 * enable, disable and destroy events to overridable hooks only while the game is playing and not
 * quitting.
 */
using UnityEngine;

namespace WeldaNex
{
	public abstract class CoreBehaviour : MonoBehaviour
	{
		private GameObject _cachedGameObject;
		public GameObject CacheGameObject
		{
			get
			{
				if (_cachedGameObject == null)
				{
					return _cachedGameObject = gameObject;
				}
				return _cachedGameObject;
			}
		}
		private Transform _cachedTransform;
		public Transform CacheTransform
		{
			get
			{
				if (_cachedTransform == null)
				{
					return _cachedTransform = GetComponent<Transform>();
				}
				return _cachedTransform;
			}
		}

		/// <summary>
		/// This flag is static, so every CoreBehaviour shares it. Once the first OnApplicationQuit
		/// sets it, no instance forwards lifecycle hooks again, and teardown at quit skips subclass
		/// code.
		/// </summary>
		private static bool isApplicationQuitting = false;

		private void OnApplicationQuit()
		{
			if (!isApplicationQuitting)
			{
				isApplicationQuitting = true;
			}
		}

		// safe method

		private void OnEnable()
		{
			if (!isApplicationQuitting && Application.isPlaying)
			{
				OnEnableSafety();
			}
		}

		private void OnDisable()
		{
			if (!isApplicationQuitting && Application.isPlaying)
			{
				OnDisableSafety();
			}
		}

		private void OnDestroy()
		{
			if (!isApplicationQuitting && Application.isPlaying)
			{
				OnDestroySafety();
			}
		}

		// virtual method

		protected virtual void OnEnableSafety()
		{
		}

		protected virtual void OnDisableSafety()
		{
		}

		protected virtual void OnDestroySafety()
		{
		}
	}
}
