// Stand-in for the tenant portal that the agent talks to, following shared/portal-api.md: login,
// token refresh, tenant settings, events and heartbeats, on 127.0.0.1 only. Users, tenant settings
// and versions come from a JSON data file read afresh on every request; accepted events are
// printed and appended, one JSON line each, to an events file.
//
//   mono Portal.exe [port] [data file] [events file]
//   defaults: 5080, portal-data.json beside Portal.exe, portal-events.jsonl in the working folder
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal
{
    public static class Program
    {
        private static readonly SymmetricSecurityKey signingKey = new SymmetricSecurityKey(RandomBytes(32));
        private static readonly JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
        /// <summary>Refresh token to the email it was issued for.</summary>
        private static readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();

        private static string dataFile;
        private static string eventsFile;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            dataFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"));
            eventsFile = Path.GetFullPath(args.Length > 2 ? args[2] : "portal-events.jsonl");

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Portal stand-in on http://127.0.0.1:" + port + "/, data " + dataFile + ", events " + eventsFile);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                object answer;
                try
                {
                    status = Handle(context.Request, out answer);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    status = 500;
                    answer = new { error = ex.Message };
                }
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest request, out object answer)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            JObject body = new JObject();
            if (request.HasEntityBody)
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }
            answer = new { };

            if (request.HttpMethod == "POST" && path == "/api/login")
            {
                string email = (string)body["email"];
                bool known = data["users"].Any(u => (string)u["email"] == email && (string)u["password"] == (string)body["password"]);
                if (!known)
                {
                    return 401;
                }
                answer = IssueTokens(email, data);
                return 200;
            }
            if (request.HttpMethod == "POST" && path == "/api/token/refresh")
            {
                string refreshToken = (string)body["refresh_token"] ?? "";
                lock (refreshTokens)
                {
                    if (!refreshTokens.TryGetValue(refreshToken, out string email))
                    {
                        return 401;
                    }
                    refreshTokens.Remove(refreshToken);
                    answer = IssueTokens(email, data);
                }
                return 200;
            }

            if (!IsAuthorized(request))
            {
                return 401;
            }
            if (request.HttpMethod == "GET" && path == "/api/tenant-settings")
            {
                answer = data["tenant"];
                return 200;
            }
            if (request.HttpMethod == "POST" && path == "/api/events")
            {
                string line = body.ToString(Formatting.None);
                Console.WriteLine("Event: " + line);
                File.AppendAllText(eventsFile, line + "\n");
                return 200;
            }
            if (request.HttpMethod == "POST" && path == "/api/heartbeat")
            {
                Console.WriteLine("Heartbeat: " + body.ToString(Formatting.None));
                answer = new
                {
                    agentVersion = (string)data["agentVersion"],
                    heartbeatIntervalInHour = (int)data["heartbeatIntervalInHour"],
                    tenantSettingsVersion = (string)data["tenant"]["tenantSettingsVersion"]
                };
                return 200;
            }
            return 404;
        }

        /// <summary>
        /// An access token signed HS256 with this stand-in's key, with sub and exp, and a new
        /// opaque refresh token.
        /// </summary>
        private static object IssueTokens(string email, JObject data)
        {
            JwtSecurityToken token = new JwtSecurityToken(
                claims: new[] { new Claim("sub", email) },
                expires: DateTime.UtcNow.AddSeconds((int)data["tokenLifetimeSeconds"]),
                signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
            string refreshToken = Convert.ToBase64String(RandomBytes(32));
            lock (refreshTokens)
            {
                refreshTokens[refreshToken] = email;
            }
            return new { access_token = tokenHandler.WriteToken(token), refresh_token = refreshToken };
        }

        /// <summary>
        /// False for a missing, badly signed or expired bearer token.
        /// </summary>
        private static bool IsAuthorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer "))
            {
                return false;
            }
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                IssuerSigningKey = signingKey,
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            };
            try
            {
                tokenHandler.ValidateToken(header.Substring("Bearer ".Length), parameters, out SecurityToken validated);
                return true;
            }
            catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
