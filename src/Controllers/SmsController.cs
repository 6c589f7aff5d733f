/*
 * Decides whether a company's shop may send text messages from a given callback number. SmsConfirm
 * reads the company, shop, mode, callback number and check flag from request headers, then runs
 * its checks in order: is the SMS contract active, is sender-number checking on, and is the number
 * registered. SmsTelSendCheck supplies the sender-check setting from COMPANY_MST when the header
 * does not turn it on, and it can also be called directly. The registration lookup goes through a
 * second OracleDbHelper with its own connection string. The outcome is a BaseResponse whose
 * reslutCode is "N", "Y2", "Y1" or "N1", and database failures return 210 in the body with HTTP
 * 400.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Selrezo.Was.Project.ErpReport.Models;
using Selrezo.Was.Http;
using Selrezo.Was.Database;
using Selrezo.Was.Extension;
using Selrezo.Was.src.Http;

namespace Selrezo.Was.Project.ErpReport.Controllers
{
    /// <summary>
    /// SMS API 컨트롤러
    /// </summary>
    [UsAuthorizeAttribute("FILTER_PREVENT_APIS")]
    [ApiKeyAuthorizeAttribute]
    [RoutePrefix("sms")]
    public class SmsController : UsApiController
    {
        /// <summary>
        /// 매장 발신번호 체크
        /// </summary>
        [HttpPost]
        [Route("smsTelSendCheck/{P_CD_COMPANY?}")]
        public string SmsTelSendCheck(string P_CD_COMPANY = null)
        {
            // A route value overrides the CD_COMPANY header, so callers using the header alone
            // keep working.
			//구버전 대비
			string CD_COMPANY = this.Request.Headers.Get("CD_COMPANY");
            if (!string.IsNullOrEmpty(P_CD_COMPANY))
            {
                CD_COMPANY = P_CD_COMPANY;
            }

            string sqlString = "";

            // NVL over MAX always yields exactly one row, so an unknown company gives 'N' rather
            // than no row.
            sqlString = @" SELECT NVL(MAX(YN_SEND_TEL_CHK), 'N') AS YN_SEND_TEL_CHK
                              FROM COMPANY_MST
                             WHERE CD_COMPANY = :CD_COMPANY
                          ";

            string YN_SEND_TEL_CHK = "";
			// Any failure here makes the method return "N", so a caller cannot tell an error apart
			// from checking being switched off.
			try
			{
			    _usSoftDbHelper.Execute((exec) =>
			    {
                    Action<OracleParameterCollection> param;

                    OracleDataReader reader;

                    param = (param_) =>
                    {
                        param_.Add("CD_COMPANY", CD_COMPANY);
                    };

                    exec.TrySql(sqlString, param, out reader);

                    // The current row is read before Read is called again, and the value from the
                    // last row read is kept; the aggregate query returns a single row.
                    do
                    {
                        YN_SEND_TEL_CHK = reader.Get<string>("YN_SEND_TEL_CHK");
                    } while (reader.Read());
                });
            }
            catch (Exception)
            {
                return "N";
            }
			return YN_SEND_TEL_CHK;
        }

        /// <summary>
        /// 발신번호 체크
        /// P_TP_CONFIRM : '1':매장별, '2':매장별 및 공통(*)
        /// </summary>
        [HttpPost]
        [Route("smsConfirm")]
        public HttpResponseMessage SmsConfirm()
        {
            // The company comes only from the header here; the shop, mode, callback number and
            // check flag come from headers too.
			//구버전 대비
			string CD_COMPANY = this.Request.Headers.Get("CD_COMPANY");
            string CD_SHOP = HttpContext.Current.Request.Headers.Get("CD_SHOP");
            string TP_CONFIRM = HttpContext.Current.Request.Headers.Get("TP_CONFIRM");
            string TEL_CALLBACK = HttpContext.Current.Request.Headers.Get("TEL_CALLBACK");
            string YN_SEND_TEL_CHK = HttpContext.Current.Request.Headers.Get("YN_SEND_TEL_CHK");

            BaseResponse<List<String>> response = new BaseResponse<List<String>>();
            // Hyphens are stripped so "02-123-4567" is compared as "021234567"; a missing header
            // becomes an empty string.
            TEL_CALLBACK = (TEL_CALLBACK ?? "").Replace("-", "");

            string statusMsg = "";
            string resultCode = "";
            string SMS_CONFIRM = "N";

            // With no mode header the broader mode "2" is used, which also accepts company-wide
            // registrations.
            if (string.IsNullOrEmpty(TP_CONFIRM))
            {
                TP_CONFIRM = "2";
            }


            string sqlString = "";

            // Same single-row NVL(MAX) pattern as SmsTelSendCheck, so a company with no
            // COMPANY_MST row counts as 'N'.
            sqlString = @" SELECT NVL(MAX(YN_SMS_USE), 'N') AS YN_SMS_USE         
                              FROM COMPANY_MST
                             WHERE CD_COMPANY = :CD_COMPANY
                          ";

            string YN_SMS_USE = "";
            try
            {
                _usSoftDbHelper.Execute((exec) =>
                {
                    Action<OracleParameterCollection> param;

                    OracleDataReader reader;

                    param = (param_) =>
                    {
                        param_.Add("CD_COMPANY", CD_COMPANY);
                    };

                    exec.TrySql(sqlString, param, out reader);

                    do
                    {
                        YN_SMS_USE = reader.Get<string>("YN_SMS_USE");
                    } while (reader.Read());
                });
            }
            catch (Exception e)
            {
                // 210 in the body and HTTP 400 mark a database failure, and the exception message
                // is passed back to the caller.
                response.statusCode = 210;
                response.statusMessage = e.Message;

                return CreateResponse(HttpStatusCode.BadRequest, response);
            }

            // Only the exact value "N" stops here with reslutCode "N"; any other stored value goes
            // on to the sender checks.
            if (string.Equals(YN_SMS_USE, "N"))
            {
                response.statusCode = 200;
                response.reslutCode = "N";
                response.statusMessage = "문자메세지 계약 후 사용가능합니다.";

                return CreateResponse(HttpStatusCode.OK, response);
            }


            // A header value other than empty or "N" (for example "Y") is trusted as is and skips
            // the company lookup.
            if (string.IsNullOrEmpty(YN_SEND_TEL_CHK) || YN_SEND_TEL_CHK == "N")
            {
                YN_SEND_TEL_CHK = SmsTelSendCheck(CD_COMPANY);
            }

            // With checking off, the callback number is never looked up and the result is "Y2".
            if (YN_SEND_TEL_CHK == "N")
            {
                response.statusCode = 200;
                resultCode = "Y2";
                statusMsg = "발송가능(발신번호 체크안함)";
                response.statusMessage = statusMsg;
                response.reslutCode = resultCode;

                return CreateResponse(HttpStatusCode.OK, response);
            }

            // Sender-number registrations are read through this separate helper and its own
            // connection, not through _usSoftDbHelper.
            OracleDbHelper _usTestDbHelper = new OracleDbHelper();
            _usTestDbHelper.Connection = "User ID=UBOB3_MSG_TOT;password=<password>;Data Source=UBOB77;";

            // COUNT(*) always returns one row, so SMS_CONFIRM ends up as 'Y' or 'N' whenever the
            // query succeeds.
            string sqlConfirm = @"SELECT CASE WHEN COUNT(*) > 0 THEN 'Y' ELSE 'N' END AS SMS_CONFIRM
                                    FROM SMS_CONFIRM
                                   WHERE CD_COMPANY = :CD_COMPANY
                                     AND DS_PHONE   = :TEL_CALLBACK
                                     AND YN_CONFIRM = 'Y'
                                ";

            // Mode "1" accepts only a registration for this shop; any value other than "1" or "2"
            // adds no shop filter.
            if(TP_CONFIRM == "1")
            {
                sqlConfirm += @" AND CD_SHOP = :CD_SHOP ";
            } else if(TP_CONFIRM == "2")
            {
                // Mode "2" accepts either a registration for this shop or a company-wide one,
                // stored as TP_CONFIRM '3' with a CD_SHOP beginning with '*'.
                sqlConfirm += @" AND ( CD_SHOP = :CD_SHOP 
                                     OR ( TP_CONFIRM = '3' AND CD_SHOP LIKE '*%' ) 
                                      )";
            }

            try
            {
                _usTestDbHelper.Execute((exec) =>
                {
                    Action<OracleParameterCollection> param;

                    OracleDataReader reader;

                    param = (param_) =>
                    {
                        // All three values are added whatever the mode; modes "1" and "2"
                        // reference :CD_SHOP, other modes do not.
                        param_.Add("CD_COMPANY", CD_COMPANY);
                        param_.Add("TEL_CALLBACK", TEL_CALLBACK);
                        param_.Add("CD_SHOP", CD_SHOP);
                    };

                    exec.TrySql(sqlConfirm, param, out reader);                    

                    do
                    {
                        SMS_CONFIRM = reader.Get<string>("SMS_CONFIRM");
                    } while (reader.Read());
                });
            }
            catch (Exception e)
            {
                // Same 210/HTTP 400 mapping as the company lookup, now for the registration query.
                response.statusCode = 210;
                response.statusMessage = e.Message;

                return CreateResponse(HttpStatusCode.BadRequest, response);
            }


            if (YN_SEND_TEL_CHK == "N")
            {
                response.statusCode = 200;
                resultCode = "Y2";
                statusMsg = "발송가능(발신번호 체크안함)";
            }
            else if (SMS_CONFIRM == "Y")
            {
                // A registered number gives "Y1"; otherwise the result is "N1", and both are still
                // HTTP 200 with the decision in reslutCode.
                response.statusCode = 200;
                resultCode = "Y1";
                statusMsg = "발송가능(발신번호 있음)";
            }
            else
            {
                response.statusCode = 200;
                resultCode = "N1";
                statusMsg = "발송불가합니다. (발신번호 등록 후 사용 가능합니다.)";
            }

            response.statusMessage = statusMsg;
            response.reslutCode = resultCode;

            return CreateResponse(HttpStatusCode.OK, response);
        }


    }
}
