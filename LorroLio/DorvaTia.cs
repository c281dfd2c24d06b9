/*
 * Keeps the app's client credentials and access tokens, registers the device with the backend, and
 * sends authenticated JSON calls and UDP status messages. The state lives in a singleton whose
 * constructor loads it from Helpers.Settings. SaveSettings writes it back and re-derives
 * IsAuthenticated. The registration methods post form data to the portal and store the client
 * secret it returns; Authenticate then trades a username and password for access and refresh
 * tokens. CallWebservice refreshes an expired token, adds device and dongle fields, gzips trip and
 * crash uploads and retries after a 401. SendUdpMessageToBackend captures the current client id
 * and secret, then hands the UDP send to a background task.
 */
using Plugin.Connectivity;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using LorroLio.DataAccess;
using LorroLio.Services;
using Polly;
using LorroLio.Helpers;
using System.Diagnostics;
using System.IO;
using Sockets.Plugin.Abstractions;
using Sockets.Plugin;
using System.IO.Compression;
using static LorroLio.Services.ILoggingService;
using PCLCrypto;
using Serilog.Context;



namespace LorroLio
{
    /// <summary>
    /// One object holds the credentials and tokens, and SendUdpMessageToBackend and SendCrashData
    /// reach it through Instance, so the singleton is the object whose fields they read.
    /// </summary>
    public class DorvaTia
    {
        /// <summary>
        /// Set to true by the constructor and SaveSettings when a full token set, or an anonymous
        /// client id and secret, is present; within this class only Logout sets it back to false.
        /// </summary>
        public bool IsAuthenticated;
        /// <summary>
        /// When true, CallWebservice skips the token refresh, puts the stored client id, secret and
        /// salted hash in the body, and prefixes DalvoLorApi method names with "AnonymousClient".
        /// </summary>
        public bool IsAnonymousClient;

        /// <summary>
        /// Sent by RefreshAccessToken as the refresh grant, and replaced by each token response so
        /// that the next refresh uses the newest value.
        /// </summary>
        private string RefreshToken;
        private string AccessToken;
        /// <summary>
        /// Kept in UTC, because it is computed from DateTime.UtcNow. When nothing is stored it
        /// stays DateTime.MinValue, which CallWebservice treats as already expired.
        /// </summary>
        private DateTime AccessTokenExpire;
        private string Username;

        /// <summary>
        /// Authenticate registers a new client first when this or ClientSecret is an empty string;
        /// Logout leaves both empty.
        /// </summary>
        public string ClientId;
        public string ClientSecret;

        /// <summary>
        /// Resolved once, when the type is first used, and shared by the instance and static
        /// methods.
        /// </summary>
        static ILoggingService _logger = DependencyService.Get<ILoggingService>();

        /// <summary>
        /// Chooses the base address in CallWebservice. Only DalvoLorApi method names get the
        /// anonymous prefix.
        /// </summary>
        public enum ServiceEndPoint
        {
            DalvoLorApi = 0,
            LantaTraMobileApi = 1
        }

        /// <summary>
        /// Carried as the Type of each UdpMessage that SendUdpMessageToBackendTask serializes.
        /// </summary>
        public enum UdpMessageType
        {
            RealtimeTripTracking = 0,
            Heartbeat = 1,
            DongleActivity = 2,
            FraudMessage = 3,
            Hello = 4,
            SetEventMessage = 5,
            BreadCrumbLocalNotification = 6,
        }

        /// <summary>
        /// Counts the retries after a 401 in CallWebservice. It is an instance field, so on the
        /// singleton every call shares it, and it goes back to 0 once a response gets past the 401
        /// check.
        /// </summary>
        private int retryCount = 0;

