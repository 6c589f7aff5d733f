/*
 * Serves ERP data over POST under the "common" route prefix: sales lines from the stored procedure
 * PRO_BI_SALEINFO, style and tag rows from a SQL join, and new AS board posts written into three
 * tables. The two read endpoints take their inputs from request headers, and the board write takes
 * a JSON body. Every reply is a BaseResponse<T>. statusCode 210 marks missing input, empty results
 * and caught errors, and may travel with either HTTP 200 or HTTP 400 depending on the case.
 * SaleInfo and tagReceiveStyleInfo use _dbHelper. AsBoardWrite uses _galviLorDbHelper: it first
 * draws a board number from a sequence and then runs its inserts in one transaction.
 */
using System;
using System.Web.Http;
using Selrezo.Was.Http;
using Selrezo.Was.Project.ErpReport.Models;
using Selrezo.Was.src.Http;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Selrezo.Was.Extension;
using System.Net.Http;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System.Collections.Generic;

namespace Selrezo.Was.Project.ErpReport.Controllers
{
    [UsAuthorize("FILTER_PREVENT_APIS")]
    [ApiKeyAuthorize]
    [RoutePrefix("common")]
    public class ErpController : UsApiController
    {
        public ErpController()
        {

        }        
        [HttpPost]
        [Route("RALVARIX/SaleInfo")]
        public HttpResponseMessage SaleInfo()
        {            
            // CD_COMPANY is read through the Web API Request object, while the other three headers
            // come from HttpContext.Current's request. Both read the headers of the same incoming
            // request.
            var CD_COMPANY = Request.Headers.Get("CD_COMPANY");
            // CD_SHOP is optional. It is never validated and goes to IN_CD_SHOP as given, which
            // may be null.
            var CD_SHOP = HttpContext.Current.Request.Headers.Get("CD_SHOP");
            var DT_FDATE = HttpContext.Current.Request.Headers.Get("DT_FDATE");
            var DT_TDATE = HttpContext.Current.Request.Headers.Get("DT_TDATE");
            var response = new BaseResponse<List<SaleInfo>>();
            // OUT_MSG lives outside the database lambdas so that the catch block below can report
            // the procedure's message after a failure.
            string OUT_MSG = "";

            OracleDataReader reader = null;

            // updated becomes true only when all three required headers are present. It is the
            // only thing that lets the request past the validation return.
            var updated = false;
            var validationMessage = "";

            // The checks run in a fixed order, and only the first missing field is reported. For
            // example, a request that lacks both CD_COMPANY and DT_FDATE gets only the
            // company-code message.
            if (string.IsNullOrEmpty(CD_COMPANY))
            {
                validationMessage = "회사코드를 입력하세요. ( required fields  : CD_COMPANY )";
            }
            else if (string.IsNullOrEmpty(DT_FDATE))
            {
                validationMessage = "판매등록일(FROM)이 없습니다 ( required fields  : DT_FDATE )";
            }
            else if (string.IsNullOrEmpty(DT_TDATE))
            {
                validationMessage = "판매등록일(TO)이 없습니다 ( required fields  : DT_TDATE )";
            }
            else
            {
                updated = true;
                validationMessage = "";
            }


            // Missing input is answered with HTTP 400 and statusCode 210, and no database call is
            // made.
            if (updated == false && !string.IsNullOrEmpty(validationMessage))
            {
                response.statusCode = 210;
                response.statusMessage = validationMessage;
                return CreateResponse(HttpStatusCode.BadRequest, response);
            }

            validationMessage = "";
            try
            {
                _dbHelper.ExecuteWithTransaction(exec =>
                {
                    exec.Procedure("PRO_BI_SALEINFO", pars =>
                    {
                        pars.Add("IN_CD_COMPANY", CD_COMPANY);
                        // The department is always sent as an empty string, so callers have no way
                        // to set it.
                        pars.Add("IN_CD_DEPART", "");
                        pars.Add("IN_CD_SHOP", CD_SHOP);
                        // Both dates are passed as the raw header text. Nothing here checks their
                        // format or that FROM comes before TO.
                        pars.Add("IN_DT_FDATE", DT_FDATE);
                        pars.Add("IN_DT_TDATE", DT_TDATE);
                        // OUT_MSG and OUT_CURSOR are output parameters. The procedure fills them,
                        // and the callback below reads them after the call.
                        pars.Add("OUT_MSG", OracleDbType.Varchar2).Direction = System.Data.ParameterDirection.Output;
                        pars.Add("OUT_CURSOR", OracleDbType.RefCursor).Direction = System.Data.ParameterDirection.Output;
                        }, ret =>
                        {
                            // OUT_MSG is captured before the cursor is touched, so it is available
                            // to the no-data branch and to the catch block even if reading the
                            // cursor fails.
                            OUT_MSG = ret.GetValue<string>("OUT_MSG");
                            try
                            {
                                // If OUT_CURSOR is missing, null or cannot be cast, the exception
                                // is swallowed and reader stays null. The request then takes the
                                // same no-data path as an empty cursor.
                                reader = ((OracleRefCursor)ret["OUT_CURSOR"].Value).GetDataReader();
                            }
                            catch
                            {
                                reader = null;
                            }

                            // Rows are mapped only when a cursor came back with data. Otherwise
                            // the reply carries statusCode 210 and the procedure's OUT_MSG, or a
                            // fixed "no data" text when OUT_MSG is empty.
                            if (reader != null && reader.HasRows)
                            {
                                // body is created only on this path, so a no-data reply keeps
                                // whatever body BaseResponse starts with.
                                response.body = new List<SaleInfo>();

                                while (reader.Read())
                                {
                                    // The price, quantity and amount columns are read as decimal.
                                    // TAX_AMOUNT and TRANSACTION_DATETIME are read as strings, so
                                    // the model's types must match these calls.
                                    var row = new SaleInfo()
                                    {
                                        DT_SALE = reader.Get<string>("DT_SALE"),
                                        CD_SALEBILL = reader.Get<string>("CD_SALEBILL"),
                                        CD_SHOP = reader.Get<string>("CD_SHOP"),
                                        DS_SHOP = reader.Get<string>("DS_SHOP"),
                                        DS_POSNO = reader.Get<string>("DS_POSNO"),
                                        CD_STYLE = reader.Get<string>("CD_STYLE"),
                                        DS_STYLE = reader.Get<string>("DS_STYLE"),
                                        CD_COLOR = reader.Get<string>("CD_COLOR"),
                                        DS_COLOR = reader.Get<string>("DS_COLOR"),
                                        CD_SIZE = reader.Get<string>("CD_SIZE"),
                                        DS_STYLE_ETC = reader.Get<string>("DS_STYLE_ETC"),
                                        UN_RETAIL = reader.Get<decimal>("UN_RETAIL"),
                                        UN_ACSALE = reader.Get<decimal>("UN_ACSALE"),
                                        QT_SALE = reader.Get<decimal>("QT_SALE"),
                                        AM_ACSALE = reader.Get<decimal>("AM_ACSALE"),
                                        TRANSACTION_DATETIME = reader.Get<string>("TRANSACTION_DATETIME"),
                                        EAN_CODE = reader.Get<string>("EAN_CODE"),
                                        MATERIAL_CODE = reader.Get<string>("MATERIAL_CODE"),
                                        DELTA_DATA_FLAG = reader.Get<string>("DELTA_DATA_FLAG"),
                                        TAX_AMOUNT = reader.Get<string>("TAX_AMOUNT"),
                                        TRANSACTION_TYPE_ENGLISH = reader.Get<string>("TRANSACTION_TYPE_ENGLISH")
                                    };

                                    response.body.Add(row);
                                }
                            }
                            else
                            {
                                response.statusCode = 210;
                                response.statusMessage = string.IsNullOrEmpty(OUT_MSG) ? "조회된 자료가 없습니다. (No Such Data)" : OUT_MSG;
                                // Returns inside this callback only end the callback; their value
                                // goes to exec.Procedure. The action itself replies at its last
                                // line, using the statusCode, statusMessage and body set here.
                                return CreateResponse(HttpStatusCode.OK, response);
                            }

                            if (response.body.Count != 0)
                            {
                                // Reached after at least one row was mapped; the reply leaves
                                // statusCode and statusMessage at the values BaseResponse starts
                                // with.
                                return CreateResponse(HttpStatusCode.OK, response);
                            }
                            else
                            {
                                response.statusCode = 210;
                                response.statusMessage = "조회된 자료가 없습니다. (No Such Data)";
                                return CreateResponse(HttpStatusCode.OK, response);
                            }
                        });
                });
            }
            catch (Exception ex)
            {
                // On any exception the caller gets HTTP 400 with OUT_MSG, or with the exception
                // text if the failure happened before the procedure returned.
                response.statusMessage = string.IsNullOrEmpty(OUT_MSG) ? ex.Message : OUT_MSG;
                response.statusCode = 210;
                return CreateResponse(HttpStatusCode.BadRequest, response);
            }

            // Reached whenever the procedure call did not throw, whatever the callback returned.
            // It replies with HTTP 200 and the response object as the callback left it, so a 210
            // no-data status travels with HTTP 200.
            return CreateResponse(HttpStatusCode.OK, response);
        }

