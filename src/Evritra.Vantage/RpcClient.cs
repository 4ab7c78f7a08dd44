/*
 * Makes one round trip to a local RPC server: each call opens a new pipe connection, sends a
 * single Request frame, then reads frames until the Response arrives. Progress frames are answered
 * in turn and heartbeats go to the caller. Any other frame type, or the server closing the pipe,
 * ends the call with an exception.
 */
using System;
using System.IO.Pipes;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage
{
    /// <summary>
    /// Sends one request to the RPC server of an endpoint and waits for its response, answering the
    /// server's progress reports through the callback and passing its heartbeats on.
    /// </summary>
    public class RpcClient
    {
        private const int ConnectTimeout = 5000;
        private readonly string _endpoint;

        public RpcClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        public string MakeRequest(string request, Func<string, RpcCallbackResult> progressCallback = null, Action heartBeat = null)
        {
            using (var pipe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
            {
                pipe.Connect(ConnectTimeout);
                RpcFrame.Write(pipe, RpcFrameType.Request, request);
                while (true)
                {
                    switch (RpcFrame.Read(pipe, out var text))
                    {
                        case RpcFrameType.Progress:
                            // The server waits in ReportProgress for a CallbackResult after each
                            // Progress frame, so one is always sent. Without a callback the answer
                            // is Continue, and the enum member's name is what the server parses
                            // back.
                            var result = progressCallback?.Invoke(text) ?? RpcCallbackResult.Continue;
                            RpcFrame.Write(pipe, RpcFrameType.CallbackResult, result.ToString());
                            break;
                        case RpcFrameType.HeartBeat:
                            heartBeat?.Invoke();
                            break;
                        case RpcFrameType.Response:
                            return text;
                        default:
                            throw new InvalidOperationException("unexpected message from the server");
                    }
                }
            }
        }
    }
}
