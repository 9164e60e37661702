/*
 * Tests licence registration against a local refusing service. The constructor points
 * ANTLION_LICENSE_API at that service, and Dispose stops it, restores the variable and asserts
 * that the cache file reads as before (null when absent). The variable and
 * LicenseConfig.ExtraCaBundle are process-wide, and the assembly disables test parallelization, so
 * tests never see each other's settings.
 */
using Antlion.Shell;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using LicenseService;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using SynoFen.Licensing;
using Xunit;

namespace Antlion.Tests
{
    // The licence service is the refusing stand-in on a free 127.0.0.1 port; every test leaves the
    // licence cache as it found it (no file made, nothing written).
    public sealed class LicenceTests : IDisposable
    {
        private const string Setting = "ANTLION_LICENSE_API";
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value from before
        /// the test's override.
        /// </summary>
        private readonly string _setting = Environment.GetEnvironmentVariable(Setting);
        /// <summary>
        /// Snapshot of the cache file's text, taken before any test step; Dispose and the first
        /// test compare against it.
        /// </summary>
        private readonly string _cache = Cache();
        private readonly RefusingServer _service = new RefusingServer();

        public LicenceTests() => Environment.SetEnvironmentVariable(Setting, _service.BaseUrl);

        public void Dispose()
        {
            _service.Dispose();
            Environment.SetEnvironmentVariable(Setting, _setting);
            // Runs after every test, so a test that writes the licence cache fails here even if
            // its own asserts pass.
            Assert.Equal(_cache, Cache());
        }

        private static string Cache() => File.Exists(LicenseConfig.CachePath) ? File.ReadAllText(LicenseConfig.CachePath) : null;

        [Fact]
        public void RegisterFiresOnlyOnARisingEdgeAndTheRefusalSaysTheKeyIsNotRecognised()
        {
            // Register is already true on the first solve, which is no rising edge, so nothing is
            // sent yet.
            var c = Host.Solve(new AntlionLicenseComponent(), ("License Key", " ABCD-1234-EFGH "), ("Register", true));
            Assert.StartsWith(LicenseMessages.RegisterAlreadyOn(), (string)Host.Out(c, "Status").Single());
            var register = (Param_Boolean)c.Params.Input[1];
            // False and then true across two solves gives the rising edge that sends the key to
            // the refusing service.
            register.SetPersistentData(false);
            c.OnPingDocument().NewSolution(false);
            register.SetPersistentData(true);
            c.OnPingDocument().NewSolution(false);
            Assert.Equal(LicenseMessages.KeyNotRecognised(), Host.Out(c, "Status").Single());
            // The refusal is also raised as exactly one warning-level runtime message.
            Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal(_cache, Cache());
        }

        [Fact]
        public void AnEmptyKeyAsksNothingAndAnUnreachableServiceIsATcpFailure()
        {
            // With the service stopped, nothing listens on its port, so the second call fails at
            // TCP.
            _service.Dispose();
            // A whitespace-only key gets KeyNotRecognised with HTTP status 0 and an empty
            // diagnosis.
            var empty = LicenseCore.Register("   ");
            Assert.Equal((LicenseMessages.KeyNotRecognised(), 0, ""), (empty.Message, empty.HttpStatus, empty.Diagnosis));
            var down = LicenseCore.Register("ABCD-1234-EFGH");
            Assert.Equal(("Tcp", LicenseMessages.Tcp()), (down.Diagnosis, down.Message));
            Assert.Contains("127.0.0.1", down.Message);
            Assert.False(down.Ok);
        }

