/*
 * Numeric codes in the AppWWW namespace that separate no error from three failure kinds.
 */
namespace AppWWW
{
	public enum ERROR_CODE
	{
		NONE = 0,
		WWW_ERROR_RESULT = 1,
		WWW_ERROR_TIMEOUT = 2,
		SET_RESULT_ERROR = 3
	}
}