        #region [API tablet1]
        /// <summary>
        /// Returns the tag-printing rows for one style and degree. CD_COMPANY, CD_STYLE and
        /// DS_DEGREE all come from request headers and are bound into the query as given, including
        /// null.
        /// </summary>
        [HttpPost]
        [Route("tagReceiveStyleInfo")] 
        public HttpResponseMessage tagReceiveStyleInfo()
        {
            var CD_COMPANY = Request.Headers.Get("CD_COMPANY");
            var CD_STYLE = Request.Headers.Get("CD_STYLE");
            var DS_DEGREE = Request.Headers.Get("DS_DEGREE");

            // The query text is filled in only for the two company codes checked below. For any
            // other company it stays empty and is still handed to TrySql.
            var sqlString = "";

            string validationMessage = "";

            //유효성 체크
            if (validationMessage != "")
            {
                BaseResponse<List<string>> errorResponse = new BaseResponse<List<string>>();
                errorResponse.body = null;
                errorResponse.statusCode = 101;
                errorResponse.statusMessage = validationMessage;
                return CreateResponse(HttpStatusCode.OK, errorResponse);
            }

            validationMessage = "";

            // The comparison is exact and case-sensitive. The query joins the product master and
            // detail rows on company, department, style and degree, and joins STYLE_VIEW on color
            // and size. The Oracle (+) outer join to STYLE_MIX keeps styles that have no mix row,
            // and DS_MIX comes back null for them.
            if (CD_COMPANY == "DORTANOR" || CD_COMPANY == "BYMIDO")
            {
                // 품번으로 태그발행을 할 경우.
                sqlString = @" SELECT PD.CD_STYLE                                                                                                            
                                    , SV.DS_STYLE                                                                                                            
                                    , PD.DS_DEGREE                                                                                                           
                                    , PD.CD_COLOR                                                                                                            
                                    , SV.DS_COLOR                                                                                                            
                                    , SV.CD_SIZETYPE                                                                                                         
                                    , SV.DS_SIZETYPE                                                                                                         
                                    , PD.CD_SIZE                                                                                                             
                                    , SV.UN_TAG                                                                                                              
                                    , PD.QT_PLAN                                                                                                             
                                    , PM.CD_SUPPLIER                                                                                                         
                                    , FN_DS_ETC('DS_SUPPLIER', PM.CD_COMPANY, PM.CD_DEPART, PM.CD_SUPPLIER, NULL,NULL,NULL,NULL) AS DS_SUPPLIER              
                                    , SV.DS_STYLEBARCODE                                                                                                     
                                    , PM.CD_COUNTRY                                                                                                          
                                    , FN_DS_CODE(PM.CD_COMPANY, PM.CD_DEPART, 'OR', PM.CD_COUNTRY) AS DS_COUNTRY                                             
                                    , SV.CD_CLASS0                                                 AS CD_BRAND                                               
                                    , SV.DS_CLASS0                                                 AS DS_BRAND                                               
                                    , SV.CD_CLASS1                                                 AS CD_YEAR                                                
                                    , SV.DS_CLASS1                                                 AS DS_YEAR                                                
                                    , SV.CD_CLASS8                                                 AS CD_SEASON                                              
                                    , SV.DS_CLASS8                                                 AS DS_SEASON                                              
                                    , MI.DS_MIX                                                    AS DS_MIX                                                 
                                FROM PRODUCT_MST PM, PRODUCT_DET PD, STYLE_VIEW SV, STYLE_MIX MI                                                            
                                WHERE PM.CD_COMPANY = :CD_COMPANY                                                                                            
                                    AND PM.CD_COMPANY = PD.CD_COMPANY                                                                                          
                                    AND PM.CD_DEPART  = PD.CD_DEPART                                                                                           
                                    AND PM.CD_STYLE   = PD.CD_STYLE                                                                                            
                                    AND PM.DS_DEGREE  = PD.DS_DEGREE                                                                                           
                                    AND PD.CD_COMPANY = SV.CD_COMPANY                                                                                          
                                    AND PD.CD_DEPART  = SV.CD_DEPART                                                                                           
                                    AND PD.CD_STYLE   = SV.CD_STYLE                                                                                            
                                    AND PD.CD_COLOR   = SV.CD_COLOR                                                                                            
                                    AND PD.CD_SIZE    = SV.CD_SIZE                                                                                             
                                    AND PM.CD_COMPANY = MI.CD_COMPANY(+)                                                                                       
                                    AND PM.CD_DEPART  = MI.CD_DEPART (+)                                                                                       
                                    AND PM.CD_STYLE   = MI.CD_STYLE  (+)                                                                                       
                                    AND PD.CD_STYLE   = :CD_STYLE                                                                                              
                                    AND PD.DS_DEGREE  = :DS_DEGREE                                                                                             
                    ";
            }

            // body is created up front so that the Count check at the end works when the query
            // returns nothing.
            var response = new BaseResponse<List<tagStyleInfo>> { body = new List<tagStyleInfo>() };

            _dbHelper.Execute(exec =>
            {
                if (exec.TrySql(sqlString, pars => {
                    // The three values are bound to the :CD_COMPANY, :CD_STYLE and :DS_DEGREE
                    // placeholders of the query.
                    pars.Add("CD_COMPANY", CD_COMPANY);
                    pars.Add("CD_STYLE", CD_STYLE);
                    pars.Add("DS_DEGREE", DS_DEGREE);
                }, out var reader))
                {
                    // The do/while reads a row before it calls Read, so the loop treats the reader
                    // as already on the first row whenever TrySql returns true. Read then
                    // advances, and the loop stops when it returns false.
                    do
                    {
                        response.body.Add(new tagStyleInfo
                        {
                            CD_STYLE = reader.Get<string>("CD_STYLE"),
                            DS_STYLE = reader.Get<string>("DS_STYLE"),
                            DS_DEGREE = reader.Get<decimal>("DS_DEGREE"),
                            CD_COLOR = reader.Get<string>("CD_COLOR"),
                            DS_COLOR = reader.Get<string>("DS_COLOR"),
                            CD_SIZETYPE = reader.Get<string>("CD_SIZETYPE"),
                            DS_SIZETYPE = reader.Get<string>("DS_SIZETYPE"),
                            CD_SIZE = reader.Get<string>("CD_SIZE"),
                            UN_TAG = reader.Get<decimal>("UN_TAG"),
                            QT_PLAN = reader.Get<decimal>("QT_PLAN"),
                            CD_SUPPLIER = reader.Get<string>("CD_SUPPLIER"),
                            DS_SUPPLIER = reader.Get<string>("DS_SUPPLIER"),
                            DS_STYLEBARCODE = reader.Get<string>("DS_STYLEBARCODE"),
                            CD_COUNTRY = reader.Get<string>("CD_COUNTRY"),
                            DS_COUNTRY = reader.Get<string>("DS_COUNTRY"),
                            CD_BRAND = reader.Get<string>("CD_BRAND"),
                            DS_BRAND = reader.Get<string>("DS_BRAND"),
                            CD_YEAR = reader.Get<string>("CD_YEAR"),
                            DS_YEAR = reader.Get<string>("DS_YEAR"),
                            CD_SEASON = reader.Get<string>("CD_SEASON"),
                            DS_SEASON = reader.Get<string>("DS_SEASON"),
                            DS_MIX = reader.Get<string>("DS_MIX")
                        });
                    } while (reader.Read());
                }
            }, required: false);

            // An empty result is reported as statusCode 210 with a "product information does not
            // exist" message, but still with HTTP 200.
            if (response.body.Count == 0)
            {
                response.statusCode = 210;
                response.statusMessage = "상품정보가 존재하지 않습니다.";
            }
            return CreateResponse(HttpStatusCode.OK, response);
        }

