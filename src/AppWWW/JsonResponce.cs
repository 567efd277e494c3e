using System;
using UnityEngine;

namespace AppWWW
{
	/// <summary>
	/// The answer RequestManager hands back: ErrorCode, and the body read from the answer's JSON.
	/// </summary>
	public abstract class JsonResponce
	{
		public ERROR_CODE ErrorCode = ERROR_CODE.NONE;

		/// <summary>
		/// Reads the body from the answer's text; false when it is not JSON of the body's type.
		/// </summary>
		internal abstract bool SetBody(string json);
	}

	public class JsonResponce<T> : JsonResponce where T : class
	{
		public T Body;

		internal override bool SetBody(string json)
		{
			try
			{
				Body = JsonUtility.FromJson<T>(json);
			}
			catch (Exception)
			{
				Body = null;
			}
			return Body != null;
		}
	}
}
