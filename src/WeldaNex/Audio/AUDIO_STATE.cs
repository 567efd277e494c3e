/*
 * Internal set of six audio states with fixed values 0 through 5.
 */
namespace WeldaNex.Audio
{
	internal enum AUDIO_STATE
	{
		INIT = 0,
		PLAY = 1,
		STOP = 2,
		PAUSE = 3,
		FADEIN = 4,
		FADEOUT = 5
	}
}
