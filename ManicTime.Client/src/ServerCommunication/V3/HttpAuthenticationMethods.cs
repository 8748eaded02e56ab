/*
 * String names for two HTTP authentication methods, NTLM and bearer.
 */
namespace ManicTime.Client.ServerCommunication.V3 {
	public static class HttpAuthenticationMethods {
		public static readonly string Ntlm = "ntlm";
		public static readonly string Bearer = "bearer";
	}
}
