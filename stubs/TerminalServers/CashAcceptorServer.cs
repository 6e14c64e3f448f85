// Stand-in for a banknote acceptor's HTTP service (POST .../sell and .../pay with a token); not the vendor's software.
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading;

namespace TerminalServers
{
    /// <summary>
    /// POST .../sell (payment) or .../pay (refund) with {"amount": 12.5} and the header
    /// Authorization equal to the token: 200; wrong token 401; bad amount 400; other paths 404.
    /// </summary>
    public sealed class CashAcceptorServer : HttpStubServer
    {
        private readonly string token;
        private int operations;

        private CashAcceptorServer(string token)
        {
            this.token = token;
        }

        public static CashAcceptorServer Start(int port, string token)
        {
            var server = new CashAcceptorServer(token);
            server.Listen(port);
            return server;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var operation = path.Substring(path.LastIndexOf('/') + 1);
            var status = operation != "sell" && operation != "pay" ? 404
                : request.HttpMethod != "POST" ? 405
                : request.Headers["Authorization"] != token ? 401
                : Amount(body) <= 0 ? 400
                : 200;
            var answer = new JObject { ["success"] = status == 200, ["operation"] = operation };
            if (status == 200)
            {
                answer["amount"] = Amount(body);
                answer["transactionId"] = Interlocked.Increment(ref operations);
            }
            Reply(response, status, answer);
        }

        private static decimal Amount(string body)
        {
            try
            {
                return (decimal?)JObject.Parse(body)["amount"] ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
