// Stand-in for the portal server's accounts, tokens and trip store (see Portal.cs): everything it keeps,
// in memory, and the answers of the registration form posts, the OAuth token endpoint and the MobileApi
// JSON methods, each computed from what was sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PortalServer
{
    public class Client
    {
        public string ClientId;
        public string Secret;
        public bool IsAnon;
        public string DeviceDescription;
        public string Email;
        public string PolicyReference;
        public DateTime RegisteredAt;
        public string DongleName;
        public string SettingsJson;
        public string PushToken;
        /// <summary>Device events queued for the next GetScoresForTrips reply.</summary>
        public List<object> DeviceEvents = new List<object>();
        public List<string> Logs = new List<string>();
    }

    public class Crash
    {
        public string TripId;
        public string CrashId;
        public string LastCrashSampleTime;
        public int HighGSamples;
        public double MaxG;
    }

    public class PortalState
    {
        readonly object gate = new object();
        readonly HashSet<string> activationCodes;
        readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        readonly Dictionary<string, (string Password, string ClientId)> accounts = new Dictionary<string, (string, string)>();
        readonly Dictionary<string, string> otps = new Dictionary<string, string>();
        readonly Dictionary<string, (string ClientId, DateTime Expires)> accessTokens = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, (string ClientId, string Username)> refreshTokens = new Dictionary<string, (string, string)>();
        readonly Dictionary<string, (string ClientId, Guid? TripId)> pageKeys = new Dictionary<string, (string, Guid?)>();
        readonly Dictionary<Guid, StoredTrip> trips = new Dictionary<Guid, StoredTrip>();
        readonly List<Crash> crashes = new List<Crash>();
        readonly List<string> udpMessages = new List<string>();

        public PortalState(string dataFolder)
        {
            activationCodes = new HashSet<string>(File.ReadAllLines(Path.Combine(dataFolder, "activation-codes.txt"))
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            Firmware = new Firmware(Path.Combine(dataFolder, "firmware"));
        }

        /// <summary>Lifetime of the access tokens handed out from now on (expires_in).</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
        public Firmware Firmware { get; }

        public IReadOnlyList<string> UdpMessages { get { lock (gate) return udpMessages.ToList(); } }
        public IReadOnlyList<StoredTrip> Trips { get { lock (gate) return trips.Values.ToList(); } }
        public IReadOnlyList<Crash> Crashes { get { lock (gate) return crashes.ToList(); } }
        public Client FindClient(string clientId) { lock (gate) return clients.GetValueOrDefault(clientId ?? ""); }
        /// <summary>The one-time password ValidatePolicyAndGenerateOtp generated (stands in for the SMS).</summary>
        public string Otp(string clientId, string policyReference) { lock (gate) return otps.GetValueOrDefault(clientId + "|" + policyReference); }

        static void Log(string line) => Console.WriteLine("Portal: " + line);

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        internal void Udp(IPEndPoint from, string text)
        {
            string line;
            try { line = JsonNode.Parse(text).ToJsonString(); } catch (JsonException) { line = text; }
            lock (gate) udpMessages.Add(text);
            Log($"UDP from {from}: {line}");
        }

        // ---- Registration (form posts) ----

        internal object FormCall(string method, Func<string, string> form)
        {
            lock (gate)
            {
                var clientId = form("ClientId");
                Log($"{method} ClientId={clientId}");
                switch (method)
                {
                    case "CheckClientActivationCode":
                        return activationCodes.Contains(form("ActivationCode"))
                            ? new { Result = "OK", Error = "" }
                            : new { Result = "Invalid", Error = "Unknown activation code" };
                    case "ValidatePolicyAndGenerateOtp":
                        if (string.IsNullOrWhiteSpace(form("PolicyReference")) || string.IsNullOrEmpty(clientId))
                            return new { Result = "Invalid", Message = "Policy reference missing" };
                        var otp = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                        otps[clientId + "|" + form("PolicyReference")] = otp;
                        Log($"one-time password for policy {form("PolicyReference")}: {otp}");
                        return new { Result = "OK", Message = "One-time password sent" };
                    case "RegisterClientWithVendorIdent":
                        // An anonymous client registers without a code (the app's register-without-a-code page) or
                        // with an accepted one; a named one signs in later with an account. An email with an
                        // accepted code opens the account email / code.
                        var code = form("ActivationCode");
                        if (form("IsAnon") == "True" && code != "" && !activationCodes.Contains(code))
                            return new { Result = "Invalid", Message = "Unknown activation code" };
                        var vendorClient = Register(clientId, form, out bool vendorExists);
                        if (vendorClient == null)
                            return new { Result = "Invalid", Message = "ClientId missing" };
                        vendorClient.Email = form("UserEmailAddress");
                        if (!string.IsNullOrEmpty(vendorClient.Email) && activationCodes.Contains(code))
                            accounts[vendorClient.Email] = (code, clientId);
                        return new { Result = vendorExists ? "ClientExists" : "OK", ClientSecret = vendorClient.Secret, Message = "" };
                    case "RegisterClientWithPolicyAndOtp":
                        // The OTP generated for this client and policy opens the account policy reference / OTP.
                        var key = clientId + "|" + form("PolicyReference");
                        if (!otps.TryGetValue(key, out var expected) || expected != form("otp"))
                            return new { Result = "Invalid", Message = "Wrong one-time password" };
                        otps.Remove(key);
                        var policyClient = Register(clientId, form, out bool policyExists);
                        policyClient.PolicyReference = form("PolicyReference");
                        policyClient.DongleName = string.IsNullOrEmpty(form("DongleSerial")) ? "" : "Norderio-" + form("DongleSerial");
                        accounts[policyClient.PolicyReference] = (expected, clientId);
                        return new { Result = policyExists ? "ClientExists" : "OK", ClientSecret = policyClient.Secret, DongleName = policyClient.DongleName, Message = "" };
                    default:
                        return new { Result = "NOk", Message = "Unknown method " + method };
                }
            }
        }

        Client Register(string clientId, Func<string, string> form, out bool exists)
        {
            exists = false;
            if (string.IsNullOrEmpty(clientId))
                return null;
            if (clients.TryGetValue(clientId, out var client))
            {
                exists = true;
                return client;
            }
            client = new Client
            {
                ClientId = clientId,
                Secret = NewToken(),
                IsAnon = form("IsAnon") == "True",
                DeviceDescription = form("DeviceDescription"),
                RegisteredAt = DateTime.UtcNow,
            };
            clients[clientId] = client;
            return client;
        }

        // ---- oauth/token ----

        internal object Token(string grantType, string username, string password, string refreshToken, string clientId, string clientSecret)
        {
            lock (gate)
            {
                Log($"oauth/token {grantType} client={clientId}");
                if (!clients.TryGetValue(clientId ?? "", out var client) || client.Secret != clientSecret)
                    return null;
                if (grantType == "password")
                {
                    if (username == null || !accounts.TryGetValue(username, out var account) || account.Password != password)
                        return null;
                }
                else if (grantType == "refresh_token")
                {
                    if (refreshToken == null || !refreshTokens.TryGetValue(refreshToken, out var issued) || issued.ClientId != clientId)
                        return null;
                    refreshTokens.Remove(refreshToken);
                    username = issued.Username;
                }
                else
                {
                    return null;
                }
                var access = NewToken();
                var refresh = NewToken();
                accessTokens[access] = (clientId, DateTime.UtcNow + TokenLifetime);
                refreshTokens[refresh] = (clientId, username);
                return new { access_token = access, token_type = "bearer", expires_in = (int)TokenLifetime.TotalSeconds, refresh_token = refresh };
            }
        }

        // ---- MobileApi JSON methods ----

        internal (int Status, object Reply) JsonCall(string method, string authorization, string body)
        {
            JsonObject payload;
            try
            {
                payload = JsonNode.Parse(body).AsObject();
                if (payload["CompressedPayload"] != null)
                {
                    using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)payload["CompressedPayload"])), CompressionMode.Decompress))
                        payload = JsonNode.Parse(gzip).AsObject();
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is InvalidDataException)
            {
                return (400, new { Result = "NOk", Reason = "UnreadableBody" });
            }
            lock (gate)
            {
                var anonymous = method.StartsWith("AnonymousClient");
                if (anonymous)
                    method = method.Substring("AnonymousClient".Length);
                var client = anonymous ? AnonymousClient(payload) : (BearerClient(authorization) ?? AnonymousClient(payload));
                Log($"{(anonymous ? "AnonymousClient" : "")}{method} client={client?.ClientId ?? "(refused)"}");
                if (client == null)
                    return (401, new { Result = "NOk", Reason = "Unauthorized" });
                var pushToken = (string)payload["PushDeviceToken"];
                if (!string.IsNullOrEmpty(pushToken) && pushToken != client.PushToken)
                {
                    client.PushToken = pushToken;
                    Log($"push token of {client.ClientId}: {pushToken}");
                }
                switch (method)
                {
                    case "XamarinUploadTrip": return (200, UploadTrip(client, payload));
                    case "XamarinUploadCrash": return (200, UploadCrash(payload));
                    case "GetScoresForTrips": return (200, Scores(client, (string)payload["GuidList"] ?? ""));
                    case "ServerData": return (200, ServerData(client));
                    case "XamarinCheckForRailTrip":
                        var railPercent = TripRules.RailPercent(Fixes(payload));
                        return (200, new { Result = TripRules.IsRail(railPercent) ? "IsRail" : "NotRail", Message = railPercent.ToString(CultureInfo.InvariantCulture) });
                    case "DeviceSettingsManagement":
                        client.SettingsJson = (string)payload["Settings"];
                        return (200, new { Result = "Ok", LatestDongleFirmware = Firmware.BuildId });
                    case "GetMobileUrlForTrip":
                        if (!Guid.TryParse((string)payload["TripId"], out var tripId) || !trips.TryGetValue(tripId, out var trip) || trip.ClientId != client.ClientId)
                            return (200, new { Result = "NOk", Reason = "UnknownTrip" });
                        return (200, new { Result = "Ok", UrlId = NewPageKey(client.ClientId, tripId) });
                    case "GetMobileUrlForDriverFeedback":
                        return (200, new { Result = "Ok", UrlId = NewPageKey(client.ClientId, null) });
                    case "XamarinUploadLogs":
                        var text = (string)payload["LogText"] ?? "";
                        client.Logs.Add(text);
                        Log($"log upload from {client.ClientId}: {text.Length} characters");
                        return (200, new { Result = "Ok" });
                    default:
                        return (404, new { Result = "NOk", Reason = "UnknownMethod" });
                }
            }
        }

        Client BearerClient(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ") || !accessTokens.TryGetValue(authorization.Substring(7).Trim(), out var token))
                return null;
            return token.Expires > DateTime.UtcNow ? clients.GetValueOrDefault(token.ClientId) : null;
        }

        /// <summary>ClientId, ClientSecret and ClientSecretHash = Base64(SHA-256(secret ‖ lower-case id)) must all match.</summary>
        Client AnonymousClient(JsonObject payload)
        {
            var id = (string)payload["ClientId"];
            var secret = (string)payload["ClientSecret"];
            if (id == null || secret == null || !clients.TryGetValue(id, out var client) || client.Secret != secret)
                return null;
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + id.ToLower())));
            return (string)payload["ClientSecretHash"] == hash ? client : null;
        }

        static List<Fix> Fixes(JsonObject payload)
        {
            return payload["GpsPositions"]?.Deserialize<List<Fix>>() ?? new List<Fix>();
        }

        string NewPageKey(string clientId, Guid? tripId)
        {
            var key = NewToken();
            pageKeys[key] = (clientId, tripId);
            return key;
        }

        object UploadTrip(Client client, JsonObject payload)
        {
            if (!Guid.TryParse((string)payload["TripId"], out var tripId))
                return new { Result = "NOk", Reason = "NoTripId" };
            if (trips.TryGetValue(tripId, out var known))
            {
                if (known.ClientId != client.ClientId)
                    return new { Result = "NOk", Reason = "TripOfAnotherClient" };
                // A re-upload (the user changed driver/passenger or mode) carries no fixes any more.
                known.Type = (string)payload["Type"];
                known.Mode = (string)payload["Mode"];
                known.IsPrivate = (string)payload["IsPrivate"] == "True";
                return new { Result = "Updated" };
            }
            var fixes = Fixes(payload);
            if (fixes.Count < TripRules.MinimumFixes)
                return new { Result = "NOk", Reason = "NotEnoughGpsPoints" };
            var trip = new StoredTrip
            {
                TripId = tripId,
                ClientId = client.ClientId,
                Fixes = fixes.OrderBy(f => f.Timestamp).ToList(),
                StartReason = (string)payload["StartReason"],
                StopReason = (string)payload["StopReason"],
                Type = (string)payload["Type"],
                Mode = (string)payload["Mode"],
                IsPrivate = (string)payload["IsPrivate"] == "True",
                SensorSamples = (payload["SensorData"] as JsonArray)?.Count ?? 0,
                HandsetSensorSamples = (payload["HandsetSensorData"] as JsonArray)?.Count ?? 0,
            };
            trips[tripId] = trip;
            return new { Result = "Ok", StartRevGeo = trip.StartPlace, EndRevGeo = trip.EndPlace };
        }

        object UploadCrash(JsonObject payload)
        {
            var samples = payload["SensorData"] as JsonArray ?? new JsonArray();
            var crash = new Crash
            {
                TripId = (string)payload["TripId"],
                CrashId = payload["CrashId"]?.ToString(),
                LastCrashSampleTime = payload["LastCrashSampleTime"]?.ToString(),
                HighGSamples = samples.Count,
                MaxG = samples.Select(s => Math.Sqrt(Sq(s["AccelX"]) + Sq(s["AccelY"]) + Sq(s["AccelZ"]))).DefaultIfEmpty(0).Max(),
            };
            crashes.Add(crash);
            Log($"crash {crash.CrashId} in trip {crash.TripId}: {crash.HighGSamples} high-g samples, peak {crash.MaxG:0.00} g");
            return new { Result = "Ok" };
        }

        static double Sq(JsonNode n) => n == null ? 0 : Math.Pow((double)n, 2);

        List<StoredTrip> ClientTrips(Client client) => trips.Values.Where(t => t.ClientId == client.ClientId).OrderBy(t => t.StartedAt).ToList();

        object Scores(Client client, string guidList)
        {
            var asked = guidList.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(g => Guid.TryParse(g, out var id) && trips.TryGetValue(id, out var t) && t.ClientId == client.ClientId ? t : null)
                .Where(t => t != null);
            var valid = ClientTrips(client).Where(TripRules.IsValid).ToList();
            var totals = TripRules.Totals(valid);
            var achievements = TripRules.Achievements(valid, client.ClientId);
            var events = client.DeviceEvents.ToList();
            client.DeviceEvents.Clear();
            return new
            {
                Result = "Ok",
                DeviceEvents = events,
                Data = asked.Select(t => new { TripId = t.TripId.ToString(), StartRevGeo = t.StartPlace, EndRevGeo = t.EndPlace, TripStatus = t.Status, TripScore = t.Score }).ToList(),
                Policy = client.PolicyReference == null ? null : new
                {
                    PolicyId = TripRules.NameGuid("policy:" + client.PolicyReference),
                    OrganizationId = Guid.Empty,
                    PolicyIdentifier = client.PolicyReference,
                    LastSeenDeviceTime = DateTime.UtcNow,
                    PolicyStartDate = client.RegisteredAt.Date,
                    PolicyEndDate = client.RegisteredAt.Date.AddYears(1),
                },
                DeviceStatsTotalValidDistanceKm = totals.DistanceKm.ToString("0.##", CultureInfo.InvariantCulture),
                DeviceStatsTotalValidTripCount = totals.Count.ToString(CultureInfo.InvariantCulture),
                DeviceStatsTotalValidDurationMinutes = totals.Minutes.ToString("0.#", CultureInfo.InvariantCulture),
                AvailableAchievements = achievements.Available,
                ObtainedAchievements = achievements.Obtained,
            };
        }

        object ServerData(Client client)
        {
            var deviceId = Guid.TryParse(client.ClientId, out var g) ? g : Guid.Empty;
            var list = ClientTrips(client);
            return new
            {
                Result = "Ok",
                Trips = list.Select(t => new
                {
                    TripId = t.TripId,
                    StartedAt = t.StartedAt,
                    EndedAt = t.EndedAt,
                    DistanceKilometers = Math.Round(t.DistanceKm, 2),
                    DurationMinutes = Math.Round(t.DurationMinutes, 1),
                    TripScore = t.Score,
                    StartLocation = Position(t.Fixes.First()),
                    EndLocation = Position(t.Fixes.Last()),
                }).ToList(),
                // One notice per scored trip, newest first.
                Notifications = list.Where(TripRules.IsValid).OrderByDescending(t => t.EndedAt).Select(t => new
                {
                    DeviceId = deviceId,
                    PostDate = t.EndedAt,
                    Title = "Trip scored",
                    Author = "Portal",
                    Body = $"Your {t.DistanceKm.ToString("0.0", CultureInfo.InvariantCulture)} km trip from {t.StartPlace} scored {t.Score.ToString(CultureInfo.InvariantCulture)}%.",
                }).ToList(),
            };
        }

        static object Position(Fix f) => new { Latitude = f.Latitude, Longitude = f.Longitude, Metadata = new { DisplayName = TripRules.Place(f) } };

        /// <summary>The operator queues a RequestLogFiles or ReOrientationRequest (valid from now) for the client; false for an unknown client or type.</summary>
        public bool QueueDeviceEvent(string clientId, string type)
        {
            lock (gate)
            {
                if (!clients.TryGetValue(clientId ?? "", out var client) || (type != "RequestLogFiles" && type != "ReOrientationRequest"))
                    return false;
                client.DeviceEvents.Add(new { Type = type, ValidFrom = DateTime.UtcNow });
                Log($"device event {type} queued for {clientId}");
                return true;
            }
        }

        // ---- Pages and images ----

        internal string TripPage(string key)
        {
            lock (gate)
            {
                if (!pageKeys.TryGetValue(key, out var k) || k.TripId == null || !trips.TryGetValue(k.TripId.Value, out var t))
                    return null;
                var crashCount = crashes.Count(c => c.TripId == t.TripId.ToString());
                return Content.Page("Trip score",
                    Content.Table(
                        ("Started", t.StartedAt.ToString("u")), ("Ended", t.EndedAt.ToString("u")),
                        ("From", t.StartPlace), ("To", t.EndPlace),
                        ("Distance", t.DistanceKm.ToString("0.00", CultureInfo.InvariantCulture) + " km"),
                        ("Duration", t.DurationMinutes.ToString("0.0", CultureInfo.InvariantCulture) + " min"),
                        ("Status", t.Status), ("Score", t.Score.ToString(CultureInfo.InvariantCulture) + "%"),
                        ("Driver/mode", t.Type + " / " + t.Mode), ("Crash reports", crashCount.ToString())),
                    $"<img alt=\"route\" src=\"/MobileApi/GetImageForTrip/{WebUtility.UrlEncode(t.ClientId)}/{t.TripId}\">");
            }
        }

        internal string FeedbackPage(string key)
        {
            lock (gate)
            {
                if (!pageKeys.TryGetValue(key, out var k) || !clients.TryGetValue(k.ClientId, out var client))
                    return null;
                var all = ClientTrips(client);
                var totals = TripRules.Totals(all.Where(TripRules.IsValid).ToList());
                var rows = all.Select(t => (t.StartedAt.ToString("u"), $"{t.DistanceKm.ToString("0.0", CultureInfo.InvariantCulture)} km, {t.Status}, score {t.Score.ToString(CultureInfo.InvariantCulture)}%")).ToArray();
                return Content.Page("Driving feedback",
                    Content.Table(("Valid trips", totals.Count.ToString()),
                        ("Distance", totals.DistanceKm.ToString("0.0", CultureInfo.InvariantCulture) + " km"),
                        ("Driving time", totals.Minutes.ToString("0", CultureInfo.InvariantCulture) + " min"),
                        ("Average score", all.Where(TripRules.IsValid).Select(t => t.Score).DefaultIfEmpty(0).Average().ToString("0.0", CultureInfo.InvariantCulture) + "%")),
                    Content.Table(rows));
            }
        }

        internal byte[] TripImage(string clientId, string tripId)
        {
            lock (gate)
            {
                if (!Guid.TryParse(tripId, out var id) || !trips.TryGetValue(id, out var t) || t.ClientId != clientId)
                    return null;
                return Content.RoutePng(t.Fixes, 160);
            }
        }
    }
}
