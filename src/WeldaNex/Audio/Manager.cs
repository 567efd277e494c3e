using UnityEngine;
using System.Collections.Generic;

namespace WeldaNex.Audio
{
	/// <summary>
	/// Plays sounds by resource ID: one Player per ID, made on its first Play and reused after.
	/// </summary>
	public class Manager : SingletonBase<Manager>
	{
		//----------------------------------------------------------
		// Private Parameter.
		//----------------------------------------------------------
		private Dictionary<string, Player> _playerDic = new Dictionary<string, Player>();

		//----------------------------------------------------------
		// Static Function
		//----------------------------------------------------------
		/// <summary>
		/// Plays: a looping play is made a BGM and any other an SE, until setUpMain corrects the
		/// type from the clip's name; a fadeTime above 0 fades in.
		/// </summary>
		public static void Play(string resID, float volume, bool loop, float fadeTime, System.Action onComplete)
		{
			Instance.play(resID, volume, loop, fadeTime, onComplete);
		}

		/// <summary>
		/// Stops; an ID with no player does nothing.
		/// </summary>
		public static void Stop(string resID, bool fade, float fadeTime)
		{
			Player player;
			if (Instance._playerDic.TryGetValue(resID, out player))
			{
				stop(player, fade, fadeTime);
			}
		}

		/// <summary>
		/// 種別指定で全停止.
		/// </summary>
		public static void StopAllAtType(AUDIO_TYPE type, bool fade, float fadeTime)
		{
			foreach (var player in Instance._playerDic.Values)
			{
				if (player.Type == type)
				{
					stop(player, fade, fadeTime);
				}
			}
		}

		//----------------------------------------------------------
		// Function
		//----------------------------------------------------------
		private void play(string resID, float volume, bool loop, float fadeTime, System.Action onComplete)
		{
			WeldaNex.Resource.Manager.Instance.GetObject<AudioClip>(resID, (id, obj) =>
			{
				AudioClip clip = obj as AudioClip;
				if (clip == null)
				{
					return;
				}

				Player player;
				if (!_playerDic.TryGetValue(id, out player))
				{
					player = Player.Create(id, clip, loop ? AUDIO_TYPE.BGM : AUDIO_TYPE.SE, volume);
					player.setUpMain(false);
					_playerDic.Add(id, player);
				}
				player.setDefaultVolume(volume);
				player._isLoop = loop;
				player._endCB = onComplete;

				if (fadeTime > 0f)
				{
					player.FadeIn(fadeTime);
				}
				else
				{
					player.Play();
				}
			});
		}

		private static void stop(Player player, bool fade, float fadeTime)
		{
			if (fade)
			{
				player.FadeOut(fadeTime);
			}
			else
			{
				player.Stop();
			}
		}
	}
}
