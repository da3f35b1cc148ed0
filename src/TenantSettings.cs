/*
 * Plain data classes that Json.NET fills from the portal's answers: the tenant's devices with
 * their ping and syslog settings, the login token pair and the heartbeat answer.
 */
using System.Collections.Generic;

namespace AgentApp
{
    /// <summary>
    /// The tenant's devices as the portal serves them. The field names are the JSON names.
    /// </summary>
    public class TenantSettings
    {
        public string tenantSettingsVersion;
        /// <summary>
        /// Null until a tenant download succeeds; SettingsManager's count and lookups by address
        /// check for that.
        /// </summary>
        public List<Device> devices;
    }

    public class Device
    {
        public string deviceId;
        public string friendlyName;
        public string ipAddress;
        /// <summary>
        /// SYSLOG_SONIC_FW, SYSLOG_FORTI_FW, SYSLOG_SOPHOS_FW or ICMP_PING.
        /// </summary>
        public string communicationType;
        public string communicationTypeText;
        /// <summary>
        /// False makes the device fail both the syslog and the ping checks in SettingsManager.
        /// </summary>
        public bool enabled;
        public PingEventSetting pingEventSetting;
        public SyslogEventSetting syslogEventSetting;
    }

    public class PingEventSetting
    {
        public int probeIntervalInSec;
        public int missedIntervalCount;
        public int successfulIntervalCount;
    }

    public class SyslogEventSetting
    {
        public List<Event> events;
    }

    public class Event
    {
        /// <summary>
        /// Kept as a string; SettingsManager parses it when matching, so an ID that is not numeric
        /// never matches.
        /// </summary>
        public string eventId;
        public string eventText;
        public bool enabled;
    }

    public class ServerAuthorization
    {
        public string access_token;
        public string refresh_token;
    }

    public class ServerHeartbeatInfo
    {
        public string agentVersion;
        /// <summary>
        /// 0 when the answer lacks this field.
        /// </summary>
        public int heartbeatIntervalInHour;
        public string tenantSettingsVersion;
    }
}