        /// <summary>
        /// The shape of the JSON body that AsBoardWrite reads. Json.NET matches property names
        /// case-insensitively by default, so "cd_company" also fills CD_COMPANY.
        /// </summary>
        public class AsBoardRequest
        {
            public string CD_COMPANY { get; set; }                          // 회사코드       
            public string DS_TITLE { get; set; }                            // 제목
            public string CL_CONTENT { get; set; }                          // 내용
        }

        /// <summary>
        /// Creates one AS board post. It reads the JSON body, draws a new board number from the
        /// GALVILOR.ASBOARD_NO sequence, and then inserts the header, process and content rows
        /// under that number inside one transaction.
        /// </summary>
        [HttpPost]
        [Route("ASBOARD")]
        public HttpResponseMessage AsBoardWrite()
        {
            var response = new BaseResponse<string>();

            // 요청 본문을 문자열로 읽기
            string jsonString;
            // The body is read straight from the ASP.NET input stream rather than through Web API
            // model binding, and is deserialized by hand below.
            using (var reader = new StreamReader(HttpContext.Current.Request.InputStream))
            {
                jsonString = reader.ReadToEnd();
            }
            
            // JSON 데이터를 객체로 역직렬화
            var asboardRequest = JsonConvert.DeserializeObject<AsBoardRequest>(jsonString);
            // None of the three fields is validated. They reach the inserts as given, including
            // null.
            string CD_COMPANY = asboardRequest.CD_COMPANY;
            string DS_TITLE = asboardRequest.DS_TITLE;
            string CL_CONTENT = asboardRequest.CL_CONTENT;

            // Every post made through this endpoint gets the same fixed board code and registrant,
            // whatever the caller sends.
            string CD_BOARD = "batch";
            string CD_REGISTER = "개발자";

            string sqlString = "";
            int NO_BOARD = 0;
            
            // NEXTVAL is drawn outside the insert transaction. Oracle does not give sequence
            // values back on rollback, so a post whose inserts fail still uses up its number. For
            // example, if number 41 is drawn and an insert fails, the next successful post gets
            // 42.
            sqlString = " SELECT GALVILOR.ASBOARD_NO.NEXTVAL AS NO_BOARD FROM DUAL ";
            try
            {
                _galviLorDbHelper.Execute(exec =>
                {
                    // The Boolean result of TrySql is not checked. The loop reads the current row
                    // before calling Read, and DUAL yields one row, so NO_BOARD ends up holding
                    // that single value.
                    exec.TrySql(sqlString, out var reader);
                    do
                    {
                        NO_BOARD = reader.Get<int>("NO_BOARD");
                    } while (reader.Read());
                }, required: false);
            }
            catch (Exception ex)
            {
                // If the number cannot be drawn, no insert is attempted. The caller gets HTTP 400
                // with statusCode 210 and the exception message.
                response.statusCode = 210;
                response.statusMessage = ex.Message;
                return CreateResponse(HttpStatusCode.BadRequest, response);
            }

            try
            {
                // The three inserts run in one transaction. If a later insert fails, the rows
                // already written are rolled back, and the caller gets HTTP 400 with the
                // exception text.
                _galviLorDbHelper.ExecuteWithTransaction(exec => {
                    // NO_REFERENCE gets the same number as NO_BOARD. TIME_ANS and CD_DEVE are
                    // fixed literals, and DM_REGISTER is stamped with the database server's
                    // SYSDATE.
                    exec.NonQuery(@" INSERT INTO ASBOARD_DET
                                       ( CD_COMPANY
                                       , CD_BOARD
                                       , NO_BOARD
                                       , NO_REFERENCE
                                       , DS_TITLE
                                       , TIME_ANS
                                       , CD_DEVE 
                                       , CD_REGISTER
                                       , DM_REGISTER )
                                      VALUES 
                                       ( :CD_COMPANY
                                       , :CD_BOARD
                                       , :NO_BOARD
                                       , :NO_REFERENCE
                                       , :DS_TITLE
                                       , '30'
                                       , '11'
                                       , :CD_REGISTER
                                       , SYSDATE ) ", param =>
                    {
                        // The parameters are added in the same order as their placeholders appear
                        // in the statement. Keeping that order keeps the values matched even if
                        // the command binds by position rather than by name.
                        param.Add(":CD_COMPANY", OracleDbType.Varchar2).Value = CD_COMPANY;
                        param.Add(":CD_BOARD", OracleDbType.Varchar2).Value = CD_BOARD;
                        param.Add(":NO_BOARD", OracleDbType.Int32).Value = NO_BOARD;
                        param.Add(":NO_REFERENCE", OracleDbType.Int32).Value = NO_BOARD;
                        param.Add(":DS_TITLE", OracleDbType.Varchar2).Value = DS_TITLE;
                        param.Add(":CD_REGISTER", OracleDbType.Varchar2).Value = CD_REGISTER;
                    });

                    // Writes the process row under the same company, board and number. TP_PROGRESS
                    // is the literal '1', and DT_ACCEPT is the current server date as an
                    // eight-digit YYYYMMDD string.
                    exec.NonQuery(@" INSERT INTO ASBOARD_PROCESS
                                       ( CD_COMPANY
                                       , CD_BOARD
                                       , NO_BOARD
                                       , TP_PROGRESS
                                       , DT_ACCEPT
                                       , CD_REGISTER )
                                      VALUES 
                                       ( :CD_COMPANY
                                       , :CD_BOARD
                                       , :NO_BOARD
                                       , '1'
                                       , TO_CHAR(SYSDATE, 'YYYYMMDD')
                                       , :CD_REGISTER ) ", param =>
                    {
                        param.Add(":CD_COMPANY", OracleDbType.Varchar2).Value = CD_COMPANY;
                        param.Add(":CD_BOARD", OracleDbType.Varchar2).Value = CD_BOARD;
                        param.Add(":NO_BOARD", OracleDbType.Int32).Value = NO_BOARD;
                        param.Add(":CD_REGISTER", OracleDbType.Varchar2).Value = CD_REGISTER;
                    });

                    // The content row is keyed by the same three values as the other two inserts,
                    // so all three rows of the post share one key.
                    exec.NonQuery(@" INSERT INTO ASBOARD_CONTENT
                                       ( CD_COMPANY
                                       , CD_BOARD
                                       , NO_BOARD
                                       , CL_CONTENT )
                                      VALUES 
                                       ( :CD_COMPANY
                                       , :CD_BOARD
                                       , :NO_BOARD
                                       , :CL_CONTENT ) ", param =>
                    {
                        param.Add(":CD_COMPANY", OracleDbType.Varchar2).Value = CD_COMPANY;
                        param.Add(":CD_BOARD", OracleDbType.Varchar2).Value = CD_BOARD;
                        param.Add(":NO_BOARD", OracleDbType.Int32).Value = NO_BOARD;
                        // CL_CONTENT is bound as NClob, so post text longer than a VARCHAR2 can
                        // hold is accepted.
                        param.Add(":CL_CONTENT", OracleDbType.NClob).Value = CL_CONTENT;
                    });
                });

                
                // statusCode 200 is set only after the transaction has returned without throwing,
                // that is, after all three inserts have succeeded.
                response.statusCode = 200;
                response.statusMessage = "OK";
            }
            catch (Exception ex)
            {
                response.statusCode = 210;
                response.statusMessage = ex.Message;
                return CreateResponse(HttpStatusCode.BadRequest, response);
            }

            // Success is answered with HTTP 200 and a response whose body stays unset; only
            // statusCode and statusMessage are filled.
            return CreateResponse(HttpStatusCode.OK, response);
        }




        #endregion
    }
}
