/*
 * Wraps one AudioClip in a component that creates its own AudioSource on first play and drives it
 * through play, pause, stop and coroutine fades. UpdateVolume sets the source's volume to the
 * product of three factors: a default volume, a mix factor set from outside, and a fade factor
 * that the fade coroutines step each frame. Every state change goes through SetState, which fires
 * the end callback when the state becomes STOP. That happens on Stop, at the end of a fade-out, or
 * when Update sees that a playing clip has finished. Play, Pause, Stop, FadeIn and FadeOut each
 * cancel any running fade first, so two fades never overlap.
 */
using UnityEngine;
using System.Collections;
using System;

namespace WeldaNex.Audio
{
	public class Player : CoreBehaviour
	{
		/// <summary>
		/// サウンドデータの共通文字列.
		/// </summary>
		private const string SOUNDDATA_FOOTER = "_SOUNDDATA";

		/// <summary>
		/// The clip is handed to the AudioSource only when that source is created, so setMainClip
		/// does not reach a source that already exists.
		/// </summary>
		[SerializeField, Tooltip("AudioClip")]
		private AudioClip _mainClip;

		/// <summary>
		/// サウンドの種類.
		/// </summary>
		[SerializeField, Tooltip("BGM, SE, VOICEの種別")]
		private AUDIO_TYPE _type;

		/// <summary>
		/// デフォルト音量.
		/// </summary>
		[SerializeField, Tooltip("デフォルト音量"), Range(0, 1)]
		private float _defaultVolume = 1f;

		/// <summary>
		/// 音量操作比率.
		/// </summary>
		private float _fadeVolumeFactor = 1f;

		/// <summary>
		/// The mix factor is set through setMixedVolumeFactor. Like the other setters, it takes
		/// effect only at the next UpdateVolume, such as the next Play or fade frame.
		/// </summary>
		private float _mixedVolumeFactor = 1f;

		private bool _is3DSound;
		/// <summary>
		/// Update checks for the end of a clip only in PLAY, so a paused or fading source is not
		/// treated as finished.
		/// </summary>
		private AUDIO_STATE _state;
		/// <summary>
		/// These fields are kept so StopFadeCorutine can stop the exact coroutine that FadeIn or
		/// FadeOut started. Each routine clears its own field when it completes.
		/// </summary>
		private IEnumerator fadeInIEnumerator;
		private IEnumerator fadeOutIEnumerator;
		private string _resID;
		/// <summary>
		/// The source is created lazily by SetUpAudioSource on the first play and reused after
		/// that. It is null until then, and the pause, stop, volume and fade paths check for that.
		/// </summary>
		private AudioSource _audiosource;

		public bool Is3DSound { get { return _is3DSound; } }

		public string ResID { get { return _resID; } }

		public AudioClip MainClip { get { return _mainClip; } }

		public AUDIO_TYPE Type { get { return _type; } }

		public bool IsStop { get { return _state == AUDIO_STATE.STOP; } }

		/// <summary>
		/// SetState calls this each time the state changes into STOP, so calling Stop twice in a
		/// row fires it once.
		/// </summary>
		public System.Action _endCB;

		/// <summary>
		/// setUpMain sets this to true only for BGM, and it is copied into the AudioSource's loop
		/// flag when the source is created.
		/// </summary>
		public bool _isLoop;

		/// <summary>
		/// 作成.
		/// </summary>
		public static Player Create(string resID, AudioClip mainClip, AUDIO_TYPE type, float defaultVolume)
		{
			// AddComponent runs Awake at once, while _resID is still empty, so Awake derives a
			// name-based ID that the assignment below then replaces with resID.
			GameObject obj = new GameObject(resID);
			Player ret = obj.AddComponent<Player>();
			ret._mainClip = mainClip;
			ret._type = type;
			ret._defaultVolume = defaultVolume;
			ret._resID = resID;

			Debug.LogFormat("[WeldaNex.Audio]Create audio.Player. resid={0}", resID);
			return ret;
		}

