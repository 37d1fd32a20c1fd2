/*
 * Runs VerifyLicense and the heartbeat against a LicenseServer that refuses every key, or against
 * a port where nothing listens, and checks the messages, events and key cache that result. Each
 * test binds its own free loopback port and points LicenseManager.ApiUrl at it. The tests
 * unsubscribe from the static events in finally so no handler outlives its test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using Xunit;

namespace SybeRel.Core.Tests
{
    /// <summary>Activation and heartbeat against the licence-server stand-in on a free loopback port.</summary>
    public class LicenseServerTests : IsolatedFolders
    {
        private static string FreeLoopbackPrefix()
        {
            // Port 0 lets the operating system pick an unused port, and the probe is stopped so
            // the HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public void VerifyLicense_RefusedKey_IsNotSaved_AndClearsTheSavedOne()
        {
            string prefix = FreeLoopbackPrefix();
            using (new LicenseServer(prefix))
            {
                LicenseManager.ApiUrl = prefix;
                // A saved old key shows that refusing the new one also wipes what was cached.
                LicenseManager.SaveCachedKey("OLD-KEY");
                LicenseInfo updated = null;
                // The handler keeps the last LicenseInfo raised, which must say the licence is
                // invalid.
                Action<LicenseInfo> onUpdate = info => updated = info;
                LicenseManager.LicenseUpdated += onUpdate;
                OperationResult result;
                try
                {
                    result = LicenseManager.VerifyLicense("NEW-KEY", true);
                }
                finally
                {
                    LicenseManager.LicenseUpdated -= onUpdate;
                }

                Assert.False(result.Success);
                Assert.Equal(LicenseServer.RefusalMessage, result.Message);
                Assert.False(updated.IsValid);
                Assert.Equal("", LicenseManager.SavedKey);
                Assert.Equal("", LicenseManager.LoadCachedKey());
            }
        }

        [Fact]
        public void VerifyLicense_WithNoServerListening_SaysTheServerCannotBeReached()
        {
            // No listener is started on this port, so the request fails to connect.
            LicenseManager.ApiUrl = FreeLoopbackPrefix();

            OperationResult result = LicenseManager.VerifyLicense("KEY", true);

            Assert.False(result.Success);
            Assert.Equal("تعذر الاتصال بسيرفر التراخيص (تأكد من اتصالك بالإنترنت).", result.Message);
        }

        [Fact]
        public void Heartbeat_RefusedKey_TriggersRevocation_AndClearsTheKey()
        {
            string prefix = FreeLoopbackPrefix();
            using (new LicenseServer(prefix))
            {
                LicenseManager.ApiUrl = prefix;
                LicenseManager.SaveCachedKey("KEY");
                string reason = null;
                // The heartbeat reports on another thread, so the test blocks on this event
                // instead of reading the reason at once.
                var revoked = new ManualResetEventSlim();
                Action<string> onRevoke = message => { reason = message; revoked.Set(); };
                LicenseManager.RevocationTriggered += onRevoke;
                try
                {
                    LicenseManager.StartHeartbeat();
                    // Twenty seconds bound the wait for the first heartbeat refusal.
                    Assert.True(revoked.Wait(TimeSpan.FromSeconds(20)));
                }
                finally
                {
                    LicenseManager.RevocationTriggered -= onRevoke;
                }

                Assert.Equal(LicenseServer.RefusalMessage, reason);
                Assert.Equal("", LicenseManager.SavedKey);
            }
        }
    }
}
