using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage;
using Xunit;

namespace Evritra.VantageService.Tests.Support
{
    /// <summary>
    /// The service started the way README says, on an endpoint of its own, and a client program that
    /// sends one request to it, built here and signed on demand.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Reads all of standard input as one request and writes the response with no trailing
        /// newline; args[0] is the endpoint to call.
        /// </summary>
        private const string ClientSource =
            "class VantageClient { static void Main(string[] args) { " +
            "System.Console.Write(new Evritra.Vantage.RpcClient(args[0]).MakeRequest(System.Console.In.ReadToEnd())); } }";

        /// <summary>
        /// One request per input line; the callback prints each progress report on its own line and
        /// returns Continue so the request goes on to its response.
        /// </summary>
        private const string ListenerSource =
            "class VantageClient { static void Main(string[] args) { string line; while ((line = System.Console.ReadLine()) != null) " +
            "System.Console.WriteLine(new Evritra.Vantage.RpcClient(args[0]).MakeRequest(line, p => { System.Console.WriteLine(p); " +
            "return Evritra.Vantage.RpcCommon.RpcCallbackResult.Continue; })); } }";

        /// <summary>The signed client program that sends each line of its input as a request and writes each
        /// progress report and response on a line of its own.</summary>
        public static readonly Lazy<string> ListeningClient = new Lazy<string>(() => BuildClient(TestSigning.Maker, ListenerSource));

        /// <summary>
        /// CodeBase is a URI, so LocalPath is needed for a file path; this folder holds the service
        /// executable that clients are built against.
        /// </summary>
        public static readonly string OutputFolder = Path.GetDirectoryName(new Uri(typeof(ServiceFixture).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// A fresh endpoint per fixture, so a service left over from another run never answers
        /// these tests.
        /// </summary>
        public string Endpoint { get; } = "evritra-test-" + Guid.NewGuid().ToString("N");

        public Process Service { get; private set; }

        // the cloud links point at this machine, where nothing answers, unless a test serves them
        private readonly RegistryValues _cloudLinks = new RegistryValues()
            .Set(Microsoft.Win32.Registry.LocalMachine, RegistryValues.CloudLinks, "Hypothesis", RegistryValues.Nowhere + "/HypothesisGroups.xml")
            .Set(Microsoft.Win32.Registry.LocalMachine, RegistryValues.CloudLinks, "Subscription", RegistryValues.Nowhere + "/VantageSubscription.xml")
            .Set(Microsoft.Win32.Registry.LocalMachine, RegistryValues.CloudLinks, "Packages", RegistryValues.Nowhere)
            .Set(Microsoft.Win32.Registry.LocalMachine, RegistryValues.CloudLinks, "UpeUrlHost", RegistryValues.Nowhere);

        public ServiceFixture()
        {
            // the test CA is trusted before the service reads the trusted roots
            Assert.NotNull(TestSigning.Maker);
            Start();
        }

        public void Start()
        {
            Service = Run("mono", Path.Combine(OutputFolder, "EvritraVantageService.exe") + " " + Endpoint, OutputFolder);
            // 50 tries at 200 ms each gives about 10 seconds. The loop ends early if the service
            // exits, and both cases end in the throw below.
            for (var tries = 0; tries < 50 && !Service.HasExited; tries++)
            {
                try
                {
                    // Any answer at all shows the service is listening; an exception means it is
                    // not yet, so retry.
                    new RpcClient(Endpoint).MakeRequest("{}");
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException("the service did not start listening");
        }

        /// <summary>SIGTERM, as the system stops the service; returns its exit code.</summary>
        public int Stop()
        {
            // kill runs as its own process and is waited on, so the signal has been sent before
            // the 20 s wait starts.
            Run("kill", "-TERM " + Service.Id, OutputFolder).WaitForExit();
            if (!Service.WaitForExit(20000))
            {
                // Killed so a hung service does not outlive the run, then reported as a failure.
                Service.Kill();
                throw new TimeoutException("the service did not stop");
            }
            return Service.ExitCode;
        }

        /// <summary>Builds the client program (or the one of that source) in a folder of its own, signed by the signer when one is given.</summary>
        public static string BuildClient(TestSigning.Signer signer, string source = ClientSource)
        {
            // Each build gets its own folder, so signing one client never alters another. The
            // service executable sits next to the client so mcs can reference it and mono can load
            // RpcClient from it.
            var folder = Path.Combine(Path.GetTempPath(), "vantage-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(OutputFolder, "EvritraVantageService.exe"), Path.Combine(folder, "EvritraVantageService.exe"));
            File.WriteAllText(Path.Combine(folder, "VantageClient.cs"), source);
            var compiler = Run("mcs", "-out:VantageClient.exe -r:EvritraVantageService.exe VantageClient.cs", folder);
            compiler.WaitForExit();
            var client = Path.Combine(folder, "VantageClient.exe");
            // The compiler's exit code is not read; the executable existing is the check.
            Assert.True(File.Exists(client), "the client did not build");
            if (signer != null)
            {
                TestSigning.SignFile(client, signer);
            }
            return client;
        }

        /// <summary>Sends a request from the client program at that path and returns the response.</summary>
        public string SendFrom(string client, string request)
        {
            // Standard input is closed after the request so the client's ReadToEnd returns. Output
            // is read to the end before WaitForExit so a full pipe cannot stall the client.
            var process = Run("mono", client + " " + Endpoint, Path.GetDirectoryName(client), redirectInput: true);
            process.StandardInput.Write(request);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Output is redirected exactly when input is. UseShellExecute must be false for either
        /// redirection.
        /// </summary>
        public static Process Run(string program, string arguments, string folder, bool redirectInput = false)
        {
            return Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
                RedirectStandardInput = redirectInput,
                RedirectStandardOutput = redirectInput
            });
        }

        public void Dispose()
        {
            // A service that has already exited is not signalled again.
            if (!Service.HasExited)
            {
                Stop();
            }
            _cloudLinks.Dispose();
        }
    }

    /// <summary>
    /// One ServiceFixture, and so one service process, is shared by every class in this collection,
    /// and xUnit runs them one at a time.
    /// </summary>
    [CollectionDefinition("service process")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
