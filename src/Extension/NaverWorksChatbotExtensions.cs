/*
 * Extension methods on OracleDbHelper that look up chatbot settings: a user's API key, a client
 * application's credentials, a bot and a bot channel. Each method runs one parameterized query
 * inside helper.Execute, passing false as the second argument. When TrySql reports success, each
 * method maps only the current row, and a finally block closes the reader. They differ on failure:
 * GetUserKey falls back to the given id, GetClientApp rethrows, and GetBotInfo and GetChannelInfo
 * let exceptions propagate and return null when nothing matches. The client app, bot and channel
 * lookups return only rows marked YN_USE = 'Y'.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using static Selrezo.Was.Project.ErpReport.Models.NaverWorksModels;
using Selrezo.Was.Database;
using Selrezo.Was.Extension;

namespace Selrezo.Was.Project.ErpReport.Extension
{
    public static class NaverWorksChatbotExtensions
    {
        #region 사용자정보 가져오기
        /// <summary>
        /// Returns the user's USER_API_KEY, or userId itself when no row is found or the query
        /// throws.
        /// </summary>
        public static string GetUserKey(this OracleDbHelper helper, string userId)
        {
            return helper.Execute((exec) =>
            {
                // UPPER on both sides makes the match case-insensitive, so "abc" finds a user
                // stored as "ABC".
                string sqlString = @" SELECT T.USER_API_KEY
                          FROM USER_MST T
                         WHERE UPPER(T.CD_USER) = UPPER(:USER_ID) ";

                OracleDataReader reader = null;
                try
                {
                    if (exec.TrySql(sqlString, (pars) =>
                    {
                        pars.Add("USER_ID", userId);
                    }, out reader))
                    {
                        // A NULL key converts to an empty string through ToString, so it is
                        // returned as "" rather than falling back to userId.
                        return reader["USER_API_KEY"].ToString();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (reader is object && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                }

                // Reached when TrySql returns false or an exception was swallowed above.
                return userId;
            }, false);
        }
        #endregion

        #region NW 클라이언트 정보 조회
        /// <summary>
        /// Returns the active client application row for clientId, or null when none matches.
        /// </summary>
        public static NW_CLIENT_APP GetClientApp(this OracleDbHelper helper, string clientId)
        {
            return helper.Execute((exec) =>
            {
                string sqlString = @" SELECT T.CLIENT_ID, T.CLIENT_SECRET, T.CLIENT_SERVICE_ACCOUNT, T.CLIENT_KEY_PATH
                                  FROM NAVERWORKS_CLIENT_APP T
                                 WHERE T.CLIENT_ID = :CLIENT_ID
                                   AND T.YN_USE    = 'Y' ";

                OracleDataReader reader = null;
                try
                {
                    if (exec.TrySql(sqlString, (pars) =>
                    {
                        pars.Add("CLIENT_ID", clientId);
                    }, out reader))
                    {
                        // Only the row the reader currently points at is mapped; if several active
                        // rows share the id, the others are ignored.
                        return new NW_CLIENT_APP()
                        {
                            CLIENT_ID = reader["CLIENT_ID"].ToString(),
                            CLIENT_SECRET = reader["CLIENT_SECRET"].ToString(),
                            CLIENT_SERVICE_ACCOUNT = reader["CLIENT_SERVICE_ACCOUNT"].ToString(),
                            CLIENT_KEY_PATH = reader["CLIENT_KEY_PATH"].ToString()
                        };
                    }
                }
                catch(Exception e)
                {
                    // The exception reaches the caller only after the finally block has closed the
                    // reader.
                    throw e;
                }
                finally
                {
                    if (reader is object && !reader.IsClosed)
                    {
                        reader.Close();
                        // This is the only lookup here that disposes the reader as well as closing
                        // it.
                        reader.Dispose();
                    }
                }
                return null;
            }, false);
        }
        #endregion

        #region 봇 정보 조회
        /// <summary>
        /// Returns the active bot with this id, or null; with no catch, query errors propagate to
        /// the caller after the reader is closed.
        /// </summary>
        public static NW_CLIENT_BOT GetBotInfo(this OracleDbHelper helper, string botId)
        {
            return helper.Execute((exec) =>
            {
                string sqlString = @" SELECT T.BOT_ID, T.BOT_NAME, T.BOT_SECRET, T.YN_USE
                                  FROM NAVERWORKS_BOT T
                                 WHERE T.BOT_ID = :BOT_ID
                                   AND T.YN_USE = 'Y' ";

                OracleDataReader reader = null;
                try
                {
                    if (exec.TrySql(sqlString, (pars) =>
                    {
                        pars.Add("BOT_ID", botId);
                    }, out reader))
                    {
                        return new NW_CLIENT_BOT()
                        {
                            BOT_ID = reader["BOT_ID"].ToString(),
                            BOT_NAME = reader["BOT_NAME"].ToString(),
                            BOT_SECRET = reader["BOT_SECRET"].ToString(),
                            YN_USE = reader["YN_USE"].ToString()
                        };
                    }
                }
                finally
                {
                    if (reader is object && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
                return null;
            }, false);
        }
        #endregion

        #region 채널정보 조회
        /// <summary>
        /// Both ids must match and the channel must be active; otherwise null is returned.
        /// </summary>
        public static NW_CLIENT_CHANNEL GetChannelInfo(this OracleDbHelper helper, string botId, string channelId)
        {
            return helper.Execute((exec) =>
            {
                string sqlString = @" SELECT T.BOT_ID, T.CHANNEL_ID, T.CHANNEL_ID_KEY, T.YN_USE
                                  FROM NAVERWORKS_BOT_CHANNEL T
                                 WHERE T.BOT_ID     = :BOT_ID
                                   AND T.CHANNEL_ID = :CHANNEL_ID
                                   AND T.YN_USE     = 'Y' ";

                OracleDataReader reader = null;
                try
                {
                    if (exec.TrySql(sqlString, (pars) =>
                    {
                        pars.Add("BOT_ID", botId);
                        pars.Add("CHANNEL_ID", channelId);
                    }, out reader))
                    {
                        return new NW_CLIENT_CHANNEL()
                        {
                            BOT_ID = reader["BOT_ID"].ToString(),
                            CHANNEL_ID = reader["CHANNEL_ID"].ToString(),
                            CHANNEL_ID_KEY = reader["CHANNEL_ID_KEY"].ToString(),
                            YN_USE = reader["YN_USE"].ToString()
                        };
                    }
                }
                finally
                {
                    if (reader is object && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
                // Reached only when TrySql returns false, because exceptions are not caught in
                // this method.
                return null;
            }, false);
        }
        #endregion
    }
}