        // The bundle's root, and a foreign root that copies its name and serial number with a key of its own.
        private const string BundleRoot = "MIIB9zCCAWCgAwIBAgIBBzANBgkqhkiG9w0BAQsFADAWMRQwEgYDVQQDDAtCdW5kbGUgUm9vdDAgFw0yNjEyMTMxMjU2MDVaGA8yMTI2MTExOTEyNTYwNVowFjEUMBIGA1UEAwwLQnVuZGxlIFJvb3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAJi4n8SlrW0GzuXHdoQtiyWnMai1KqyBC5FlR+eaws9vJOJmuF8uCllAtvxx3n+rn5KnCeNoHaxgjrfD49J5/KKQo3meFUFemDRYkKgBCIxYp31i/klypfoxJ8CJqJWupUKX+XmcrMGwU2msIO2NjBF8kRENvyA9h7vr1yNHpfzRAgMBAAGjUzBRMB0GA1UdDgQWBBQKwM12NquazuS0T/2V0EPPulkVwzAfBgNVHSMEGDAWgBQKwM12NquazuS0T/2V0EPPulkVwzAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBADFDTyZTruMbR2uBMZuFISdXhEEPPWZCjVQws4Hiv7tZKWE1gLLBTJj5/7iYDT9+9iQE8SIsPYxq2nOODVhu6pszMr73pmRLziWrbjzRkp0n1Eim7nCItuiG96T4FnZozSM5U8OWmEhNUt8CezqeQxofD4Y4kNoYItGN+JSU1+FE";
        private const string ForeignRoot = "MIIB9zCCAWCgAwIBAgIBBzANBgkqhkiG9w0BAQsFADAWMRQwEgYDVQQDDAtCdW5kbGUgUm9vdDAgFw0yNjEyMTMxMjU2MDVaGA8yMTI2MTExOTEyNTYwNVowFjEUMBIGA1UEAwwLQnVuZGxlIFJvb3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALlIDwpn6XY2pw+0GTUSAaVZGmW89leK8B1F0r15py9dcfyM3LqPJlAkbuZNbPxt2kGOMFAy7jgpK8yzX1R0hY4cqi1eyMrDovC0Lu/eChKhG3UVyNHaTfZsK6mtnrVs7u3QR6vxlIr6I7Q0lbFfql0aiyJRx6OCl4piNB+/04kfAgMBAAGjUzBRMB0GA1UdDgQWBBRMaYtMheXNRaaNsTdbxBHhMf5ucTAfBgNVHSMEGDAWgBRMaYtMheXNRaaNsTdbxBHhMf5ucTAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAFzUerv5QGx8xApHBXCD8o8pTNZihmnad9EBfksBvUMPj2KXoE8Z9GZO2bsFrOxVW+rl6VhNZYZu2oAPk84d4PFYhZmHJvefYA9heNcOiQMBdE2uPaJKy6wUUpT+ilVH1gfIc0mKGylzPBRWYEO+j8dzGGzFg30tiWA/HpBxh6NA";

        [Fact]
        public void TheCaBundleForgivesAChainOnlyWhenItEndsAtARootFromTheBundle()
        {
            var pem = Path.GetTempFileName();
            File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + BundleRoot + "\n-----END CERTIFICATE-----\n");
            var validate = typeof(LicenseNet).GetMethod("ValidateCertificate", BindingFlags.NonPublic | BindingFlags.Static);
            // Calls the private callback with a null sender, a null chain and the chain-error
            // flag, so the verdict rests on the certificate and the extra bundle.
            bool Accepts(string der) => (bool)validate.Invoke(null, new object[] { null, new X509Certificate2(Convert.FromBase64String(der)), null, SslPolicyErrors.RemoteCertificateChainErrors });
            // Static setting: the finally block clears it and deletes the temp PEM, so later tests
            // run without a bundle.
            LicenseConfig.ExtraCaBundle = pem;
            try
            {
                Assert.True(Accepts(BundleRoot));
                // Rejected despite sharing the bundle root's name and serial, so acceptance needs
                // more than those fields.
                Assert.False(Accepts(ForeignRoot));
            }
            finally
            {
                LicenseConfig.ExtraCaBundle = null;
                File.Delete(pem);
            }
        }
    }
}
