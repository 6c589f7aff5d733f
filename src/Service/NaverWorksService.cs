/*
 * Calls the NAVER WORKS APIs for a client app. It loads the app's credentials from the client
 * database, signs an RS256 JWT with the app's PEM private key, exchanges that JWT for an OAuth
 * access token, and sends the token as a Bearer header to list users or post bot messages. Tokens,
 * their expiry times and loaded options sit in static dictionaries keyed by client ID, so every
 * instance shares them for the life of the process. The listing and sending methods each fetch the
 * token through GetAccessTokenAsync before building their request.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using Selrezo.Was.Database;
using Selrezo.Was.Project.ErpReport.Extension;
using static Selrezo.Was.Project.ErpReport.Models.NaverWorksModels;

namespace Selrezo.Was.Project.ErpReport.Service
{
    public class NaverWorksService
    {
        /// <summary>
        /// Supplies client app, bot and channel records; _usCommDbHelper is used only to turn a
        /// user ID into the messaging user key.
        /// </summary>
        private readonly OracleDbHelper _clientDbHelper;
        private readonly OracleDbHelper _usCommDbHelper;

        /// <summary>
        /// Nothing in this class removes entries from these dictionaries, so a client's token and
        /// options stay cached until the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _cachedTokens = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, DateTime> _tokenExpireTimes = new ConcurrentDictionary<string, DateTime>();
        private static readonly ConcurrentDictionary<string, NaverWorksOptions> _configCache = new ConcurrentDictionary<string, NaverWorksOptions>();
        /// <summary>
        /// One HttpClient is shared by every instance and call, and each request carries its own
        /// headers.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// A single lock for all client IDs, so token fetches for different clients also wait on
        /// each other.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// App settings NW_AuthBaseUrl and NW_ApiBaseUrl override the built-in base addresses when
        /// present.
        /// </summary>
        private static readonly string _authBaseUrl = ConfigurationManager.AppSettings["NW_AuthBaseUrl"] ?? "https://auth.worksmobile.com";
        private static readonly string _apiBaseUrl = ConfigurationManager.AppSettings["NW_ApiBaseUrl"] ?? "https://www.worksapis.com";

        public NaverWorksService(OracleDbHelper clientDbHelper, OracleDbHelper usCommDbHelper)
        {
            _clientDbHelper = clientDbHelper;
            _usCommDbHelper = usCommDbHelper;
        }

        #region Time ICNS_USER_APP_INFO 자주변경되지 않는 정보 DB조회 없이 참조하도록 캐싱
        private bool IsTokenValid(string clientId)
        {
            // Both a token and an expiry must exist, and the expiry is already moved 10 minutes
            // earlier when it is stored.
            return _cachedTokens.ContainsKey(clientId) && _tokenExpireTimes.ContainsKey(clientId) && DateTime.UtcNow < _tokenExpireTimes[clientId];
        }

        private string GenerateJwtToken(NaverWorksOptions options)
        {
            // The outbound claim type map is static, so clearing it affects every
            // JwtSecurityTokenHandler in the process.
            JwtSecurityTokenHandler.DefaultOutboundClaimTypeMap.Clear();

            string fullPath = Path.IsPathRooted(options.PrivateKeyPath)
            ? options.PrivateKeyPath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, options.PrivateKeyPath);

            string privateKeyText = File.ReadAllText(fullPath).Trim();

            RSAParameters rsaParameters;
            using (TextReader tr = new StringReader(privateKeyText))
            {
                PemReader pemReader = new PemReader(tr);
                object pemObject = pemReader.ReadObject();

                // BouncyCastle returns a bare key parameter for a PKCS#8 private key block and a
                // key pair for a PKCS#1 RSA block; both branches cast to RSA CRT parameters, so a
                // public key or a non-RSA key throws InvalidCastException here.
                if (pemObject is AsymmetricKeyParameter)
                {
                    rsaParameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)pemObject);
                }
                else if (pemObject is AsymmetricCipherKeyPair)
                {
                    rsaParameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)((AsymmetricCipherKeyPair)pemObject).Private);
                }
                else
                {
                    throw new Exception("지원하지 않는 키 형식입니다.");
                }
            }

            // The RSA object is disposed only after WriteToken has signed the token inside this
            // block.
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(rsaParameters);

                var now = DateTimeOffset.UtcNow;
                // The assertion is valid from now for one hour; the client ID is the issuer and
                // the service account is the subject.
                var payload = new JwtPayload
                {
                    { "iss", options.ClientId.Trim() },
                    { "sub", options.ServiceAccount.Trim() },
                    { "iat", now.ToUnixTimeSeconds() },
                    { "exp", now.AddHours(1).ToUnixTimeSeconds() }
                };

                var credential = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256);
                var token = new JwtSecurityToken(new JwtHeader(credential), payload);

                return new JwtSecurityTokenHandler().WriteToken(token);
            }
        }

        public async Task<string> GetAccessTokenAsync(string clientId)
        {
            // Fast path without the lock for a token that is still valid.
            if (IsTokenValid(clientId)) return _cachedTokens[clientId];

            await _tokenLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the wait, so callers that queued behind a fetch reuse the
                // token it stored instead of requesting another.
                if (IsTokenValid(clientId)) return _cachedTokens[clientId];

                var config = await GetOrLoadConfigAsync(clientId).ConfigureAwait(false);
                if (config == null) throw new Exception($"설정 정보가 없습니다. (ID: {clientId})");

                var jwt = GenerateJwtToken(config);
                // JWT bearer grant: the signed assertion plus the client ID and secret are posted
                // as a form, and the scope list is space-separated.
                var parameters = new Dictionary<string, string>
                {
                    { "grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer" },
                    { "client_id", config.ClientId },
                    { "client_secret", config.ClientSecret },
                    { "assertion", jwt },
                    { "scope", "bot directory user" }
                };

                using (var request = new HttpRequestMessage(HttpMethod.Post, $"{_authBaseUrl}/oauth2/v2.0/token"))
                {
                    request.Content = new FormUrlEncodedContent(parameters);
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode) throw new Exception($"Token Error: {response.StatusCode} - {result}");

                        dynamic json = JsonConvert.DeserializeObject(result);
                        string token = json.access_token;
                        // For example, an expires_in of 86400 makes the token count as valid for
                        // 85800 seconds, and a missing value gives 3600 - 600 = 3000 seconds; a
                        // value of 600 or less stores an expiry already in the past, so the next
                        // call fetches a new token.
                        int expiresIn = json.expires_in != null ? (int)json.expires_in : 3600;

                        _cachedTokens[clientId] = token;
                        _tokenExpireTimes[clientId] = DateTime.UtcNow.AddSeconds(expiresIn - 600);

                        return token;
                    }
                }
            }
            finally { _tokenLock.Release(); }
        }

        private async Task<NaverWorksOptions> GetOrLoadConfigAsync(string clientId)
        {
            // Cached options are returned without a database read, so changes to the client app
            // row are not seen by this process.
            if (_configCache.TryGetValue(clientId, out var cachedOptions))
            {
                return cachedOptions;
            }
            try
            {
                var clientApp = _clientDbHelper.GetClientApp(clientId);
                if (clientApp != null)
                {
                    var options = new NaverWorksOptions
                    {
                        ClientId = clientApp.CLIENT_ID,
                        ClientSecret = clientApp.CLIENT_SECRET,
                        ServiceAccount = clientApp.CLIENT_SERVICE_ACCOUNT,
                        PrivateKeyPath = clientApp.CLIENT_KEY_PATH
                    };

                    // If another thread has already cached options for this ID, TryAdd keeps
                    // those, and this call still returns its own new object.
                    _configCache.TryAdd(clientId, options);
                    return options;
                }

                throw new Exception($"[NW_CONFIG_EMPTY] 등록되지 않았거나 사용 중지된 ClientID입니다: {clientId}");
            }
            catch (Exception ex)
            {
                // Every failure, including the not-registered case above, is rethrown as a new
                // exception that carries only the original message text.
                throw new Exception($"NaverWorks 설정 로드 중 오류 발생: {ex.Message}");
            }
        }
        #endregion

        #region Get
        public async Task<UserListResponse> GetUsersAsync(string clientId, string cursor = null)
        {
            // A null or empty cursor requests the first page.
            var token = await GetAccessTokenAsync(clientId).ConfigureAwait(false);

            // The cursor is escaped, as it may hold reserved characters such as '+', '/' and '='.
            var url = $"{_apiBaseUrl}/v1.0/users?count=100{(string.IsNullOrEmpty(cursor) ? "" : $"&cursor={Uri.EscapeDataString(cursor)}")}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) throw new Exception($"GetUsers Error: {result}");

                    // The caller pages by passing ResponseMetaData.NextCursor from this result
                    // into the next call.
                    return JsonConvert.DeserializeObject<UserListResponse>(result);
                }
            }
        }
        #endregion

        #region Send
        public async Task<string> SendChannelMessageAsync(string clientId, string botID, string channelId, object msgContent)
        {
            // The channel record is looked up by bot and channel ID, and the URL below uses the
            // record's BOT_ID and CHANNEL_ID_KEY rather than the arguments; clientId only selects
            // the access token.
            var channelInfo = _clientDbHelper.GetChannelInfo(botID, channelId);

            if (channelInfo == null)
            {
                throw new Exception($"채널 정보가 존재하지 않습니다: {botID} - {channelId}");
            }

            var url = $"{_apiBaseUrl}/v1.0/bots/{channelInfo.BOT_ID}/channels/{channelInfo.CHANNEL_ID_KEY}/messages";

            return await SendBaseMessageAsync(clientId, url, msgContent).ConfigureAwait(false);
        }

        public async Task<string> SendUserMessageAsync(string clientId, string botID, string userId, object msgContent)
        {
            var botInfo = _clientDbHelper.GetBotInfo(botID);

            if (botInfo == null)
            {
                throw new Exception($"봇 정보가 존재하지 않습니다: {botID}");
            }

            // The caller's user ID is translated through the common database into the key that
            // goes into the message URL path.
            string targetUserId = _usCommDbHelper.GetUserKey(userId);

            var url = $"{_apiBaseUrl}/v1.0/bots/{botInfo.BOT_ID}/users/{targetUserId}/messages";

            return await SendBaseMessageAsync(clientId, url, msgContent).ConfigureAwait(false);
        }

        private async Task<string> SendBaseMessageAsync(string clientId, string url, object content)
        {
            var token = await GetAccessTokenAsync(clientId).ConfigureAwait(false);
            // The caller's object is sent as the "content" property of the JSON body, and the raw
            // response text is returned on success.
            var jsonContent = JsonConvert.SerializeObject(new { content = content });

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) throw new Exception($"Send Error: {result}");
                    return result;
                }
            }
        }
        #endregion
    }
}
