/*
 * HttpClientHandler whose certificate callback accepts a server certificate only when the platform
 * reports no SSL policy errors, so a name mismatch, a chain error or a missing certificate fails
 * the connection.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace BankTerminalConnector.Terminals
{
    public class HttpClientHandlerInsecure : HttpClientHandler
    {
        public HttpClientHandlerInsecure()
        {
            this.ServerCertificateCustomValidationCallback =
                (HttpRequestMessage sender,
                    X509Certificate2 cert,
                    X509Chain chain,
                    SslPolicyErrors sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
        }
    }
}
