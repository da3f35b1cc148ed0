/*
 * Keeps the agent's shared state in one object: the values read from appSettings, the logged-in
 * email, the system info, the token pair, the last heartbeat answer and the tenant's device list.
 * The Read methods must run before the getters and before any portal call, since SendToServer
 * builds every URL from serverURI. Each portal call goes through SendToServer, which serializes
 * the body to JSON, adds a bearer token when one is given and blocks until the answer arrives. The
 * login, refresh, tenant-settings and heartbeat calls then overwrite their field only on 200. The
 * device queries find devices by IP address in the downloaded list.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace AgentApp
{
    /// <summary>
    /// Holds the agent's settings from App.config, the session, the tenant settings downloaded
    /// from the portal, and makes the portal calls. One instance is shared by every window.
    /// </summary>
    public class SettingsManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SettingsManager));
        /// <summary>
        /// A single static client serves every instance and call, so connections are reused. It has
        /// no BaseAddress, because SendToServer always passes an absolute URI.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private string serverURI;
        private int syslogPort;
        private string agentAppVersion;
        private string currentLoggedinEmail;
        private string currentTenantSettingsVersion;
        private string operatingSystem;
        private string osVersion;
        private string memory;
        /// <summary>
        /// Starts as an empty object with a null device list. Before the first download, the count
        /// and the lookups by address give 0, -1 or false rather than throwing.
        /// </summary>
        private TenantSettings tenantSettings = new TenantSettings();
        /// <summary>
        /// Null until a login or refresh returns 200; until then ServerEventAPI and
        /// AgentHeartbeatAPI send no Authorization header.
        /// </summary>
        private ServerAuthorization serverAuthorization;
        /// <summary>
        /// Until the first heartbeat answers with 200, the heartbeat getters return null for the
        /// versions and 0 for the interval.
        /// </summary>
        private ServerHeartbeatInfo serverHeartbeatInfo = new ServerHeartbeatInfo();

        public void ReadServerURI()
        {
            serverURI = ConfigurationManager.AppSettings["ServerURI"];
        }
        public void ReadSyslogPort()
        {
            // int.Parse throws if the SyslogPort key is missing (ArgumentNullException) or is not
            // a whole number (FormatException); the field then keeps its earlier value.
            syslogPort = int.Parse(ConfigurationManager.AppSettings["SyslogPort"]);
        }
        public void ReadAgentAppVersionInfo()
        {
            agentAppVersion = ConfigurationManager.AppSettings["AgentVersion"];
        }
        public string GetServerURI()
        {
            return serverURI;
        }
        public int GetSyslogPort()
        {
            return syslogPort;
        }
        public string GetAgentAppVersionInfo()
        {
            return agentAppVersion;
        }
        /// <summary>
        /// Writes both values to the program's config file. The running agent keeps the values it
        /// read at start; they take effect at the next start.
        /// </summary>
        public void SaveAppSettings(string uri, int port)
        {
            // With ConfigurationUserLevel.None this opens the executable's own .config file. Each
            // key is removed before it is added, so it ends up holding only the new value.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("ServerURI");
            config.AppSettings.Settings.Add("ServerURI", uri);
            config.AppSettings.Settings.Remove("SyslogPort");
            config.AppSettings.Settings.Add("SyslogPort", port.ToString());
            // ConfigurationSaveMode.Modified writes only what changed. RefreshSection drops the
            // cached appSettings, so a later Read call in this process would see the saved values.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public string GetCurrentLoggedinEmail()
        {
            return currentLoggedinEmail;
        }
        public void SetCurrentLoggedinEmail(string email)
        {
            currentLoggedinEmail = email;
        }

        public TenantSettings GetTenantSettings()
        {
            return tenantSettings;
        }
        public int GetDeviceCountTenant()
        {
            return tenantSettings.devices == null ? 0 : tenantSettings.devices.Count;
        }
        /// <summary>
        /// -1 when no device of the tenant has this address.
        /// </summary>
        public int GetDeviceIndex(string ipAddress)
        {
            return tenantSettings.devices == null ? -1 : tenantSettings.devices.FindIndex(d => d.ipAddress == ipAddress);
        }
        public string GetDeviceId(int deviceIndex)
        {
            // There is no range check. The index must come from GetDeviceIndex and must not be -1,
            // or the list indexer throws ArgumentOutOfRangeException; a null list throws
            // NullReferenceException. The same holds for every method here that takes a device
            // index.
            return tenantSettings.devices[deviceIndex].deviceId;
        }
        public string GetCommTypeSyslog(string ipAddress)
        {
            int deviceIndex = GetDeviceIndex(ipAddress);
            // -1 maps to null, so callers that look up by address must handle a null type.
            return deviceIndex == -1 ? null : GetCommTypeSyslog(deviceIndex);
        }
        public string GetCommTypeSyslog(int deviceIndex)
        {
            return tenantSettings.devices[deviceIndex].communicationType;
        }
        /// <summary>
        /// True only for an enabled device with this address that has this event ID registered
        /// and enabled.
        /// </summary>
        public bool IsRegisteredDeviceAndSyslogEvent(string ipAddress, int eventId)
        {
            int deviceIndex = GetDeviceIndex(ipAddress);
            if (deviceIndex == -1)
            {
                return false;
            }
            Device device = tenantSettings.devices[deviceIndex];
            // Event IDs are strings in the JSON, so each is parsed, and an ID that is not a whole
            // number never matches. Example: a device with {"100", enabled} and {"200", disabled}
            // gives true for 100 and false for 200.
            return device.enabled && device.syslogEventSetting != null && device.syslogEventSetting.events != null
                && device.syslogEventSetting.events.Any(e => e.enabled && int.TryParse(e.eventId, out int id) && id == eventId);
        }
        public bool IsRegisteredDeviceActive(int deviceIndex)
        {
            return tenantSettings.devices[deviceIndex].enabled;
        }
        public bool IsRegisteredICMPdeviceEnabled(string ipAddress)
        {
            // Unlike the syslog check, this scans every device, so any enabled ICMP_PING device
            // with the address counts, even when an earlier device shares that address.
            return tenantSettings.devices != null
                && tenantSettings.devices.Any(d => d.ipAddress == ipAddress && d.communicationType == "ICMP_PING" && d.enabled);
        }
        public int GetDeviceEventSettingsCount(int deviceIndex)
        {
            SyslogEventSetting setting = tenantSettings.devices[deviceIndex].syslogEventSetting;
            return setting == null || setting.events == null ? 0 : setting.events.Count;
        }

        /// <summary>
        /// Records the version of the tenant settings now loaded.
        /// </summary>
        public void SetCurrentTenantSettingsVersion()
        {
            // Meaningful only after GetServerTenantSettingsAPI has returned 200. This copy stays
            // fixed, while GetLatestTenantSettingsVersion follows each heartbeat answer, so the
            // two can differ.
            currentTenantSettingsVersion = tenantSettings.tenantSettingsVersion;
        }
        public string GetCurrentTenantSettingsVersion()
        {
            return currentTenantSettingsVersion;
        }
        public string GetLatestTenantSettingsVersion()
        {
            return serverHeartbeatInfo.tenantSettingsVersion;
        }
        public string GetServerHeartbeatInfoAgentVersion()
        {
            return serverHeartbeatInfo.agentVersion;
        }
        public int GetServerHeartbeatIntervalInHour()
        {
            return serverHeartbeatInfo.heartbeatIntervalInHour;
        }

        public void SetOperatingSystemInfo(string os, string osVer, string memory)
        {
            this.operatingSystem = os;
            this.osVersion = osVer;
            this.memory = memory;
        }
        public string GetOperatingSystem()
        {
            return operatingSystem;
        }
        public string GetOSVersion()
        {
            return osVersion;
        }
        public string GetMemory()
        {
            return memory;
        }

        public ServerAuthorization GetServerAuthorization()
        {
            return serverAuthorization;
        }
        public string GetUTCTime()
        {
            // A 24-hour UTC time to the second, with no zone suffix.
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Stores the token pair on 200.
        /// </summary>
        public HttpResponseMessage ServerLoginAPI(string email, string password)
        {
            // The anonymous object serializes to JSON with the keys email and password. No token
            // is sent, since none exists yet.
            HttpResponseMessage resp = SendToServer(HttpMethod.Post, "api/login", new { email, password }, null);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                // ReadContent blocks until the body is read. A body without access_token or
                // refresh_token leaves that field null.
                serverAuthorization = ReadContent<ServerAuthorization>(resp);
            }
            return resp;
        }
        /// <summary>
        /// Stores the new token pair on 200; the old refresh token no longer works.
        /// </summary>
        public HttpResponseMessage ServerRefreshTokenAPI(string refreshToken)
        {
            HttpResponseMessage resp = SendToServer(HttpMethod.Post, "api/token/refresh", new { refresh_token = refreshToken }, null);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                serverAuthorization = ReadContent<ServerAuthorization>(resp);
            }
            return resp;
        }
        /// <summary>
        /// Stores the tenant settings on 200. The current version is recorded separately, by
        /// SetCurrentTenantSettingsVersion.
        /// </summary>
        public HttpResponseMessage GetServerTenantSettingsAPI(string accessToken)
        {
            HttpResponseMessage resp = SendToServer(HttpMethod.Get, "api/tenant-settings", null, accessToken);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                // The whole object is replaced, so a device index taken before this call may point
                // at another device afterwards.
                tenantSettings = ReadContent<TenantSettings>(resp);
            }
            return resp;
        }
        public HttpResponseMessage ServerEventAPI(string communicationType, string ipAddress, string deviceId, string eventId, string eventTime, string message)
        {
            var body = new { communicationType, ipAddress, deviceId, eventId, eventTime, message };
            // Nothing here refreshes the token; a 401 goes back to the caller as is.
            return SendToServer(HttpMethod.Post, "api/events", body, serverAuthorization?.access_token);
        }
        /// <summary>
        /// Sends the agent's version and system info; stores the portal's answer on 200.
        /// </summary>
        public HttpResponseMessage AgentHeartbeatAPI()
        {
            // The JSON keys are email, agentVersion, os, osVersion and memory; fields that were
            // never set are sent as null.
            var body = new { email = currentLoggedinEmail, agentVersion = agentAppVersion, os = operatingSystem, osVersion, memory };
            HttpResponseMessage resp = SendToServer(HttpMethod.Post, "api/heartbeat", body, serverAuthorization?.access_token);
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                serverHeartbeatInfo = ReadContent<ServerHeartbeatInfo>(resp);
            }
            return resp;
        }

        /// <summary>
        /// Synchronous. A portal that cannot be reached gives a 503 response instead of an
        /// exception, since the callers run on background threads.
        /// </summary>
        private HttpResponseMessage SendToServer(HttpMethod method, string path, object body, string accessToken)
        {
            try
            {
                // The path is resolved against serverURI as a relative URI. A base ending in
                // /agent/ gives .../agent/api/login, while one ending in /agent drops that last
                // segment and gives .../api/login. A null or malformed serverURI throws here and
                // becomes the 503 below.
                HttpRequestMessage request = new HttpRequestMessage(method, new Uri(new Uri(serverURI), path));
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                if (accessToken != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                // Task.Run starts SendAsync on a pool thread, so the blocking .Result does not
                // depend on the calling thread's synchronization context; this matters because the
                // login dialog calls in from the UI thread. A timeout (100 seconds by default)
                // surfaces as an exception and is also turned into the 503.
                return Task.Run(() => httpClient.SendAsync(request)).Result;
            }
            catch (Exception ex)
            {
                // .Result wraps failures in AggregateException; GetBaseException digs down to the
                // innermost cause, such as a name-resolution or connection error.
                log.Error(method + " " + path + " failed: " + ex.GetBaseException().Message);
                // Callers cannot tell this from a real 503 sent by the portal.
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
        }
        private static T ReadContent<T>(HttpResponseMessage resp)
        {
            // JSON fields that are missing keep their defaults (null, 0, false) and extra fields
            // are ignored. Malformed JSON throws to the caller, since nothing here catches it.
            return JsonConvert.DeserializeObject<T>(resp.Content.ReadAsStringAsync().Result);
        }
    }
}
