/*
 * Tracks one asset bundle through its download, its dependency list and a request count that
 * decides when it is unloaded. LoadMain is a coroutine that retries the download until a bundle
 * arrives and exposes state and progress for Log and LoadEndWait. increment and decrement count
 * the users, and the decrement that reaches zero unloads the bundle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaNex.Resource
{
	public class AssetBundleLoadObject
	{
		//------------------------------
		// Enum
		//------------------------------
		public enum STATE
		{
			INIT,       /// 生成直後.
			LOADWAIT,   /// ローダーにキューイングされた状態.
			RETRYWAIT,  /// エラーによってリトライ待ちの状態.
			NOWLOADING, /// ロード中.
			DEPENDENT_WAIT, /// 依存ファイルの読み込み待ち.
			LOAD_COMPLETE,  /// 読み込み完了.
			Error,      /// エラー.
		}

		//------------------------------
		// private Parameter
		//------------------------------
		private string _bundleName = string.Empty;
		private AssetBundle _bundleBody;
		private STATE _state;
		private int _requestCount;
		private float _progress;
		private string[] _dependentList;

		//------------------------------
		// public Parameter
		//------------------------------
		public string BundleName
		{
			get { return _bundleName; }
		}

		public string[] Dependencies
		{
			get { return _dependentList; }
		}

		public STATE State
		{
			get { return _state; }
		}

		public string Log
		{
			// A bundle "ui" at progress 0.453 with two requests reads "ui>NOWLOADING 45.3%
			// req(2)".
			get { return _bundleName + ">" + _state.ToString() + " " + (_progress * 100f).ToString("0.0") + "% req(" + _requestCount + ")"; }
		}

		public AssetBundle BundleBody
		{
			get { return _bundleBody; }
		}

		public float Progress
		{
			get { return _progress; }
		}

		//------------------------------
		// public Function
		//------------------------------
		public AssetBundleLoadObject(string bundleName, string[] dependencies)
		{
			_bundleName = bundleName;
			_dependentList = dependencies;
		}

		public void increment()
		{
			++_requestCount;
		}

		public bool decrement()
		{
			// Two increments then two decrements return false, then true, and the second one
			// unloads. Unload(false) keeps assets already loaded from the bundle. A count below
			// zero is clamped to 0 and still reports true.
			if (--_requestCount <= 0)
			{
				_requestCount = 0;
				if (_bundleBody != null)
				{
					_bundleBody.Unload(false);
					_bundleBody = null;
				}

				return true;
			}

			return false;
		}

        public void ForceRemove()
        {
            if (_bundleBody != null)
            {
                _bundleBody.Unload(false);
                _bundleBody = null;
            }
        }

		public System.Collections.IEnumerator LoadMain(string url, Hash128 hash)
		{
			this._state = STATE.LOADWAIT;

			bool isRetry = false;

			while (_bundleBody == null)
			{
				// Only a failed or stalled attempt waits 5 seconds. A finished attempt with no
				// error but no bundle retries on the next frame, and there is no attempt limit.
				if (isRetry)
				{
					this._state = STATE.RETRYWAIT;
					yield return new WaitForSeconds(5f);
				}

				this._state = STATE.NOWLOADING;

				using (WWW wwwObj = WWW.LoadFromCacheOrDownload(url, hash))
				{
					yield return LoadProgressWait(wwwObj);

					isRetry = (!wwwObj.isDone || !string.IsNullOrEmpty(wwwObj.error));
					_bundleBody = wwwObj.assetBundle;
				}

				yield return 0;
			}

			this._state = STATE.LOAD_COMPLETE;
		}

		private IEnumerator LoadProgressWait(WWW wwwObj)
		{
			this._progress = 0.0f;
			float oldProgress = 0f;
			float progressTime = 0f;
			// _progress keeps the last value sampled before isDone, so it may stay below 1 after a
			// success.
			while (!wwwObj.isDone)
			{
				this._progress = wwwObj.progress;

				if (oldProgress != wwwObj.progress)
				{
					progressTime = 0f;
					oldProgress = wwwObj.progress;
				}
				else
				{
					progressTime += Time.deltaTime;
					// After more than 3 seconds without a change, the wait ends with the WWW not
					// done, which marks the attempt for retry.
					if (progressTime > 3f)
					{
						// 3秒以上進捗が無い場合は中断.
						break;
					}
				}

				yield return 0;
			}
		}

		/// <summary>
		/// ロード終了を待つ.
		/// </summary>
		public IEnumerator LoadEndWait(System.Action callbackFunc)
		{
			// This waits only for LOAD_COMPLETE, so the callback runs once after a success and
			// never if loading does not finish.
			while (this._state != STATE.LOAD_COMPLETE)
			{
				yield return 0;
			}

			if (callbackFunc != null)
			{
				callbackFunc();
			}
		}
	}
}
