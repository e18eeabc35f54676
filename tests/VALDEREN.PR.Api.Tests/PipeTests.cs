using System;
using System.IO;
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
            ServiceEvent.PipeName = "prs-test-" + Guid.NewGuid().ToString("N");
            var cancelToken = new CancellationTokenSource();
            PipeInitializer.SeedCancellationToken(ref cancelToken);
            var webHost = new WebHostBuilder().UseHttpSysOrKestrel().UseStartup<Startup>()
                .UseUrls($"http://127.0.0.1:{TestWebHost.FreePort()}/").Build();
            var events = new ServiceEvent();
            events.CreatePipeIPCServer(webHost);
            var run = webHost.RunAsync(cancelToken.Token);
            return (run, events, webHost);
        }

        private static PipeClient Send(string message, PipeClient client = null)
        {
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
                Send("not json");
                Assert.False(run.Wait(TimeSpan.FromSeconds(1)));
                var client = Send("{\"Version\":2,\"MessageRequest\":\"Shutdown\"}");
                Assert.False(run.Wait(TimeSpan.FromSeconds(1)));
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
    }
}
