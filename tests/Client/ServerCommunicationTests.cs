/*
 * Checks two things about the client's server communication. First, the HTTP client factory
 * refuses a self-signed TLS certificate until that certificate's thumbprint is saved as an
 * exception. Second, authentication results turn into exceptions whose message and status match
 * the failure. For the TLS case, a tiny HTTPS responder runs on a loopback socket in a background
 * task. A client is pointed at it and refused, the exception record is saved, and a second client
 * created afterwards succeeds.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.SslCertificates;
using Xunit;
using static Tests.Client.ClientTestHost;

namespace Tests.Client
{
    public class ServerCommunicationTests
    {
        [Fact]
        public async Task UntrustedCertificateIsAcceptedOnlyWhenItIsAnException()
        {
            using var host = new ClientTestHost();
            var client = host.StartClient(host.WriteSettings("tls"));
            // The certificate's subject is the loopback address and it is valid from one day back
            // to one day ahead, so it is current but not issued by a trusted authority.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is exported as PFX and loaded back so the server side of the
            // handshake has it together with its private key.
            using var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx), null);
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint to build the URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                try
                {
                    // Connections are served one at a time; each one reads a single request of up
                    // to 4096 bytes and answers with a fixed 200 response whose body is "{}",
                    // closing afterwards.
                    while (true)
                    {
                        using var connection = await listener.AcceptTcpClientAsync();
                        using var tls = new SslStream(connection.GetStream());
                        try
                        {
                            await tls.AuthenticateAsServerAsync(certificate);
                            await tls.ReadAsync(new byte[4096]);
                            await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}"));
                        }
                        catch (Exception) when (listener.Server.IsBound)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            var url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            var factory = client.Resolve<ServerHttpClientFactory>();

            // With no exception record, the certificate check fails and the request surfaces as
            // HttpRequestException.
            using (var refusing = factory.CreateClient(url, null, null, "test"))
                await Assert.ThrowsAsync<HttpRequestException>(() => refusing.GetAsync<TimelinesResource>("manictime/v3/timelines", None));
            // The exception is keyed by the certificate's thumbprint; the accepting client is
            // created only after this save.
            await client.Resolve<ISslCertificateExceptionDatabase>().SaveAsync(new SslCertificateException(certificate.Thumbprint, null, DateTime.UtcNow), None);
            using (var accepting = factory.CreateClient(url, null, null, "test"))
                Assert.Equal(HttpStatusCode.OK, (await accepting.GetAsync<TimelinesResource>("manictime/v3/timelines", None)).StatusCode);
            // Stopping the listener unblocks the accept loop, so the background task finishes.
            listener.Stop();
        }

        [Fact]
        public void AuthenticationExceptionTellsWhatFailed()
        {
            // An OAuth result gives the plain credentials message, while the other result type
            // ends its message by naming the 'Domain/Username' form.
            Assert.Equal("Invalid username or password.", ManicTimeAuthenticationException.Create(new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials)).Message);
            Assert.EndsWith("'Domain/Username'.", ManicTimeAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, null)).Message);
            // For an unsupported method, the method name passed in is quoted in the message and
            // the status is kept on the exception.
            var unsupported = ManicTimeAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, "ntlm"));
            Assert.Equal("Unsupported authentication method, should use 'ntlm' instead.", unsupported.Message);
            Assert.Equal(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, unsupported.AuthenticationStatus);
            // Even a Success result produces an exception, and that exception carries the Success
            // status.
            Assert.Equal(HttpAuthenticationStatus.Success, ManicTimeAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.Success, null)).AuthenticationStatus);
        }
    }
}