        private static DorvaTia instance;
        /// <summary>
        /// Created the first time it is read, by a plain null check.
        /// </summary>
        public static DorvaTia Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DorvaTia();
                }
                return instance;
            }
        }

        /// <summary>
        /// Settings are read field by field, and IsAuthenticated is then inferred from which values
        /// are non-empty.
        /// </summary>
        public DorvaTia()
        {
            Serilog.Log.Debug("Norderio: Starting CoreAuthentication");
            this.Username = Helpers.Settings.AuthUsername;
            this.AccessToken = Helpers.Settings.AuthAccessToken;
            this.ClientId = Helpers.Settings.AuthClientId;
            this.ClientSecret = Helpers.Settings.AuthClientSecret;
            this.RefreshToken = Helpers.Settings.AuthRefreshToken;
            // An empty stored expiry leaves the field at DateTime.MinValue instead of failing in
            // DateTime.Parse.
            if (!String.IsNullOrEmpty(Helpers.Settings.AuthAccessTokenExpire))
            {
                this.AccessTokenExpire = DateTime.Parse(Helpers.Settings.AuthAccessTokenExpire);
            }
            this.IsAnonymousClient = Settings.IsAnonymousClient;

            // A user sign-in counts only when all four values are present; a missing refresh token
            // alone leaves IsAuthenticated false here.
            if (!String.IsNullOrEmpty(AccessToken) && !String.IsNullOrEmpty(RefreshToken) && !String.IsNullOrEmpty(ClientId) && !String.IsNullOrEmpty(ClientSecret)){
                IsAuthenticated = true;
            }

            // An anonymous client needs no tokens, only the client id and secret from
            // registration.
            if (this.IsAnonymousClient && !String.IsNullOrEmpty(ClientId) && !String.IsNullOrEmpty(ClientSecret))
            {
                IsAuthenticated = true;
            }

        }

        /// <summary>
        /// Persists every credential field, including empty ones, so after Logout this is the call
        /// that clears the stored settings. It can set IsAuthenticated to true but never to false.
        /// </summary>
        public void SaveSettings()
        {
            Settings.IsAnonymousClient = IsAnonymousClient;
            Helpers.Settings.AuthUsername = this.Username;
            Helpers.Settings.AuthAccessToken = this.AccessToken;
            Helpers.Settings.AuthClientId = this.ClientId;
            Helpers.Settings.AuthClientSecret = this.ClientSecret;
            Helpers.Settings.AuthRefreshToken = this.RefreshToken;
            // Stored as text by DateTime.ToString and read back by DateTime.Parse in the
            // constructor.
            Helpers.Settings.AuthAccessTokenExpire = this.AccessTokenExpire.ToString();

            if (!string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken) && !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret))
            {
                IsAuthenticated = true;
            }

            if (this.IsAnonymousClient && !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret))
            {
                IsAuthenticated = true;
            }

            // Reads back the value just written, so the field matches what Settings reports.
            IsAnonymousClient = Settings.IsAnonymousClient;
        }

        /// <summary>
        /// Wraps RegisterClient with IsAnon set to true. RegisterClient does not persist anything
        /// itself, so the SaveSettings call here stores the new client id and secret.
        /// </summary>
        public bool RegisterAnonymousClient(string fname, string lname, string emailAddress, string activationCode, out string errorMessage)
        {
            // In the lab build, the email address given is replaced by a fixed test address before
            // it is sent.
            if(Helpers.Settings.LabApp)
            {
                emailAddress = "AutomatedTestRun@lab";
            }
            bool result = RegisterClient(true, fname, lname, emailAddress, activationCode, out errorMessage);
            if (result)
            {
                this.IsAnonymousClient = true;
                SaveSettings();
            }

            return result;
        }

        /// <summary>
        /// Posts the client id, device model and version, and policy reference. The method returns
        /// true only when the JSON field Result equals "OK"; otherwise errorMessage takes the
        /// Message field. Nothing is stored on this object.
        /// </summary>
        public bool CheckPolicyAndGenerateOtp(Guid clientId, string policy, out string errorMessage)
        {
            try
            {
                // With no connection, the method returns before any request is built.
                if (!CrossConnectivity.Current.IsConnected)
                {
                    errorMessage = "No internet connection found";
                    return false;
                }

                // Call POST
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                    client.Timeout = new TimeSpan(0, 1, 0); //1 minute timeout

                    var defaultGuid = Guid.NewGuid();
                    var formContent = new Dictionary<string, string>();
                    formContent["ClientId"] = clientId.ToString();
                    formContent["DeviceDescription"] = CrossDeviceInfo.Current.Model + " " + CrossDeviceInfo.Current.Version;
                    formContent["PolicyReference"] = policy;
                    var content = new FormUrlEncodedContent(formContent);
                    // A path with a leading slash resolves from the host root of BaseAddress. The
                    // .Result wait blocks the calling thread, and any failure surfaces as an
                    // exception that the outer catch turns into false.
                    HttpResponseMessage response = client.PostAsync($"/MobileApi/ValidatePolicyAndGenerateOtp", content).Result;
                    Serilog.Log.Debug(response.StatusCode.ToString());

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;
                    Serilog.Log.Debug(responseDataAsString);

                    var jsonObj = JObject.Parse(responseDataAsString);
                    // The HTTP status code is not checked; only the body's Result field decides. A
                    // body that isn't JSON, or lacks Result, throws, and the catch returns false
                    // with the exception text.
                    if(jsonObj["Result"].ToString() == "OK")
                    {
                        errorMessage = "";
                        return true;
                    }
                    else
                    {
                        errorMessage = jsonObj["Message"].ToString();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Serilog.Log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the portal whether an activation code is valid for this device. The outcome is read
        /// from Result, and on failure the text comes from the Error field rather than Message.
        /// </summary>
        public bool CheckAppActivationCode(string activationCode, out string errorMessage)
        {
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    errorMessage = "No internet connection found";
                    return false;
                }

                // Call POST
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                    client.Timeout = new TimeSpan(0, 1, 0); //1 minute timeout

                    var defaultGuid = Guid.NewGuid();
                    var formContent = new Dictionary<string, string>();
                    // Without a stored client id, a new random GUID is sent for this call only and
                    // is not kept.
                    string clientId = (!string.IsNullOrEmpty(ClientId)) ? ClientId : defaultGuid.ToString();

                    formContent["ClientId"] = clientId;
                    formContent["DeviceDescription"] = CrossDeviceInfo.Current.Model + " " + CrossDeviceInfo.Current.Version;
                    formContent["ActivationCode"] = activationCode;
                    var content = new FormUrlEncodedContent(formContent);
                    HttpResponseMessage response = client.PostAsync($"/MobileApi/CheckClientActivationCode", content).Result;
                    Serilog.Log.Debug(response.StatusCode.ToString());

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;
                    Serilog.Log.Debug(responseDataAsString);

                    var jsonObj = JObject.Parse(responseDataAsString);
                    if (jsonObj["Result"].ToString() == "OK")
                    {
                        errorMessage = "";
                        return true;
                    }
                    else
                    {
                        errorMessage = jsonObj["Error"].ToString();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Serilog.Log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Registers the device against a policy reference with a one-time password and dongle
        /// serial, always as a non-anonymous client. Both "OK" and "ClientExists" store the passed
        /// client id, the returned secret and the dongle name, then persist them.
        /// </summary>
        public bool RegisterClientWithPolicyAndOtp(Guid clientId, string policy, string otp, string dongleSerial, out string errorMessage)
        {
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    errorMessage = "No internet connection found";
                    return false;
                }

                // Call POST
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                    client.Timeout = new TimeSpan(0, 1, 0); //1 minute timeout

                    var defaultGuid = Guid.NewGuid();
                    var formContent = new Dictionary<string, string>();

                    formContent["ClientId"] = clientId.ToString();
                    formContent["otp"] = otp;
                    formContent["DongleSerial"] = dongleSerial;
                    formContent["DeviceDescription"] = CrossDeviceInfo.Current.Model + " " + CrossDeviceInfo.Current.Version;
                    formContent["IsAnon"] = false.ToString();
                    formContent["PolicyReference"] = policy;
                    var content = new FormUrlEncodedContent(formContent);
                    HttpResponseMessage response = client.PostAsync($"/MobileApi/RegisterClientWithPolicyAndOtp", content).Result;
                    Serilog.Log.Debug(response.StatusCode.ToString());

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;

                    var jsonObj = JObject.Parse(responseDataAsString);
                    // Once the body parses, both timestamps are reset to DateTime.MinValue
                    // whatever Result holds, before the outcome is checked.
                    Helpers.Settings.LastHeartBeat = DateTime.MinValue;
                    Helpers.Settings.LastServerComms = DateTime.MinValue;
                    if (jsonObj["Result"].ToString() == "OK")
                    {
                        this.ClientId = clientId.ToString();
                        this.ClientSecret = jsonObj["ClientSecret"].ToString();

                        errorMessage = "";
                        // Need to send a fraud message here
                        var payload = new Dictionary<string, string>();
                        payload.Add("UserActivity", "RegisterClient");
                        // SendUdpMessageToBackend reads the credentials from Instance before it
                        // returns. When this object is the singleton, the message therefore
                        // carries the id and secret assigned just above.
                        DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.FraudMessage, payload);

                        // Overwrite the paired dongle to the one we got from the device registration in Policy dongle servers
                        Helpers.Settings.PairedExternalDeviceName = jsonObj["DongleName"].ToString();

                        SaveSettings();
                        return true;
                    } 
                    else if (jsonObj["Result"].ToString() == "ClientExists") {
                        Helpers.Settings.PairedExternalDeviceName = jsonObj["DongleName"].ToString();
                        this.ClientId = clientId.ToString();
                        this.ClientSecret = jsonObj["ClientSecret"].ToString();

                        errorMessage = "";
                        SaveSettings();
                        return true;
                    }
                    else
                    {
                        errorMessage = jsonObj["Message"].ToString();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Serilog.Log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Posts a registration with the user's name, email, activation code and anonymous flag. On
        /// "OK" or "ClientExists" it sets ClientId and ClientSecret in memory only; callers persist
        /// them, as RegisterAnonymousClient does with SaveSettings and Authenticate does after a
        /// token is issued.
        /// </summary>
        public bool RegisterClient(bool IsAnon, string fname, string lname, string emailAddress, string activationCode, out string errorMessage)
        {
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    errorMessage = "No internet connection found";
                    return false;
                }

                // Call POST
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                    client.Timeout = new TimeSpan(0, 1, 0); //1 minute timeout

                    var defaultGuid = Guid.NewGuid();
                    var formContent = new Dictionary<string, string>();
                    // An existing client id is sent again, so re-registration keeps the same
                    // identity. Otherwise the new GUID becomes ClientId once the server answers
                    // "OK" or "ClientExists".
                    string clientId = (!String.IsNullOrEmpty(ClientId)) ? ClientId : defaultGuid.ToString();

                    formContent["ClientId"] = clientId;
                    formContent["ActivationCode"] = activationCode;
                    formContent["DeviceDescription"] = CrossDeviceInfo.Current.Model + " " + CrossDeviceInfo.Current.Version;
                    formContent["IsAnon"] = IsAnon.ToString();
                    formContent["UserFirstname"] = fname;
                    formContent["UserLastname"] = lname;
                    formContent["UserEmailAddress"] = emailAddress;
                    var content = new FormUrlEncodedContent(formContent);
                    HttpResponseMessage response = client.PostAsync($"/MobileApi/RegisterClientWithVendorIdent", content).Result;
                    Serilog.Log.Debug(response.StatusCode.ToString());

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;

                    var jsonObj = JObject.Parse(responseDataAsString);
                    if (jsonObj["Result"].ToString() == "OK")
                    {
                        this.ClientId = clientId;
                        this.ClientSecret = jsonObj["ClientSecret"].ToString();

                        errorMessage = "";
                        // Need to send a fraud message here
                        var payload = new Dictionary<string, string>();
                        payload.Add("UserActivity", "RegisterClient");
                        DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.FraudMessage, payload);
                        // Only a new registration marks a heartbeat as just sent; the
                        // "ClientExists" branch leaves LastHeartBeat as it was.
                        Helpers.Settings.LastHeartBeat = DateTime.UtcNow;

                        return true;
                    }
                    else if (jsonObj["Result"].ToString() == "ClientExists")
                    {
                        
                        this.ClientId = clientId;
                        this.ClientSecret = jsonObj["ClientSecret"].ToString();

                        errorMessage = "";
                        return true;
                    }
                    else
                    {
                        errorMessage = jsonObj["Message"].ToString();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Serilog.Log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The fraud message is queued first because SendUdpMessageToBackend captures the client id
        /// and secret at once; queued after the clearing, it would carry empty credentials.
        /// IsAnonymousClient is not reset, but with ClientId empty, SaveSettings cannot set
        /// IsAuthenticated back to true.
        /// </summary>
        public void Logout()
        {
     
            var payload = new Dictionary<string, string>();
            payload.Add("UserActivity", "Logout");

            DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.FraudMessage, payload);

            this.Username = "";

            this.ClientId = "";
            this.ClientSecret = "";
            this.RefreshToken = "";
            this.AccessToken = "";
            this.AccessTokenExpire = DateTime.MinValue;
            IsAuthenticated = false;
            SaveSettings();
        }

        /// <summary>
        /// Collects GPS points from the trip start until now and the trip's sensor samples flagged
        /// as high G, then uploads them as XamarinUploadCrash, which CallWebservice sends gzipped.
        /// It returns true only on a Result of "Ok"; a null response or an exception, which is
        /// reported, gives false.
        /// </summary>
        internal async static Task<bool> SendCrashData(Guid currentTripId, Guid? currentCrashId, DateTime currentTripStartTime,  DateTime firstCrashSampleTime, DateTime lastCrashSampleTime)
        {
            try
            {
                Serilog.Log.Debug("Starting upload of crash: " + currentCrashId);

                var core = DorvaTia.Instance;
                var db = TrackingDatabase.Instance;
                var gpsDataPoints = db.GetTripGpsPointsByDate(currentTripStartTime, DateTime.UtcNow).ToList();
                var sensorDataPoints = await db.GetSensorDataByTripId(currentTripId);
                sensorDataPoints = sensorDataPoints.Where(x => x.IsHighG == true).ToList();

                var apiData = new Dictionary<string, object>();

                apiData["GpsPositions"] = gpsDataPoints;
                apiData["TripId"] = currentTripId.ToString();
                apiData["SensorData"] = sensorDataPoints;
                apiData["CrashId"] = currentCrashId;
                apiData["LastCrashSampleTime"] = lastCrashSampleTime;

                Serilog.Log.Debug("SendCrashData GpsPosition Count: " + gpsDataPoints.Count);
                Serilog.Log.Debug("SendCrashData SensorData Count: " + sensorDataPoints.Count);

                var response = await core.CallWebserviceJson("XamarinUploadCrash", apiData);

                // CallWebserviceJson returns null when it fails, hence the null check. The
                // comparison is case-sensitive, so this endpoint must answer "Ok", unlike the "OK"
                // the form posts expect.
                if (response != null && (String)response["Result"] == "Ok")
                {
                    Serilog.Log.Debug("Upload complete crash: " + currentCrashId);
                    return true;
                }
            }
            catch(Exception exe)
            {
                _logger.ReportException(exe);
            }
            return false;
        }


        /// <summary>
        /// Uses the password grant. When the client id or secret is empty, it first registers a
        /// non-anonymous client with blank details, ignoring that result. The client id and secret
        /// then go both in a Basic header, as base64 of "id:secret", and in the form.
        /// </summary>
        public bool Authenticate(string username, string password, out string errorString)
        {

            try
            {
                if (this.ClientId == "" || ClientSecret == "")
                {
                    string errorMsg = "";
                    RegisterClient(false,"","","","", out errorMsg);
                }

                // Call POST
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}")));
                    client.Timeout = new TimeSpan(0, 1, 0); //1 minute timeout

                    var formContent = new Dictionary<string, string>();
                    formContent["password"] = password;
                    formContent["username"] = username;
                    formContent["grant_type"] = "password";
                    formContent["scope"] = "";
                    formContent["client_id"] = ClientId;
                    formContent["client_secret"] = ClientSecret;
                    var content = new FormUrlEncodedContent(formContent);
                    // Without a leading slash, this path is appended to the base address instead
                    // of replacing its path.
                    HttpResponseMessage response = client.PostAsync($"oauth/token", content).Result;
                    Serilog.Log.Debug(response.StatusCode.ToString());

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;

                    var jsonObj = JObject.Parse(responseDataAsString);
                    // A response with no access_token or expires_in, as on a rejected login,
                    // throws here, and the message comes back in errorString without any state
                    // being saved.
                    try
                    {
                        this.IsAnonymousClient = false;
                        this.Username = username;
                        this.AccessToken = jsonObj["access_token"].ToString();
                        // expires_in is in seconds. For example, 3600 sets the expiry one hour
                        // after the current UTC time.
                        this.AccessTokenExpire = DateTime.UtcNow.AddSeconds((int)jsonObj["expires_in"]);
                        this.RefreshToken = jsonObj["refresh_token"].ToString();

                        SaveSettings();
                        errorString = "";
                        return true;
                    }
                    catch (Exception exe)
                    {
                        errorString = exe.Message;
                        return false;
                    }
                }
            }
            catch (Exception exe)
            {
                errorString = exe.Message;
                return false;
            }
        }

        /// <summary>
        /// Trades the refresh token for a new access token, new expiry and new refresh token, then
        /// persists them. A non-success status throws, and nothing here catches it, so the
        /// exception reaches CallWebservice's caller.
        /// </summary>
        private void RefreshAccessToken()
        {
            using (var request = new HttpRequestMessage())
            {
                request.RequestUri = new Uri(Settings.ServerUrl("https://portal.tripservice.example/oauth/token"));
                request.Method = HttpMethod.Post;

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token", this.RefreshToken),
                    new KeyValuePair<string, string>("client_id", this.ClientId),
                    new KeyValuePair<string, string>("client_secret", this.ClientSecret)
                });

                using HttpClient httpClient = new HttpClient();

                request.Content = content;
                // The .Result wait blocks the calling thread, which may be inside the async
                // CallWebservice.
                using (var response = httpClient.SendAsync(request).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("Box refresh token failed. A human needs to go to a browser and generate a fresh authorization code.");
                    }

                    var responseDataAsString = response.Content.ReadAsStringAsync().Result;
                    var jsonObj = JObject.Parse(responseDataAsString);
                    this.AccessToken = (string)jsonObj["access_token"];
                    this.AccessTokenExpire = DateTime.UtcNow.AddSeconds((int)jsonObj["expires_in"]);
                    this.RefreshToken = (string)jsonObj["refresh_token"];

                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the call returns before anything is sent, errors are never reported to
        /// the caller, and the outcome of the send is not observed.
        /// </summary>
        public static void SendUdpMessageToBackend(UdpMessageType type, Dictionary<string, string> payload)
        {
            try
            {
                // The client is the one signed in when the message is queued, not when it is sent.
                var clientId = Instance.ClientId;
                var clientSecret = Instance.ClientSecret;
                // StartNew with an async lambda returns a task wrapping another task; neither is
                // awaited here. DenyChildAttach and TaskScheduler.Default keep the work on the
                // thread pool, detached from the caller.
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // The policy is set up for up to 10 retries, waiting 10^n seconds before
                        // retry n: 10 s, then 100 s, then 1000 s.
                        var exponentialRetryPolicy = Policy
                                                    .Handle<Exception>()
                                                    .WaitAndRetryAsync(retryCount: 10, sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(10, retryAttempt)));

                        await exponentialRetryPolicy.ExecuteAsync(async () =>
                        {
                            try
                            {
                                await SendUdpMessageToBackendTask(type, payload, clientId, clientSecret);
                            }
                            catch (Exception) { /* supress it */ }
                        });
                    }
                    catch (Exception) { /* supress it */ }
                }, 
                CancellationToken.None, 
                TaskCreationOptions.DenyChildAttach, 
                TaskScheduler.Default);
            }
            catch(Exception) { /* Supress it all.*/ }
        }
        /// <summary>
        /// Sends one JSON datagram and waits briefly for a reply. It returns true only when the
        /// reply decodes to exactly "Ok"; every failure path returns false, so callers never see an
        /// exception. Null credentials fall back to the stored settings.
        /// </summary>
        public static async Task<bool> SendUdpMessageToBackendTask(UdpMessageType type, Dictionary<string, string> payload, string clientId = null, string clientSecret = null)
        {
            try
            {
                // The port is fixed here, and the host comes from Settings.ServerHost.
                int port = 8800;
                string address = Settings.ServerHost("mobile-udp.tripservice.example");

                var loc = NorderioCoreLocation.Instance;

                // Waits up to 60 seconds for a position before anything is sent, so a datagram can
                // go out up to a minute after it was queued.
                var position = await DependencyService.Get<INorderioLocationManager>().GetPositionAsync(TimeSpan.FromSeconds(60));

                var messageJson = SerializationHelper.ToJson(new UdpMessage()
                {
                    CurrentPosition = position,
                    InTrip = loc.InTrip,
                    Payload = payload,
                    Type = type,
                    ClientId = clientId ?? LorroLio.Helpers.Settings.AuthClientId,
                    ClientSecret = clientSecret ?? LorroLio.Helpers.Settings.AuthClientSecret
                });

                var msgBytes = Encoding.UTF8.GetBytes(messageJson);

                var tcs = new TaskCompletionSource<byte[]>();

                // The receiver is opened and listening before the send, so that a reply arriving
                // quickly is not missed.
                using (var socket = new UdpSocketReceiver())
                {
                    try
                    {
                        // The first datagram received stops the listener and completes tcs with
                        // its bytes. If stopping fails, tcs completes with null instead.
                        socket.MessageReceived += async (object sender, UdpSocketMessageReceivedEventArgs args) => 
                        {
                            try
                            {
                                await socket.StopListeningAsync();
                                tcs.SetResult(args.ByteData);
                            }
                            catch(Exception)
                            {
                                tcs.SetResult(null);
                            }
                        };

                        await socket.StartListeningAsync();
                        await socket.SendToAsync(msgBytes, address, port);

                        try
                        {
                            // The wait on tcs goes through TimeoutAfter with a 3-second bound. Any
                            // exception from it, or from decoding a null reply, gives false.
                            var result = await tcs.Task.TimeoutAfter(TimeSpan.FromSeconds(3));
                            return Encoding.UTF8.GetString(result, 0, result.Length) == "Ok";
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    catch(Exception)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shortcut that sends to the DalvoLorApi endpoint.
        /// </summary>
        public async Task<JObject> CallWebserviceJson(string method, Dictionary<string, object> payload)
        {
            return await CallWebserviceJson(ServiceEndPoint.DalvoLorApi, method, payload);
        }

        /// <summary>
        /// Returns null when offline or when anything throws, including a failed token refresh or a
        /// body that isn't JSON, so callers must check for null. The status code is not checked;
        /// any JSON body is returned.
        /// </summary>
        public async Task<JObject> CallWebserviceJson(ServiceEndPoint endpoint, string method, Dictionary<string, object> payload)
        {
            try
            {
                if(CrossConnectivity.Current.IsConnected == false)
                {
                    Serilog.Log.Verbose($"DorvaTia, CallWebserviceJson, no network connection return false");
                    return null;
                }

                _logger.WriteLine($"DorvaTia, CallWebserviceJson Method: {method}");
                var response = await CallWebservice(endpoint, method, payload);
                var responseData = await response.Content.ReadAsStringAsync();
                Serilog.Log.Debug(responseData);

                return JObject.Parse(responseData);
            }
            catch (Exception exe)
            {
                _logger.WriteLine($"DorvaTia, CallWebserviceJson Exception: {exe.Message}");
                _logger.WriteLine($"DorvaTia, CallWebserviceJson Exception: {exe.StackTrace}");
                _logger.ReportException(exe);
                return null;
            }
        }

        /// <summary>
        /// Posts the payload as JSON to MobileApi/ plus the method name, adding device fields and,
        /// for anonymous clients, the credentials. The caller's dictionary is modified by the added
        /// keys. Exceptions are logged and rethrown, and the elapsed time is always logged with the
        /// method name.
        /// </summary>
        public async Task<HttpResponseMessage> CallWebservice(ServiceEndPoint endpoint, string method, Dictionary<string, object> payload)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // The RequestId and Method properties apply to every log line written inside this
            // scope, including those from nested retry calls.
            using (LogContext.PushProperty("RequestId", Guid.NewGuid()))
            using (LogContext.PushProperty("Method", method))
            {
                try
                {
                    // The retry after a 401 starts again from what the caller gave.
                    var callerPayload = new Dictionary<string, object>(payload);
                    var callerMethod = method;
                    // An expiry of DateTime.MinValue, as after Logout or with nothing stored,
                    // triggers a refresh on the first call.
                    if (this.AccessTokenExpire < DateTime.UtcNow && this.IsAnonymousClient == false)
                    {
                        RefreshAccessToken();
                    }

                    using (var client = new HttpClient())
                    {
                        // Only these two values set a base address.
                        switch (endpoint) {
                            case ServiceEndPoint.DalvoLorApi:
                                client.BaseAddress = new Uri(Settings.ServerUrl("https://portal.tripservice.example/"));
                                break;
                            case ServiceEndPoint.LantaTraMobileApi:
                                client.BaseAddress = new Uri(Settings.ServerUrl("https://www.vehicleservice.example/"));
                                break;
                        }
                        
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AccessToken);
                        client.Timeout = new TimeSpan(0, 2, 0); //2 minute timeout

                        // Each Add throws if the caller already supplied the key, for example
                        // "AppVersion". Passing the same dictionary to two calls fails in the same
                        // way on the second call.
                        payload.Add("PushDeviceToken", Helpers.Settings.PushDeviceToken);

                        payload.Add("DeviceModel", Helpers.Settings.DeviceModel);
                        payload.Add("DevicePlatform", Plugin.DeviceInfo.CrossDeviceInfo.Current.Platform.ToString());
                        payload.Add("DeviceVersion", Plugin.DeviceInfo.CrossDeviceInfo.Current.Version);
                        payload.Add("DeviceVersionNumber", Plugin.DeviceInfo.CrossDeviceInfo.Current.VersionNumber);
                        payload.Add("DeviceName", Helpers.Settings.DeviceName);
                        payload.Add("AppVersion", Helpers.Settings.AppVersion);

                        // The dongle fields are sent only when a paired device name is stored; the
                        // other dongle values are sent as they are.
                        if (!String.IsNullOrEmpty(Helpers.Settings.PairedExternalDeviceName))
                        {
                            payload.Add("NorderioDongleDeviceName", Helpers.Settings.PairedExternalDeviceName);
                            payload.Add("NorderioDongleDeviceId", Helpers.Settings.PairedExternalDeviceId);
                            payload.Add("NorderioDongleDeviceHardwareId", Helpers.Settings.NorderioDongleDeviceHardwareId);
                            payload.Add("NorderioDongleDeviceSerialId", Helpers.Settings.NorderioDongleDeviceSerialId);
                            payload.Add("NorderioDongleDeviceFirmwareVersion", Helpers.Settings.NorderioDongleFirmwareVersion);
                        }

                        // Anonymous calls take the id and secret from Settings rather than from
                        // the fields, and add their salted hash. For example, on DalvoLorApi,
                        // "XamarinUploadCrash" becomes "AnonymousClientXamarinUploadCrash".
                        if (this.IsAnonymousClient)
                        {
                            payload.Add("ClientId", Helpers.Settings.AuthClientId.ToString());
                            payload.Add("ClientSecret", Helpers.Settings.AuthClientSecret);
                            payload.Add("ClientSecretHash", GenerateSaltedHashForClient());
                            if(endpoint == ServiceEndPoint.DalvoLorApi)
                            {
                                method = "AnonymousClient" + method;
                            }

                            Serilog.Log.Debug($"Calling as Anonymous client:");
                            Serilog.Log.Debug("ClientId: " + Helpers.Settings.AuthClientId.ToString());
                        }

                        // Convert to Json
                        var jsonDataToSend = SerializationHelper.ToJson(payload);

                        // Both the plain and the prefixed names are listed, because the anonymous
                        // prefix has already been applied. Matching uploads get a 400-second
                        // timeout, and their JSON is replaced by an object holding a method name
                        // and the base64 of the gzipped original JSON.
                        if (method == "XamarinUploadTrip" || method == "AnonymousClientXamarinUploadTrip" || method == "XamarinUploadCrash" || method == "AnonymousClientXamarinUploadCrash")
                        {
                            client.Timeout = TimeSpan.FromSeconds(400);
                            var apiData = new Dictionary<string, object>();
                            apiData.Add("method", "uploadJourneyDataGzip");

                            // Convert to base64 and gzip
                            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(jsonDataToSend)))
                            using (var mso = new MemoryStream())
                            {
                                // The GZipStream is disposed before ToArray, so that its final
                                // block is flushed into mso. MemoryStream.ToArray still works
                                // after the stream is closed.
                                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                                {
                                    msi.CopyTo(gs);
                                }
                                var base64Trip = Convert.ToBase64String(mso.ToArray());
                                apiData.Add("CompressedPayload", base64Trip);

                                jsonDataToSend = SerializationHelper.ToJson(apiData);
                            }
                        }
                        
                        Serilog.Log.Debug("API Base Url: " + client.BaseAddress.ToString());
                        Serilog.Log.Debug("Calling API Method: " + method);

                        // This header takes the ClientId field, while the anonymous body fields
                        // take the stored setting.
                        client.DefaultRequestHeaders.Add("ClientDetails", "ClientId:" + (this.ClientId ));

                        // None Portal Calls will not return data with a trailing /
                        var response = await client.PostAsync($"MobileApi/" + method, new StringContent(jsonDataToSend));
                        Serilog.Log.Debug("API Response StatusCode: " + response.StatusCode);

                        // After a 401, the token is refreshed unless the client is anonymous, and
                        // the call repeats with the caller's method and payload. For example, 401,
                        // 401, 401 gives retries with retryCount at 1 and then 2, and the third
                        // 401 throws.
                        if (response.IsSuccessStatusCode == false && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            _logger.WriteLine($"DorvaTia, CallWebservice ResponseCode: {response.StatusCode}");
                            if (retryCount < 2)
                            {
                                if(IsAnonymousClient == false)
                                {
                                    RefreshAccessToken();
                                }
                                retryCount++;
                                response = await CallWebservice(endpoint, callerMethod, callerPayload);
                            }
                            else
                            {
                                Serilog.Log.Debug($"Failed to connect to Webservice.");
                                throw new Exception("Failed to connect to Webservice.");
                            }
                        }

                        // Reached once a response is not a 401, or after a retry has returned, so
                        // that the next call starts counting from zero.
                        retryCount = 0;

                        _logger.WriteLine($"DorvaTia, CallWebservice Complete");
                        return response;
                    }
                }
                catch (Exception exe)
                {
                    Serilog.Log.Debug("Webservice: " + exe.Message);
                    // Logged here, then passed on to the caller; CallWebserviceJson turns it into
                    // null.
                    throw exe;
                }
                finally
                {
                    stopWatch.Stop();
                    // Logged by each nested retry call too, and under the method name as modified,
                    // including any anonymous prefix.
                    _logger.LogNetworkEvent(method, stopWatch.Elapsed.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Returns the Base64 text of the 32-byte SHA-256 digest, which is always 44 characters
        /// long.
        /// </summary>
        private string getSha256(Byte[] byteData)
        {
            var sha256 = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Sha256);
            byte[] hashed = sha256.HashData(byteData);
            return Convert.ToBase64String(hashed);
        }

        /// <summary>
        /// Builds the ClientSecretHash for anonymous calls from the stored settings, not the
        /// fields. The client id is lower-cased before hashing, so the hash does not depend on the
        /// case of the id.
        /// </summary>
        string GenerateSaltedHashForClient()
        {
            byte[] salt;
            salt = Encoding.UTF8.GetBytes(Helpers.Settings.AuthClientId.ToLower());
            Byte[] clientSecretBytes = Encoding.UTF8.GetBytes(Helpers.Settings.AuthClientSecret);

            // The hash buffer holds the client secret followed by the client id.
            byte[] hashBuffer = new Byte[clientSecretBytes.Length + salt.Length];

            // The secret bytes fill the start of the buffer. For example, with a 3-byte secret and
            // a 36-character id, the secret fills indices 0 to 2.
            for (int i = 0; i < clientSecretBytes.Length; i++) hashBuffer[i] = clientSecretBytes[i];

            // The id bytes start right after the secret; in that example they fill indices 3 to 38
            // of the 39-byte buffer.
            for (int i = 0; i < salt.Length; i++) hashBuffer[clientSecretBytes.Length + i] = salt[i];

            return getSha256(hashBuffer);
        }
    }
}
