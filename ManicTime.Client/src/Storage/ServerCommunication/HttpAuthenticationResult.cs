namespace ManicTime.Client.Storage.ServerCommunication
{
    /// <summary>
    /// How an attempt to sign in to a server ended; SupportedAuthenticationMethod names the scheme a server asked for instead.
    /// </summary>
    public class HttpAuthenticationResult
    {
        public HttpAuthenticationResult(HttpAuthenticationStatus status, string supportedAuthenticationMethod)
        {
            Status = status;
            SupportedAuthenticationMethod = supportedAuthenticationMethod;
        }

        public HttpAuthenticationStatus Status { get; }
        public string SupportedAuthenticationMethod { get; }
    }

    /// <summary>
    /// The result of signing in with a user name and password for a bearer token.
    /// </summary>
    public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
    {
        public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status) : base(status, null)
        {
        }
    }
}
