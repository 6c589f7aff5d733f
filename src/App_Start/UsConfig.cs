/*
 * Copies four connection strings from Web.config into UsApiController's static properties, which
 * each controller's helpers read when the controller is constructed, so Configure must run before
 * the first controller is made.
 */
using System.Configuration;
using Selrezo.Was.Http;

namespace Selrezo.Was.Project.ErpReport.App_Start
{
    /// <summary>
    /// The application's own configuration: the controllers' database connections from Web.config.
    /// </summary>
    public static class UsConfig
    {
        public static void Configure()
        {
            UsApiController.DbConnection = ConnectionString("DB");
            UsApiController.UsSoftDbConnection = ConnectionString("USSOFT_DB");
            UsApiController.GalviLorDbConnection = ConnectionString("GALVILOR_DB");
            UsApiController.ChatBotDbConnection = ConnectionString("CHATBOT_DB");
        }

        /// <summary>
        /// A name missing from connectionStrings gives null, which leaves that helper's Connection
        /// empty, so its required calls throw.
        /// </summary>
        private static string ConnectionString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }
    }
}
