using Antlion.Shell;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using LicenseService;
using SynoFen.Licensing;
using Xunit;

namespace Antlion.Tests
{
    // The licence service is the refusing stand-in on a free 127.0.0.1 port; every test leaves the
    // licence cache as it found it (no file made, nothing written).
    public sealed class LicenceTests : IDisposable
    {
        private const string Setting = "ANTLION_LICENSE_API";
        private readonly string _setting = Environment.GetEnvironmentVariable(Setting);
        private readonly string _cache = Cache();
        private readonly RefusingServer _service = new RefusingServer();

        public LicenceTests() => Environment.SetEnvironmentVariable(Setting, _service.BaseUrl);

        public void Dispose()
        {
            _service.Dispose();
            Environment.SetEnvironmentVariable(Setting, _setting);
            Assert.Equal(_cache, Cache());
        }

        private static string Cache() => File.Exists(LicenseConfig.CachePath) ? File.ReadAllText(LicenseConfig.CachePath) : null;

        [Fact]
        public void RegisterFiresOnlyOnARisingEdgeAndTheRefusalSaysTheKeyIsNotRecognised()
        {
            var c = Host.Solve(new AntlionLicenseComponent(), ("License Key", " ABCD-1234-EFGH "), ("Register", true));
            Assert.StartsWith(LicenseMessages.RegisterAlreadyOn(), (string)Host.Out(c, "Status").Single());
            var register = (Param_Boolean)c.Params.Input[1];
            register.SetPersistentData(false);
            c.OnPingDocument().NewSolution(false);
            register.SetPersistentData(true);
            c.OnPingDocument().NewSolution(false);
            Assert.Equal(LicenseMessages.KeyNotRecognised(), Host.Out(c, "Status").Single());
            Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(_cache, Cache());
        }

        [Fact]
        public void AnEmptyKeyAsksNothingAndAnUnreachableServiceIsATcpFailure()
        {
            _service.Dispose();
            var empty = LicenseCore.Register("   ");
            Assert.Equal((LicenseMessages.KeyNotRecognised(), 0, ""), (empty.Message, empty.HttpStatus, empty.Diagnosis));
            var down = LicenseCore.Register("ABCD-1234-EFGH");
            Assert.Equal(("Tcp", LicenseMessages.Tcp()), (down.Diagnosis, down.Message));
            Assert.Contains("127.0.0.1", down.Message);
            Assert.False(down.Ok);
        }

        [Fact]
        public void CheckWithNoRecordIsBlockedNamingTheMissingEntitlement()
        {
            var r = LicenseCore.Check("antlion.core");
            Assert.False(r.Ok);
            Assert.Equal(new[] { "antlion.core" }, r.Missing);
            Assert.Equal(LicenseMessages.NoLicense(), r.Message);
        }
    }
}