		/// <summary>
		/// 音量を更新.
		/// </summary>
		public virtual void UpdateVolume()
		{
			if (_audiosource != null)
			{
				// Example: default 0.8, mix 0.5 and fade 0.5 give a volume of 0.8 × 0.5 × 0.5 =
				// 0.2.
				_audiosource.volume = _defaultVolume * _mixedVolumeFactor * _fadeVolumeFactor;
			}
		}

		/// <summary>
		/// 再生.
		/// </summary>
		public virtual void Play(ulong delay = 0)
		{
			StopFadeCorutine();
			PlayRoutine(delay);
		}

		/// <summary>
		/// 一時停止.
		/// </summary>
		public virtual void Pause()
		{
			StopFadeCorutine();
			PauseRoutine();
		}

		/// <summary>
		/// 停止.
		/// </summary>
		public virtual void Stop()
		{
			StopFadeCorutine();
			StopRoutine();
		}

		/// <summary>
		/// フェードイン.
		/// </summary>
		public virtual void FadeIn(float fadeTime)
		{
			StopFadeCorutine();
			fadeInIEnumerator = FadeInRoutine(fadeTime);
			StartCoroutine(fadeInIEnumerator);
		}

		/// <summary>
		/// フェードアウト.
		/// </summary>
		public virtual void FadeOut(float fadeTime)
		{
			StopFadeCorutine();
			fadeOutIEnumerator = FadeOutRoutine(fadeTime);
			StartCoroutine(fadeOutIEnumerator);
		}

		/// <summary>
		/// Audioコンポーネントのボリューム設定.
		/// </summary>
		public void setDefaultVolume(float value)
		{
			_defaultVolume = value;
		}

		public void setMixedVolumeFactor(float value)
		{
			_mixedVolumeFactor = value;
		}

		public void setMainClip(AudioClip mainClip)
		{
			_mainClip = mainClip;
		}

		#region UnityEvent.

		/// <summary>
		/// 初期化.
		/// </summary>
		void Awake()
		{
			if (string.IsNullOrEmpty(_resID))
			{
				// This is the fallback ID for instances not made by Create: a clone named
				// "bgm_title(Clone)" gets "RES_ID_BGM_TITLE".
				_resID = "RES_ID_" + this.name.Replace("(Clone)", string.Empty).ToUpper();
			}
		}

		/// <summary>
		/// 毎フレーム呼び出し.
		/// </summary>
		void Update()
		{
			switch (_state)
			{
			case AUDIO_STATE.PLAY:
				// A non-looping clip stops playing on its own at its end. This check moves the
				// state to STOP so the end callback runs.
				if (_audiosource != null && !_audiosource.isPlaying)
				{
					StopRoutine();
				}

				break;
			default:
				break;
			}
		}

		#endregion

		private void SetState(AUDIO_STATE state)
		{
			// The callback fires only on a real change, so repeated STOP requests do not call it
			// again.
			if (_state != state)
			{
				switch (state)
				{
				case AUDIO_STATE.STOP:
					if (_endCB != null)
					{
						_endCB();
					}
					break;
				default:
					break;
				}
			}

			_state = state;
		}

		private void StopFadeCorutine()
		{
			if (fadeInIEnumerator != null)
			{
				StopCoroutine(fadeInIEnumerator);
				fadeInIEnumerator = null;
			}

			if (fadeOutIEnumerator != null)
			{
				StopCoroutine(fadeOutIEnumerator);
				fadeOutIEnumerator = null;
			}
		}

		private void PlayRoutine(ulong delay = 0)
		{
			// An existing source is reused, so its clip, loop flag and priority are fixed at the
			// first play.
			_audiosource = SetUpAudioSource(_audiosource);
			// This clears any fade level left by a cancelled fade, so a plain Play always starts
			// at default × mix volume.
			_fadeVolumeFactor = 1f;
			UpdateVolume();
			// This AudioSource.Play overload takes its delay as a number of samples.
			_audiosource.Play(delay);

			SetState(AUDIO_STATE.PLAY);
		}

