using Xunit;

namespace ElbeMex.Hub.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void HostAssemblyLoads() => Assert.NotNull(typeof(ElbeMex.HubHost.Program).Assembly);
    }
}
