/*
 * Exposes POST endpoints under the "chatbot" route prefix that list users and send messages to a
 * channel or a user through NaverWorksService, and replies with anonymous JSON objects that carry
 * a success flag. Each endpoint first resolves a client id from the NW-ClientId header, or from
 * the NW_DefaultClientId app setting when the header is absent, and answers 400 if that yields
 * nothing. The two send endpoints pass their service call as a delegate to ProcessMessageSend,
 * which turns any exception into a 500 carrying the exception message.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Selrezo.Was.Http;
using static Selrezo.Was.Project.ErpReport.Models.NaverWorksModels;
using Selrezo.Was.Project.ErpReport.Service;
using Selrezo.Was.src.Http;

namespace Selrezo.Was.Project.ErpReport.Controllers
{
    [UsAuthorize("FILTER_PREVENT_APIS")]
    [ApiKeyAuthorize]
    [RoutePrefix("chatbot")]
    public class ChatbotApiController : UsApiController
    {
        private readonly NaverWorksService _naverWorksService;

        // 헤더 키 상수 정의 (호출하는 쪽과 키가 일치해야 함)
        private const string HEADER_CLIENT_ID = "NW-ClientId";

        public ChatbotApiController()
        {
            // The service is built from the _chatBotDbHelper and _galviLorDbHelper helpers, which
            // this class uses without declaring them.
            _naverWorksService = new NaverWorksService(_chatBotDbHelper, _galviLorDbHelper);
        }

        /// <summary>
        /// 요청 헤더에서 Client ID를 추출하는 헬퍼 메서드
        /// </summary>
        private string GetClientIdFromHeader()
        {
            // 헤더가 존재하는지 확인 (Values 컬렉션 구조)
            if (Request.Headers.TryGetValues(HEADER_CLIENT_ID, out var values))
            {
                // When the header is present, only its first value is used. An empty header value
                // is returned as an empty string without falling back to the app setting, so the
                // endpoints reject it as missing.
                return values.FirstOrDefault();
            }
            
            // 헤더가 없을 경우 기본값 처리
            return System.Configuration.ConfigurationManager.AppSettings["NW_DefaultClientId"];
        }

        #region [API endpoints]
        /// <summary>
        /// [POST] 사용자 목록 조회
        /// </summary>
        [HttpPost]
        [Route("userlist")]
        public async Task<IHttpActionResult> GetUserList(string cursor = null)
        {
            try
            {
                // The lookup runs inside the try, so a failure while reading headers or
                // configuration also ends as a 500 rather than escaping.
                string clientId = GetClientIdFromHeader();
                
                // 헤더가 없으면 400 Bad Request 
                if (string.IsNullOrEmpty(clientId))
                {
                    return BadRequest($"{HEADER_CLIENT_ID} is missing.");
                }

                // cursor is a simple parameter, so Web API binds it from the query string, not the
                // body. It is null for the first page, and the nextCursor returned below is what
                // the caller sends to get the following page.
                var users = await _naverWorksService.GetUsersAsync(clientId, cursor).ConfigureAwait(false);
                // nextCursor is null when the service gives no ResponseMetaData. A null result
                // object would throw here, and the catch would turn that into a 500.
                return Ok(new
                {
                    success = true,
                    users = users.Users,
                    nextCursor = users.ResponseMetaData?.NextCursor  
                });
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// [POST] 채널에 메시지 전송
        /// </summary>
        [HttpPost]
        [Route("send/channel")]
        public async Task<IHttpActionResult> SendChannelMessage([FromBody] SendUserMessageRequest request)
        {
            // Only uniqueId is checked. botID and msgContent reach the service exactly as the
            // caller sent them, including null.
            if (request == null || string.IsNullOrWhiteSpace(request.uniqueId))
                return BadRequest("Invalid Request: uniqueId(channelId) is required.");

            string clientId = GetClientIdFromHeader();
            if (string.IsNullOrEmpty(clientId))
                return BadRequest($"{HEADER_CLIENT_ID} is missing.");

            // The service call is wrapped in a lambda rather than awaited here, so any exception
            // it throws is raised inside ProcessMessageSend's try and becomes a 500 response.
            return await ProcessMessageSend(async () => 
                await _naverWorksService.SendChannelMessageAsync(clientId, request.botID, request.uniqueId, request.msgContent));
        }

        /// <summary>
        /// [POST] 사용자 1:1 대화방 메시지 전송
        /// </summary>
        [HttpPost]
        [Route("send/user")]
        public async Task<IHttpActionResult> SendUserMessage([FromBody] SendUserMessageRequest request)
        {
            // The same checks as the channel endpoint apply, but uniqueId is the target user
            // rather than the channel.
            if (request == null || string.IsNullOrWhiteSpace(request.uniqueId))
                return BadRequest("Invalid Request: uniqueId(userId) is required.");

            string clientId = GetClientIdFromHeader();
            if (string.IsNullOrEmpty(clientId))
                return BadRequest($"{HEADER_CLIENT_ID} is missing.");

            return await ProcessMessageSend(async () => 
                await _naverWorksService.SendUserMessageAsync(clientId, request.botID, request.uniqueId, request.msgContent));
        }
        #endregion
        /// <summary>
        /// 메시지 전송 공통 처리
        /// </summary>
        private async Task<IHttpActionResult> ProcessMessageSend(Func<Task<string>> sendAction)
        {
            try
            {
                var result = await sendAction().ConfigureAwait(false);
                // The string returned by the service goes back unchanged as data.
                return Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new { success = false, message = ex.Message });
            }
        }
    }
}