		private void PauseRoutine()
		{
			if (_audiosource != null)
			{
				_audiosource.Pause();
			}

			SetState(AUDIO_STATE.PAUSE);
		}

		private void StopRoutine()
		{
			if (_audiosource != null)
			{
				_audiosource.Stop();
			}

			SetState(AUDIO_STATE.STOP);
		}

		private IEnumerator FadeInRoutine(float fadeTime)
		{
			// PlayRoutine sets full volume, but the fade factor drops to 0 in the same frame
			// before the first yield, so nothing is heard at full level.
			PlayRoutine(0);
			SetState(AUDIO_STATE.FADEIN);

			float progress = 0f;
			_fadeVolumeFactor = 0f;
			UpdateVolume();

			while (progress < 1f)
			{
				// With fadeTime 2 and 0.5 s frames, progress goes 0.25, 0.5, 0.75, 1.0, so the
				// loop ends after four frames. The lines after the loop then pin the level
				// exactly.
				progress += Time.deltaTime / fadeTime;
				_fadeVolumeFactor = Mathf.Lerp(0f, 1f, progress);
				UpdateVolume();

				yield return 0;
			}

			_fadeVolumeFactor = 1f;
			UpdateVolume();
			SetState(AUDIO_STATE.PLAY);
			fadeInIEnumerator = null;
		}

		private IEnumerator FadeOutRoutine(float fadeTime)
		{
			// A source that exists but is not playing, such as a paused or finished one, is
			// stopped at once without a fade. With no source yet, the fade still runs its timing
			// and then stops.
			if (_audiosource != null && !_audiosource.isPlaying)
			{
				SetState(AUDIO_STATE.STOP);
				yield break;
			}

			SetState(AUDIO_STATE.FADEOUT);

			float progress = 0f;
			_fadeVolumeFactor = 1f;
			UpdateVolume();

			while (progress < 1f)
			{
				progress += Time.deltaTime / fadeTime;
				_fadeVolumeFactor = Mathf.Lerp(1f, 0f, progress);
				UpdateVolume();

				yield return 0;
			}

			_fadeVolumeFactor = 0f;
			UpdateVolume();
			StopRoutine();
			fadeOutIEnumerator = null;
		}

		protected override void OnDestroySafety()
		{}

		public virtual void setUpMain(bool is3D)
		{
			// inspecter初期化.
			if (_mainClip != null)
			{
				// The upper-cased name is checked for BGM, then VOICE, then SE, so "bgm_se01"
				// becomes BGM. A name with none of these keeps the current type.
				if (_mainClip.name.ToUpper().Contains("BGM"))
				{
					_type = AUDIO_TYPE.BGM;
				}
				else if (_mainClip.name.ToUpper().Contains("VOICE"))
				{
					_type = AUDIO_TYPE.VOICE;
				}
				else if (_mainClip.name.ToUpper().Contains("SE"))
				{
					_type = AUDIO_TYPE.SE;
				}
			}

			_is3DSound = is3D;
			// The loop flag is derived after type detection, so only BGM clips loop.
			_isLoop = (_type == AUDIO_TYPE.BGM);
		}

		private AudioSource SetUpAudioSource(AudioSource source)
		{
			if (source != null)
			{
				return source;
			}

			source = gameObject.AddComponent<AudioSource>();

			source.clip = _mainClip;
			source.playOnAwake = false;
			source.mute = false;
			source.bypassEffects = false;
			source.bypassListenerEffects = false;
			source.bypassReverbZones = false;
			// The source starts silent, and PlayRoutine calls UpdateVolume right after creating it
			// to set the real level before playing.
			source.volume = 0f;
			source.pitch = 1f;
			source.loop = _isLoop;

			// In Unity a lower number means higher priority, so BGM is cut last when voices run
			// short, then VOICE, then everything else.
			switch (_type)
			{
			case AUDIO_TYPE.BGM:
				source.priority = 10;
				break;
			case AUDIO_TYPE.VOICE:
				source.priority = 100;
				break;
			default:
				source.priority = 200;
				break;
			}

			return source;
		}
	}
}
