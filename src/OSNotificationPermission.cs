/// <summary>
/// Three notification permission states with fixed values 0, 1 and 2.
/// </summary>
public enum OSNotificationPermission
{
	NotDetermined = 0,
	Denied = 1,
	Authorized = 2
}
