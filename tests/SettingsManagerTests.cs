using System.Net;
using Xunit;

namespace AgentApp.Tests
{
    /// <summary>
    /// The rules that syslog and ping monitoring and the heartbeat rest on, through a
    /// SettingsManager of their own against the portal stand-in.
    /// </summary>
    [Collection("agent")]
    public class SettingsManagerTests
    {
        /// <summary>
        /// Login must return 200, and the tenant settings call uses the access token from that
        /// login, so the order of calls matters.
        /// </summary>
        private static SettingsManager LoggedInManager()
        {
            SettingsManager manager = new SettingsManager();
            manager.ReadServerURI();
            Assert.Equal(HttpStatusCode.OK, manager.ServerLoginAPI(AgentFixture.Email, AgentFixture.Password).StatusCode);
            Assert.Equal(HttpStatusCode.OK, manager.GetServerTenantSettingsAPI(manager.GetServerAuthorization().access_token).StatusCode);
            return manager;
        }

        [Fact]
        public void SyslogEvent_CountsOnlyForAnEnabledDeviceWithThatEnabledEvent()
        {
            SettingsManager manager = LoggedInManager();
            Assert.True(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.1", 1235));
            Assert.True(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.3", 17701));
            Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.1", 1080));
            Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.1", 32001));
            Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.9", 1235));
            Assert.Equal(-1, manager.GetDeviceIndex("127.0.0.9"));
            // Turning the device off only in the loaded settings changes the answer right away, so
            // the check reads those settings on each call.
            manager.GetTenantSettings().devices[0].enabled = false;
            Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("127.0.0.1", 1235));
        }

        [Fact]
        public void Ping_OnlyAnEnabledPingDeviceReportsEvents()
        {
            SettingsManager manager = LoggedInManager();
            Assert.True(manager.IsRegisteredICMPdeviceEnabled("127.0.0.4"));
            Assert.False(manager.IsRegisteredICMPdeviceEnabled("127.0.0.5"));
            Assert.False(manager.IsRegisteredICMPdeviceEnabled("127.0.0.1"));
        }

        [Fact]
        public void Refresh_ReplacesTheTokensWithAPairThePortalAccepts()
        {
            SettingsManager manager = LoggedInManager();
            ServerAuthorization before = manager.GetServerAuthorization();
            Assert.Equal(HttpStatusCode.OK, manager.ServerRefreshTokenAPI(before.refresh_token).StatusCode);
            // The portal deletes a used refresh token and issues a new random one, so they differ.
            // The heartbeat then proves the new access token is accepted.
            Assert.NotEqual(before.refresh_token, manager.GetServerAuthorization().refresh_token);
            Assert.Equal(HttpStatusCode.OK, manager.AgentHeartbeatAPI().StatusCode);
        }

        [Fact]
        public void PortalCallThatCannotBeMade_Returns503InsteadOfThrowing()
        {
            // This manager never read the server URI or logged in, so its calls must answer 503
            // instead of throwing.
            SettingsManager manager = new SettingsManager();
            Assert.Equal(HttpStatusCode.ServiceUnavailable, manager.AgentHeartbeatAPI().StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, manager.ServerEventAPI("ICMP_PING", "127.0.0.4", "gw-1", "1", manager.GetUTCTime(), "").StatusCode);
        }
    }
}
