/*
 * Runs the PR service's console mode in-process with a freshly named pipe and sends it JSON
 * messages through PipeClient. The tests check which messages end the run. The run stops when the
 * cancellation source seeded into PipeInitializer fires. Each such test then calls
 * ServiceStopping, ServiceStopped and Dispose in a finally block, even if the run never ended. The
 * last two tests exercise PipeServer and PipeClient directly, with no web host.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HSIPCAPI;
using Microsoft.AspNetCore.Hosting;
using VALDEREN.PR.Core;
using VALDEREN.PR.Hosting;
using Xunit;

namespace VALDEREN.PR.Api.Tests
{
    public class PipeTests
    {
        /// <summary>Runs the console mode as Program does, with its own pipe; returns the run and its stop.</summary>
        private static (Task run, ServiceEvent events, IWebHost webHost) StartConsoleRun()
        {
            // PipeName is static, so each run takes a new GUID-based name to avoid reaching a pipe
            // left over from an earlier test.
            ServiceEvent.PipeName = "prs-test-" + Guid.NewGuid().ToString("N");
            var cancelToken = new CancellationTokenSource();
            // The source is passed by ref and RunAsync reads its Token only afterwards, so the run
            // listens to whatever source PipeInitializer left in the variable.
            PipeInitializer.SeedCancellationToken(ref cancelToken);
            var webHost = new WebHostBuilder().UseHttpSysOrKestrel().UseStartup<Startup>()
                .UseUrls($"http://127.0.0.1:{TestWebHost.FreePort()}/").Build();
            var events = new ServiceEvent();
            // The pipe server is created before RunAsync, so it is ready to take messages as soon
            // as the run starts.
            events.CreatePipeIPCServer(webHost);
            var run = webHost.RunAsync(cancelToken.Token);
            return (run, events, webHost);
        }

        private static PipeClient Send(string message, PipeClient client = null)
        {
            // Reusing a passed-in client lets a later message go over the same connection;
            // connecting fails after five seconds with an IOException.
            client ??= new PipeClient(ServiceEvent.PipeName);
            if (client.Connect(5000) != PipeAPIResultCode.SUCCESS) throw new IOException("no pipe");
            Assert.Equal(PipeAPIResultCode.SUCCESS, client.WritePacket(message));
            return client;
        }

        [Theory]
        [InlineData("Shutdown", true)]
        [InlineData("PrepUninstall", false)]
        public void PipeMessageEndsTheConsoleRun(string request, bool domainListKept)
        {
            var (run, events, webHost) = StartConsoleRun();
            try
            {
                // The property is read only for its side effect. Afterwards the file at
                // DomainListFilePath must remain after Shutdown and be gone after PrepUninstall.
                _ = PortRedirectionFileStream.DomainListFileStream;
                Send($"{{\"Version\":1,\"MessageRequest\":\"{request}\"}}");
                Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the run did not end");
            }
            finally
            {
                events.ServiceStopping(webHost);
                events.ServiceStopped(webHost);
                webHost.Dispose();
            }
            Assert.Equal(domainListKept, File.Exists(PortRedirectionFileStream.DomainListFilePath));
        }

        [Fact]
        public void OtherMessagesLeaveTheRunGoing()
        {
            var (run, events, webHost) = StartConsoleRun();
            try
            {
                // Text that is not JSON, and a Shutdown request with Version 2, must both leave
                // the run going for the one-second waits.
                Send("not json");
                Assert.False(run.Wait(TimeSpan.FromSeconds(1)));
                var client = Send("{\"Version\":2,\"MessageRequest\":\"Shutdown\"}");
                Assert.False(run.Wait(TimeSpan.FromSeconds(1)));
                // On the connection already open, Version 1 with a lowercase "shutdown" request
                // ends the run.
                Assert.Equal(PipeAPIResultCode.SUCCESS, client.WritePacket("{\"Version\":1,\"MessageRequest\":\"shutdown\"}"));
                Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the run did not end");
            }
            finally
            {
                events.ServiceStopping(webHost);
                events.ServiceStopped(webHost);
                webHost.Dispose();
            }
        }

        [Fact]
        public void PipeServerReportsABadStartAndAStopWhileItWaits()
        {
            // A blank pipe name gives INVALID_PARAMETER and no manager.
            Assert.Equal(PipeAPIResultCode.INVALID_PARAMETER, PipeInitializer.CreateInstance(" ", new object(), out var manager));
            Assert.Null(manager);

            var server = new PipeServer("prs-test-" + Guid.NewGuid().ToString("N"), 1)
            {
                OnCreatePipeServerSession = (NamedPipeServerStream npss, out PipeSession session) => { session = null; return PipeAPIResultCode.SUCCESS; },
                OnProcessSession = (in PipeServer s, in PipeSession session) => PipeAPIResultCode.SUCCESS
            };
            var listening = Task.Run(server.StartListener);
            Assert.True(SpinWait.SpinUntil(() => server.IsRunning, 5000));
            // Gives the listener time to begin waiting for a client, so Shutdown tests a stop
            // during the wait, which must end StartListener with SUCCESS.
            Thread.Sleep(300);
            server.Shutdown();   // no client came
            Assert.True(listening.Wait(5000));
            Assert.Equal(PipeAPIResultCode.SUCCESS, listening.Result);
        }

        [Fact]
        public void PipeClientReportsATimeoutAndWritesASliceOfItsData()
        {
            string name = "prs-test-" + Guid.NewGuid().ToString("N");
            var client = new PipeClient(name);
            // With no server on the name, Connect gives up after 200 ms with TIMEOUT.
            Assert.Equal(PipeAPIResultCode.TIMEOUT, client.Connect(200));   // no server

            using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var accepted = server.WaitForConnectionAsync();
            Assert.Equal(PipeAPIResultCode.SUCCESS, client.Connect(5000));
            Assert.True(accepted.Wait(5000));
            // Offset 6 and count 4 pick the bytes 6 to 9 of "headerBODYtail", which are "BODY";
            // the server must read just those four bytes.
            Assert.Equal(PipeAPIResultCode.SUCCESS, client.WritePacket(Encoding.ASCII.GetBytes("headerBODYtail"), 6, 4));
            var read = new byte[4];
            Assert.Equal(4, server.Read(read, 0, 4));
            Assert.Equal("BODY", Encoding.ASCII.GetString(read));
        }
    }
}
