using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AppWWW
{
	/// <summary>
	/// Sends a request with WWW (GET without a form, else a POST of the form) and calls back exactly
	/// once: on timeout, on a network or HTTP error, on an answer that isn't JSON of the body's type, or
	/// with the body.
	/// </summary>
	public class RequestManager : WeldaNex.SingletonBase<RequestManager>
	{
		public static void Request<T>(string url, Dictionary<string, string> form, Action<T> callback, float timeout) where T : JsonResponce, new()
		{
			Instance.StartCoroutine(RequestRoutine(url, form, callback, timeout));
		}

		/// <summary>
		/// path is appended to the current environment's API base URL.
		/// </summary>
		public static void RequestApiBaseURL<T>(string path, Dictionary<string, string> form, Action<T> callback, float timeout) where T : JsonResponce, new()
		{
			Request(AppEnvironmentSettings.Instance.GetCurrentApiBaseURL() + path, form, callback, timeout);
		}

		private static IEnumerator RequestRoutine<T>(string url, Dictionary<string, string> form, Action<T> callback, float timeout) where T : JsonResponce, new()
		{
			var response = new T();
			WWW www;
			if (form == null)
			{
				www = new WWW(url);
			}
			else
			{
				var wwwForm = new WWWForm();
				foreach (var item in form)
				{
					wwwForm.AddField(item.Key, item.Value);
				}
				www = new WWW(url, wwwForm);
			}

			using (www)
			{
				float elapsed = 0f;
				while (!www.isDone)
				{
					if (elapsed >= timeout)
					{
						response.ErrorCode = ERROR_CODE.WWW_ERROR_TIMEOUT;
						callback(response);
						yield break;
					}
					elapsed += Time.deltaTime;
					yield return 0;
				}

				if (!string.IsNullOrEmpty(www.error))
				{
					Debug.LogErrorFormat("[AppWWW]request error. url={0} error={1}", url, www.error);
					response.ErrorCode = ERROR_CODE.WWW_ERROR_RESULT;
				}
				else if (!response.SetBody(www.text))
				{
					response.ErrorCode = ERROR_CODE.SET_RESULT_ERROR;
				}
			}
			callback(response);
		}
	}
}
