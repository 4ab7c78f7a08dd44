using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage
{
    /// <summary>
    /// Serves requests on the named pipe of an endpoint: each connection carries one request, whose
    /// handler runs on a thread of its own and may report progress and heartbeats to its client.
    /// </summary>
    public class RpcServer
    {
        /// <summary>
        /// These are the Linux values of SOL_SOCKET and SO_PEERCRED.
        /// </summary>
        private const int SolSocket = 1;
        private const int SoPeerCred = 17;

        /// <summary>
        /// Each request runs on its own thread, so ReportProgress and MakeHeartBeat find their
        /// client here without being passed it.
        /// </summary>
        [ThreadStatic]
        private static Stream _currentClient;

        /// <summary>
        /// This is static, so request ids are unique across every server in the process.
        /// </summary>
        private static long _requestSequence;

        private readonly string _endpoint;
        private volatile bool _stopped;
        private NamedPipeServerStream _listening;
        private Thread _acceptThread;

        public RpcServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        public bool Start(RpcRequestHandler onRequest)
        {
            // Only one server may serve an endpoint. If a probe connection succeeds, someone
            // already serves it and Start returns false.
            if (IsServedElsewhere())
            {
                return false;
            }

            // This is cleared so the server can be started again after Stop.
            _stopped = false;
            _acceptThread = new Thread(() => AcceptLoop(onRequest)) { IsBackground = true, Name = "RpcServer:" + _endpoint };
            _acceptThread.Start();
            return true;
        }

        public void Stop()
        {
            // The flag is set before the accept is woken, so the loop drops the wake-up connection
            // instead of serving it.
            _stopped = true;
            try
            {
                // wake the waiting accept so that the loop sees the stop
                using (var wake = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    wake.Connect(500);
                }
            }
            catch (Exception)
            {
                // no accept was waiting
            }
            _acceptThread?.Join(3000);
            // This disposes the last listening pipe in case the accept did not wake.
            _listening?.Dispose();
        }

        /// <summary>
        /// Sends a progress report to the client of the request being handled on this thread and
        /// returns its answer.
        /// </summary>
        public static RpcCallbackResult ReportProgress(string data)
        {
            var client = CurrentClient();
            RpcFrame.Write(client, RpcFrameType.Progress, data);
            // This blocks until the client answers. Every progress frame needs exactly one
            // CallbackResult in reply.
            if (RpcFrame.Read(client, out var answer) != RpcFrameType.CallbackResult)
            {
                throw new InvalidOperationException("the client did not answer the progress report");
            }
            // The answer is the enum name the client wrote, such as "Cancel". An unknown name
            // throws.
            return (RpcCallbackResult)Enum.Parse(typeof(RpcCallbackResult), answer);
        }

        /// <summary>
        /// Tells the client of the request being handled on this thread that the server still works
        /// on it; throws when the client is gone.
        /// </summary>
        public static void MakeHeartBeat()
        {
            RpcFrame.Write(CurrentClient(), RpcFrameType.HeartBeat, string.Empty);
        }

        private static Stream CurrentClient()
        {
            return _currentClient ?? throw new InvalidOperationException("no client request is handled on this thread");
        }

        private bool IsServedElsewhere()
        {
            try
            {
                using (var probe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    probe.Connect(200);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void AcceptLoop(RpcRequestHandler onRequest)
        {
            while (!_stopped)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Several instances are allowed, so a new one can listen while earlier
                    // connections are still being served.
                    pipe = new NamedPipeServerStream(_endpoint, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                    // The pipe is kept so that Stop can dispose the one that is waiting.
                    _listening = pipe;
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    pipe?.Dispose();
                    if (!_stopped)
                    {
                        // A failed create or wait is retried after 100 ms, so a lasting failure
                        // does not spin the loop.
                        Thread.Sleep(100);
                    }
                    continue;
                }

                // A connection accepted after Stop, such as Stop's own wake-up, is closed without
                // being served.
                if (_stopped)
                {
                    pipe.Dispose();
                    break;
                }

                new Thread(() => Serve(pipe, onRequest)) { IsBackground = true, Name = "RpcRequest" }.Start();
            }
        }

        private static void Serve(NamedPipeServerStream pipe, RpcRequestHandler onRequest)
        {
            using (pipe)
            {
                try
                {
                    // The first frame must be a request. Anything else closes the connection
                    // without a response.
                    if (RpcFrame.Read(pipe, out var request) != RpcFrameType.Request)
                    {
                        return;
                    }

                    var requestId = $"{PeerProcessId(pipe):x}.{Interlocked.Increment(ref _requestSequence)}";
                    // This is set before the handler runs, so its progress reports and heartbeats
                    // go to this client. It is cleared in finally.
                    _currentClient = pipe;
                    onRequest(request, out var response, requestId);
                    RpcFrame.Write(pipe, RpcFrameType.Response, response);
                }
                catch (Exception)
                {
                    // the client went away or sent no request
                }
                finally
                {
                    _currentClient = null;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UCred
        {
            public int Pid;
            public int Uid;
            public int Gid;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int optionName, ref UCred optionValue, ref int optionLength);

        /// <summary>
        /// The client's process id, as the kernel knows it from the connection.
        /// </summary>
        private static uint PeerProcessId(NamedPipeServerStream pipe)
        {
            var credentials = new UCred();
            // The length goes in as the buffer size and comes back as the number of bytes the
            // kernel wrote.
            var length = Marshal.SizeOf(typeof(UCred));
            if (getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, ref credentials, ref length) != 0)
            {
                throw new IOException("the client's process is unknown, error " + Marshal.GetLastWin32Error());
            }
            return (uint)credentials.Pid;
        }
    }
}
