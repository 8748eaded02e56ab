/*
 * Carries an authentication failure together with the HttpAuthenticationStatus that caused it, so
 * callers can branch on the status rather than parse the message. The static Create factory turns
 * an HttpAuthenticationResult into an instance, choosing the message from the status and, for bad
 * credentials, from the kind of result. Create only builds the exception; throwing it is left to
 * the caller.
 */
using System.Security.Authentication;

namespace ManicTime.Client.Storage.ServerCommunication
{
    public class ManicTimeAuthenticationException : AuthenticationException
    {
        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(HttpAuthenticationStatus httpAuthenticationStatus, string message)
            : base(message)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        public ManicTimeAuthenticationException(
            HttpAuthenticationStatus httpAuthenticationStatus,
            string message,
            System.Exception innerException)
            : base(message, innerException)
        {
            AuthenticationStatus = httpAuthenticationStatus;
        }

        /// <summary>
        /// Set once by whichever constructor ran and read-only afterwards.
        /// </summary>
        public HttpAuthenticationStatus AuthenticationStatus { get; }

        public static ManicTimeAuthenticationException Create(HttpAuthenticationResult authenticationResult)
        {
            switch (authenticationResult.Status)
            {
                case HttpAuthenticationStatus.InvalidCredentials:
                    // OAuth results get the plain message, while every other result type adds a
                    // hint about the 'Domain/Username' format.
                    return authenticationResult is OAuthHttpAuthenticationResult
                        ? new ManicTimeAuthenticationException(
                            authenticationResult.Status,
                            "Invalid username or password.")
                        : new ManicTimeAuthenticationException(
                            authenticationResult.Status,
                            "Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.");
                case HttpAuthenticationStatus.UnsupportedAuthenticationMethod:
                    return new ManicTimeAuthenticationException(
                        authenticationResult.Status,
                        $"Unsupported authentication method, should use '{authenticationResult.SupportedAuthenticationMethod}' instead.");
                default:
                    // Any other status gives an exception whose status is Success, not the input
                    // status, and which has no custom message.
                    return new ManicTimeAuthenticationException(HttpAuthenticationStatus.Success);
            }
        }
    }
}
