/*
 * Stores and reads WeChat customer-service message records and customer profile rows in SQL Server
 * through SqlHelper. Messages are saved with InsertWxMsgPost and read back in several shapes.
 * These are a polling list driven by an id high-water mark, one customer's messages by a begin/end
 * pair or by newer-than, and new messages for an index or list view keyed by a user GUID. Customer
 * head image URLs are looked up with CheckCustomUsersUrl and added with InsertCustomUser. Every
 * method catches exceptions, logs them through Logger, and returns an empty or partial list, an
 * empty string or -500 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using 小程序客服助手.DAL.Model;
using System.Data.SqlClient;
using System.Data;

namespace 小程序客服助手.DAL.Realization
{
    public class WxMsgPostDAL
    {
        /// <summary>
        /// Saves one message through SPInsertWxMsgPost for member MID and returns the count
        /// SqlHelper.ExecuteNonQuery reports. When an exception is caught it returns -500, which
        /// keeps a failure apart from a zero count.
        /// </summary>
        public int InsertWxMsgPost(WxMsgPostInfo info, int MID, string name = "", string url = "")
        {
            try
            {
                // Lengths bound each value, for example WXContent up to 4000 NVarChar characters
                // and PicUrl up to 200.
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@WXID",SqlDbType.VarChar,100){Value=info.WXID },
                new SqlParameter("@UserOpenID",SqlDbType.VarChar,100){Value=info.UserOpenID },
                new SqlParameter("@MsgType",SqlDbType.VarChar,30){Value=info.MsgType },
                new SqlParameter("@Event",SqlDbType.VarChar,50){Value=info.Event},
                new SqlParameter("@SessionFrom",SqlDbType.VarChar,100){Value=info.SessionFrom},
                new SqlParameter("@WXContent",SqlDbType.NVarChar,4000){Value=info.WXContent},
                new SqlParameter("@MsgId",SqlDbType.VarChar,100){Value=info.MsgId},
                new SqlParameter("@MediaId",SqlDbType.VarChar,100){Value=info.MediaId},
                new SqlParameter("@PicUrl",SqlDbType.NVarChar,200){Value=info.PicUrl},
                new SqlParameter("@SendType",SqlDbType.Int){Value=info.SendType},
                new SqlParameter("@MID",SqlDbType.Int){Value=MID},
                };

                return SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SPInsertWxMsgPost", paras);
            }
            catch (Exception e)
            {
                // The whole message is serialized to JSON for the log, so the failed record can be
                // read in full.
                Logger.ImportFileText(Newtonsoft.Json.JsonConvert.SerializeObject(info) + "||Exception:" + e.Message, "error", "WxMsgPostDAL->InsertWxMsgPost");
                return -500;
            }
        }

        /// <summary>
        /// Polling call: NowMaxID is the highest id the caller already has, and maxID returns the
        /// new high-water mark to pass in next time. An exception returns the rows read so far with
        /// maxID left at NowMaxID.
        /// </summary>
        public List<WxMsgPostInfo> SelectWxMsgPostList(string WXID, int MID, int NowMaxID, out int maxID)
        {
            // Assigned first so the out value is set even when the call throws before the second
            // result set is read.
            maxID = NowMaxID;
            List<WxMsgPostInfo> lst = new List<WxMsgPostInfo>();
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@WXID", SqlDbType.VarChar,100){Value=WXID},
                    new SqlParameter("@MID", SqlDbType.Int){Value=MID},
                    new SqlParameter("@NowMaxID",SqlDbType.Int){Value=NowMaxID}
                };
                // The procedure returns two result sets: the new message rows, then a row holding
                // the highest id.
                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpSelectWxMsgPostList", paras))
                {
                    while (Index.Read())
                    {
                        WxMsgPostInfo info = new WxMsgPostInfo();
                        // A NULL text column becomes an empty string and a NULL id becomes 0, so
                        // rows from this list carry no null fields.
                        info.UserOpenID = Index.IsDBNull(0)? string.Empty :Index.GetString(0);
                        info.WXContent = Index.IsDBNull(1) ? string.Empty : Index.GetString(1);
                        info.MediaId = Index.IsDBNull(2) ? string.Empty : Index.GetString(2);                        
                        info.Content = Index.IsDBNull(3) ? string.Empty : Index.GetString(3);
                        info.PicUrl = Index.IsDBNull(4) ? string.Empty : Index.GetString(4);
                        // Column 5 is read without a NULL check. A NULL date throws and ends the
                        // loop through the catch, and the rows already added are kept.
                        DateTime dt = Index.GetDateTime(5);
                        // Messages from today show only the time, for example 14:05. Older ones
                        // use GlobalObject.shtDateFormat. "Today" is judged by this machine's
                        // local clock.
                        info.CreateTime = dt.Date == DateTime.Now.Date ? dt.ToString("HH:mm") : dt.ToString(GlobalObject.shtDateFormat);
                        info.WMID = Index.IsDBNull(6) ? 0 : Index.GetInt32(6);
                        lst.Add(info);
                    }
                    Index.NextResult();
                    while (Index.Read())
                    {
                        // If several rows come back the last one wins, and a NULL becomes 0.
                        maxID = Index.IsDBNull(0)? 0 : Index.GetInt32(0);
                    }
                    // A 0 or NULL maximum falls back to NowMaxID. For example, NowMaxID 120 with a
                    // NULL maximum gives 120 again, while a maximum of 135 gives 135 for the next
                    // poll.
                    maxID = maxID == 0 ? NowMaxID : maxID;
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(WXID + "||Exception:" + e.Message, "error", "WxMsgPostDAL->SelectWxMsgPostList");
            }
            return lst;
        }

        /// <summary>
        /// Reads messages of customer UserOpenID under app WXID for member MID. begin and end are
        /// passed straight to SpSelectWxMsgPostsByID, which decides what range they select. Rows
        /// keep the procedure's order, and an exception returns the rows read so far.
        /// </summary>
        public List<WxMsgPostInfo> SelectWxMsgPostsByID(string WXID, int MID, string UserOpenID, int begin, int end)
        {
            List<WxMsgPostInfo> msglst = new List<WxMsgPostInfo>();
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@WXID", SqlDbType.VarChar,100){Value=WXID},
                    new SqlParameter("@M_ID", SqlDbType.Int){Value=MID},
                    new SqlParameter("@UserOpenID", SqlDbType.VarChar,100){Value=UserOpenID},
                    new SqlParameter("@begin",SqlDbType.Int){Value=begin},
                    new SqlParameter("@end",SqlDbType.Int){Value=end}
                };
                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpSelectWxMsgPostsByID", paras))
                {
                    while (Index.Read())
                    {
                        // Every column is null-checked here, including the date. The date uses the
                        // full GlobalObject.dateFormat rather than the today-or-older short
                        // display of the polling list.
                        WxMsgPostInfo info = new WxMsgPostInfo()
                        {
                            MsgType = Index.IsDBNull(0) ? string.Empty : Index.GetString(0),
                            Event = Index.IsDBNull(1) ? string.Empty : Index.GetString(1),
                            SessionFrom = Index.IsDBNull(2) ? string.Empty : Index.GetString(2),
                            WXContent = Index.IsDBNull(3) ? string.Empty : Index.GetString(3),
                            MediaId = Index.IsDBNull(4) ? string.Empty : Index.GetString(4),
                            PicUrl = Index.IsDBNull(5) ? string.Empty : Index.GetString(5),
                            SendType = Index.IsDBNull(6) ? 0 : Index.GetInt32(6),
                            Content = Index.IsDBNull(7) ? string.Empty : Index.GetString(7),
                            MsgId = Index.IsDBNull(8) ? string.Empty : Index.GetString(8),
                            CreateTime = Index.IsDBNull(9) ? string.Empty : Index.GetDateTime(9).ToString(GlobalObject.dateFormat),
                            WMID = Index.IsDBNull(10) ? 0 : Index.GetInt32(10)
                        };                        
                        msglst.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(WXID + "||" + UserOpenID + "||Exception:" + e.Message, "error", "WxMsgPostDAL->SelectWxMsgPostsByID");
            }
            return msglst;
        }

        /// <summary>
        /// Looks up a stored head image URL for customer UserOpenID under app WXID. ExecuteScalar
        /// gives null when the procedure returns no rows, which leaves the result empty, and a
        /// DBNull value also becomes an empty string through ToString. Callers therefore get an
        /// empty string for an unknown customer, for a NULL URL and for an error alike.
        /// </summary>
        public string CheckCustomUsersUrl(string WXID, int MID, string UserOpenID)
        {
            string Url = string.Empty;
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@CustomWXID", SqlDbType.VarChar,100){Value=WXID},
                    new SqlParameter("@CustomOpenID", SqlDbType.VarChar,100){Value=UserOpenID},
                    new SqlParameter("@MID", SqlDbType.Int){Value=MID}
                };

                var faceurl = SqlHelper.ExecuteScalar(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpCheckCustomUsers", paras);
                if (faceurl != null)
                {
                    Url = faceurl.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(WXID + "||" + UserOpenID + "||Exception:" + e.Message, "error", "WxMsgPostDAL->CheckCustomUsersUrl");
            }
            return Url;
        }


        /// <summary>
        /// Inserts one customer profile row and returns nothing, so a failure shows only in the
        /// log.
        /// </summary>
        public void InsertCustomUser(string CustomWXID, string CustomOpenID, string CustomUserName, string CustomHeadUrl)
        {
            // Declared outside the try so the catch can log the statement text.
            string sql = string.Empty;
            try
            {
                sql = "INSERT INTO [dbo].[tblCustomUsers] ([CustomWXID],[CustomOpenID] ,[CustomUserName] ,[CustomHeadUrl]) "
                        + " VALUES (@CustomWXID,@CustomOpenID,@CustomUserName,@CustomHeadUrl)";
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@CustomWXID", SqlDbType.VarChar,100){Value=CustomWXID},
                    new SqlParameter("@CustomOpenID", SqlDbType.VarChar,100){Value=CustomOpenID},
                    new SqlParameter("@CustomUserName", SqlDbType.NVarChar,50){Value=CustomUserName},
                    new SqlParameter("@CustomHeadUrl", SqlDbType.NVarChar,200){Value=CustomHeadUrl},
                };
                var Result = SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.Text, sql, paras);
                // A count other than exactly one row is logged together with the count, even
                // though no exception was thrown.
                if (Result != 1)
                {
                    Logger.ImportFileText(sql + "||Exception:" + Result, "error", "WxMsgPostDAL->InsertCustomUser");
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(sql + "||Exception:" + e.Message, "error", "WxMsgPostDAL->InsertCustomUser");
            }
        }

        /// <summary>
        /// Fetches new messages for the index view of the user identified by userGUID. WXID is read
        /// back per row, so the rows can span several apps. The column layout is the same as in
        /// SelectNewMsgOfList: text in columns 0 to 8, the date in column 9, the id in column 10.
        /// </summary>
        public List<WxMsgPostInfo> SelectNewMsgOfIndex(string userGUID)
        {
            List<WxMsgPostInfo> msglst = new List<WxMsgPostInfo>();
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@UserGUID", SqlDbType.VarChar,100){Value=userGUID}
                };
                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpSelectNewMsgOfIndex", paras))
                {
                    while (Index.Read())
                    {
                        WxMsgPostInfo info = new WxMsgPostInfo()
                        {
                            WXID = Index.IsDBNull(0) ? string.Empty : Index.GetString(0),
                            UserOpenID= Index.IsDBNull(1) ? string.Empty : Index.GetString(1),
                            MsgType = Index.IsDBNull(2) ? string.Empty : Index.GetString(2),
                            Event = Index.IsDBNull(3) ? string.Empty : Index.GetString(3),
                            SessionFrom = Index.IsDBNull(4) ? string.Empty : Index.GetString(4),
                            WXContent = Index.IsDBNull(5) ? string.Empty : Index.GetString(5),
                            MsgId = Index.IsDBNull(6) ? string.Empty : Index.GetString(6),
                            MediaId = Index.IsDBNull(7) ? string.Empty : Index.GetString(7),
                            PicUrl = Index.IsDBNull(8) ? string.Empty : Index.GetString(8),
                            WMID = Index.IsDBNull(10) ? 0 : Index.GetInt32(10)
                        };
                        // The date is read after the initializer and without a NULL check. A NULL
                        // throws to the catch, which returns the rows read so far. Today's
                        // messages show as HH:mm, for example 09:30, and older ones as yy/MM/dd.
                        DateTime dt = Index.GetDateTime(9);
                        info.CreateTime = dt.Date == DateTime.Now.Date ? dt.ToString("HH:mm") : dt.ToString("yy/MM/dd");
                        msglst.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(userGUID + "||Exception:" + e.Message, "error", "WxMsgPostDAL->SelectNewMsgOfIndex");
            }
            return msglst;
        }

        /// <summary>
        /// Works like SelectNewMsgOfIndex but also passes WXID to narrow the procedure to one app,
        /// and logs both values on failure.
        /// </summary>
        public List<WxMsgPostInfo> SelectNewMsgOfList(string userGUID,string WXID)
        {
            List<WxMsgPostInfo> msglst = new List<WxMsgPostInfo>();
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@WXID", SqlDbType.VarChar,100){Value=WXID},
                    new SqlParameter("@UserGUID", SqlDbType.VarChar,100){Value=userGUID}
                };
                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpSelectNewMsgOfList", paras))
                {
                    while (Index.Read())
                    {
                        WxMsgPostInfo info = new WxMsgPostInfo()
                        {
                            WXID = Index.IsDBNull(0) ? string.Empty : Index.GetString(0),
                            UserOpenID = Index.IsDBNull(1) ? string.Empty : Index.GetString(1),
                            MsgType = Index.IsDBNull(2) ? string.Empty : Index.GetString(2),
                            Event = Index.IsDBNull(3) ? string.Empty : Index.GetString(3),
                            SessionFrom = Index.IsDBNull(4) ? string.Empty : Index.GetString(4),
                            WXContent = Index.IsDBNull(5) ? string.Empty : Index.GetString(5),
                            MsgId = Index.IsDBNull(6) ? string.Empty : Index.GetString(6),
                            MediaId = Index.IsDBNull(7) ? string.Empty : Index.GetString(7),
                            PicUrl = Index.IsDBNull(8) ? string.Empty : Index.GetString(8),
                            WMID = Index.IsDBNull(10) ? 0 : Index.GetInt32(10)
                        };
                        DateTime dt = Index.GetDateTime(9);
                        info.CreateTime = dt.Date == DateTime.Now.Date ? dt.ToString("HH:mm") : dt.ToString("yy/MM/dd");
                        msglst.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(userGUID+"||"+WXID+"||Exception:" + e.Message, "error", "WxMsgPostDAL->SelectNewMsgOfList");
            }
            return msglst;
        }

        /// <summary>
        /// Reads new messages of one conversation for member MID. Only WMID, UserOpenID and WXID of
        /// sinfo are passed, to SpSelectNewMsgOfChat, which decides what counts as new. Columns
        /// follow the layout of SelectWxMsgPostsByID, so the same null-safe mapping and full date
        /// format apply.
        /// </summary>
        public List<WxMsgPostInfo> SelectNewMsgOfChat(WxMsgPostInfo sinfo, int MID)
        {
            List<WxMsgPostInfo> msglst = new List<WxMsgPostInfo>();
            try
            {
                SqlParameter[] paras = new SqlParameter[]{
                    new SqlParameter("@WMID", SqlDbType.Int){Value=sinfo.WMID},
                    new SqlParameter("@UserOpenID", SqlDbType.VarChar,100){Value=sinfo.UserOpenID},
                    new SqlParameter("@MID", SqlDbType.Int){Value=MID},
                    new SqlParameter("@WXID", SqlDbType.VarChar,100){Value=sinfo.WXID},
                };
                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "[SpSelectNewMsgOfChat]", paras))
                {
                    while (Index.Read())
                    {
                        WxMsgPostInfo info = new WxMsgPostInfo()
                        {
                            MsgType = Index.IsDBNull(0) ? string.Empty : Index.GetString(0),
                            Event = Index.IsDBNull(1) ? string.Empty : Index.GetString(1),
                            SessionFrom = Index.IsDBNull(2) ? string.Empty : Index.GetString(2),
                            WXContent = Index.IsDBNull(3) ? string.Empty : Index.GetString(3),
                            MediaId = Index.IsDBNull(4) ? string.Empty : Index.GetString(4),
                            PicUrl = Index.IsDBNull(5) ? string.Empty : Index.GetString(5),
                            SendType=Index.IsDBNull(6) ? 0 : Index.GetInt32(6),
                            Content = Index.IsDBNull(7) ? string.Empty : Index.GetString(7),
                            MsgId = Index.IsDBNull(8) ? string.Empty : Index.GetString(8),
                            CreateTime = Index.IsDBNull(9) ? string.Empty : Index.GetDateTime(9).ToString(GlobalObject.dateFormat),
                            WMID = Index.IsDBNull(10) ? 0 : Index.GetInt32(10)
                        };                        
                        msglst.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the app id and the WMID the caller passed, which identify the request that
                // failed.
                Logger.ImportFileText(sinfo.WXID + "||" + sinfo.WMID + "||Exception:" + e.Message, "error", "WxMsgPostDAL->SelectNewMsgOfChat");
            }
            return msglst;
        }

    }
}
