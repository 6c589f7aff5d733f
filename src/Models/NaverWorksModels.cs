/*
 * Data shapes for the NAVER WORKS integration: a generic status-and-body response wrapper, client
 * bot, channel and app records, token and per-client option holders, and the JSON contract of the
 * users listing. The user classes map camelCase JSON names through JsonProperty attributes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.UI.WebControls;

namespace Selrezo.Was.Project.ErpReport.Models
{
    /// <summary>
    /// Wraps any payload with a status; the body constructor chains to the parameterless one, so
    /// both forms start as 200 and "OK".
    /// </summary>
    public class BaseResponse<T>
    {
        public int statusCode;
        public string statusMessage;
        /// <summary>
        /// Neither constructor assigns this field, so it stays null until a caller sets it.
        /// </summary>
        public string reslutCode;
        public T body;

        public BaseResponse()
        {
            this.statusCode = 200;
            this.statusMessage = "OK";
        }
        public BaseResponse(T body) : this()
        {
            this.body = body;
        }
    }
    public class NaverWorksModels
    {
        public class NW_CLIENT_BOT
        {
            public string BOT_ID { get; set; }
            public string BOT_NAME { get; set; }
            public string BOT_SECRET { get; set; }
            public string YN_USE { get; set; }
        }
        public class NW_CLIENT_CHANNEL
        {
            public string BOT_ID { get; set; }
            public string CHANNEL_ID { get; set; }
            public string CHANNEL_ID_KEY { get; set; }
            public string CHANNEL_REMARK { get; set; }
            public string YN_USE { get; set; }
        }
        public class NW_CLIENT_APP
        {
            public string CLIENT_ID { get; set; }
            public string CLIENT_SECRET { get; set; }
            public string CLIENT_SERVICE_ACCOUNT { get; set; }
            public string CLIENT_KEY_PATH { get; set; }
        }

        /// <summary>
        /// expires_in is a string here; the service instead reads the token reply dynamically and
        /// falls back to 3600 seconds when the field is missing.
        /// </summary>
        public class TokenResponse
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }

        public class SendUserMessageRequest
        {
            public string botID { get; set; }
            public string uniqueId { get; set; }
            public object msgContent { get; set; }
        }

        /// <summary>
        /// GetOrLoadConfigAsync fills ClientId, ClientSecret, ServiceAccount and PrivateKeyPath
        /// from the client app record and leaves BotId and PrivateKey unset; the JWT is signed from
        /// the file at PrivateKeyPath, and a relative path is resolved against the application base
        /// directory.
        /// </summary>
        public class NaverWorksOptions
        {
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }       // Bot OAuth
            public string ServiceAccount { get; set; }
            public string BotId { get; set; }
            public string PrivateKeyPath { get; set; }
            public string PrivateKey { get; set; }
        }


        /// <summary>
        /// One page of the users listing; GetUsersAsync asks for 100 users per page.
        /// </summary>
        public class UserListResponse
        {
            [JsonProperty("users")]
            public List<UserDto> Users { get; set; }

            [JsonProperty("responseMetaData")]
            public ResponseMetaData ResponseMetaData { get; set; }
        }

        public class UserDto
        {
            [JsonProperty("userId")]
            public string UserId { get; set; } // 네이버웍스 내부 ID

            [JsonProperty("externalId")]
            public string ExternalId { get; set; } // ERP 시스템 연동 ID

            [JsonProperty("userName")]
            public UserName Name { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            /// <summary>
            /// A user may belong to several organization units, and Primary flags the primary one.
            /// </summary>
            [JsonProperty("organizations")]
            public List<UserOrg> Organizations { get; set; }
        }

        public class UserName
        {
            [JsonProperty("lastName")]
            public string LastName { get; set; }

            [JsonProperty("firstName")]
            public string FirstName { get; set; }
        }

        public class UserOrg
        {
            [JsonProperty("domainId")]
            public int DomainId { get; set; }

            [JsonProperty("orgUnitId")]
            public string OrgUnitId { get; set; }

            [JsonProperty("primary")]
            public bool Primary { get; set; }
        }

        /// <summary>
        /// Pass NextCursor back as GetUsersAsync's cursor argument to fetch the following page.
        /// </summary>
        public class ResponseMetaData
        {
            /// <summary>
            /// 다음 페이지를 조회하기 위한 커서 값 (빈 값이면 마지막 페이지)
            /// </summary>
            [JsonProperty("nextCursor")]
            public string NextCursor { get; set; }
        }
    }
}
