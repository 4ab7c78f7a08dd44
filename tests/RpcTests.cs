/*
 * Starts an RpcServer on a fresh endpoint and sends it one request from an RpcClient. The
 * handler's progress report reaches the client's callback, whose answer is returned to the
 * handler; the handler's heartbeat reaches the client's heartbeat callback. The test checks the
 * final response, the format of the request id, and that a second server cannot start on an
 * endpoint already in use.
 */
using System.Collections.Generic;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Xunit;

namespace Evritra.VantageService.Tests
{
    public class RpcTests
    {
        [Fact]
        public void RequestRoundTripCarriesProgressAndTheClientsAnswer()
        {
            // A Guid in the endpoint name keeps parallel or repeated runs from colliding.
            var endpoint = "evritra-rpc-" + System.Guid.NewGuid().ToString("N");
            var server = new RpcServer(endpoint);
            string seenId = null;
            Assert.True(server.Start((string request, out string response, string requestId) =>
            {
                seenId = requestId;
                // ReportProgress returns the client callback's result as text. The callback below
                // answers Cancel, so answer is "Cancel" and the response becomes "done job
                // Cancel".
                var answer = RpcServer.ReportProgress("half of " + request);
                // Each MakeHeartBeat call invokes the client's heartbeat callback once, so
                // heartBeats ends at 1.
                RpcServer.MakeHeartBeat();
                response = "done " + request + " " + answer;
                return true;
            }));
            try
            {
                var progress = new List<string>();
                var heartBeats = 0;
                var response = new RpcClient(endpoint).MakeRequest("job",
                    data => { progress.Add(data); return RpcCallbackResult.Cancel; }, () => heartBeats++);

                Assert.Equal("done job Cancel", response);
                Assert.Equal(new[] { "half of job" }, progress);
                Assert.Equal(1, heartBeats);
                // the request id starts with the client's process id in hex
                Assert.StartsWith(System.Diagnostics.Process.GetCurrentProcess().Id.ToString("x") + ".", seenId);

                // a second server on the same endpoint does not start
                Assert.False(new RpcServer(endpoint).Start((string r, out string s, string i) => { s = r; return true; }));
            }
            finally
            {
                // The server is stopped in finally, so a failed assertion does not leave the
                // endpoint taken.
                server.Stop();
            }
        }
    }
}
