/*
 * Public set of three audio categories with fixed values 0, 1 and 2.
 */
namespace WeldaNex.Audio
{
	public enum AUDIO_TYPE
	{
		BGM = 0,
		SE = 1,
		VOICE = 2
	}
}
