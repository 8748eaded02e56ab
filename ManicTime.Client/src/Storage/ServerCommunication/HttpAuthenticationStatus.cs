// ReSharper disable once CheckNamespace
namespace ManicTime.Client.Storage.ServerCommunication
{
	/// <summary>
	/// Result of an HTTP authentication attempt.
	/// </summary>
	public enum HttpAuthenticationStatus
	{
		Success,
		InvalidCredentials,
		UnsupportedAuthenticationMethod,
	}
}
