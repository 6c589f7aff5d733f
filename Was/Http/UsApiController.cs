using System.Net;
using System.Net.Http;
using System.Web.Http;
using Selrezo.Was.Database;

namespace Selrezo.Was.Http
{
    /// <summary>
    /// Base of the API controllers: one helper per database, made before a subclass constructor
    /// runs, with the connection strings that the application's configuration sets here.
    /// </summary>
    public abstract class UsApiController : ApiController
    {
        public static string DbConnection { get; set; }
        public static string UsSoftDbConnection { get; set; }
        public static string GalviLorDbConnection { get; set; }
        public static string ChatBotDbConnection { get; set; }

        protected readonly OracleDbHelper _dbHelper = new OracleDbHelper { Connection = DbConnection };
        protected readonly OracleDbHelper _usSoftDbHelper = new OracleDbHelper { Connection = UsSoftDbConnection };
        protected readonly OracleDbHelper _galviLorDbHelper = new OracleDbHelper { Connection = GalviLorDbConnection };
        protected readonly OracleDbHelper _chatBotDbHelper = new OracleDbHelper { Connection = ChatBotDbConnection };

        protected HttpResponseMessage CreateResponse<T>(HttpStatusCode statusCode, T value)
        {
            return Request.CreateResponse(statusCode, value);
        }
    }
}
