/*
 * Reads and writes member accounts and their per-app configuration rows in SQL Server through
 * SqlHelper, using SqlHelper.ConnectionString for every call. Registration and login go through
 * stored procedures, while profile, password and config changes use parameterized SQL text. Each
 * method catches every exception, logs the member name or id with the message through Logger, and
 * turns the failure into a return value: false, -1, or a MemberInfo whose MName holds a message.
 * No state is kept between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using 小程序客服助手.DAL;
using 小程序客服助手.DAL.Model;
using System.Data.SqlClient;
using System.Data;

namespace 小程序客服助手.DAL.Realization
{
    /// <summary>
    /// Holds no fields, so calls do not affect one another through the instance; each method builds
    /// its own parameters and command.
    /// </summary>
    public class MemberDAL
    {
        /// <summary>
        /// Registers a member through SPInsertMember and hands back the new id in uid. The id is
        /// the scalar the procedure returns. Convert.ToInt32 turns a null scalar into 0, while a
        /// DBNull or non-numeric result throws and lands in the catch. uid is set to 0 before the
        /// try, so it is 0 whenever false is returned.
        /// </summary>
        public bool InsertUser(MemberInfo info, out int uid)
        {
            uid = 0;
            try
            {
                // Each parameter carries an explicit SQL type and length, so values reach the
                // procedure as data rather than as part of the SQL text.
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@MName",SqlDbType.NVarChar,50){Value=info.MName },
                new SqlParameter("@MPWD",SqlDbType.NVarChar,100){Value=info.MPWD },
                new SqlParameter("@MQQ",SqlDbType.VarChar,30){Value=info.MQQ },
                new SqlParameter("@MTel",SqlDbType.VarChar,15){Value=info.MTel },
                new SqlParameter("@MFormType",SqlDbType.Int){Value=info.MFormType },
                new SqlParameter("@MACID",SqlDbType.VarChar,50){Value=info.MACID },
                new SqlParameter("@MIP",SqlDbType.VarChar,50){Value=info.MIP }
                };
                uid = Convert.ToInt32(SqlHelper.ExecuteScalar(SqlHelper.ConnectionString, CommandType.StoredProcedure, "[dbo].[SPInsertMember]", paras));
                return true;
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.MName + "||Exception:" + e.Message, "error", "MemberDAL->InsertUser");
                return false;
            }
        }

        /// <summary>
        /// Adds one config row for member M_ID and returns true only when the insert affected at
        /// least one row. GetUserInfoUrl is always written as an empty string here, and a null
        /// AutoReplay is stored as empty too. UCID and the creation date are not supplied by this
        /// insert.
        /// </summary>
        public bool InsertUserConfig(UserConfigInfo info)
        {
            try
            {
                // The APPID column takes the placeholder @APPIDs, which is matched by the
                // parameter of that name below. SqlClient binds by name, so the array order need
                // not follow the column list.
                string sql = @"INSERT INTO [dbo].[tblUserConfig]([WXID],[M_ID],[AppName],[AccessTokenKey] ,[AccessTokenUrl],[APPID] ,[APPSECRET],[GetUserInfoUrl],[AutoReplay]) 
                                VALUES  (@WXID,@M_ID,@AppName,@AccessTokenKey,@AccessTokenUrl,@APPIDs,@APPSECRET,@GetUserInfoUrl,@AutoReplay)";
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@WXID",SqlDbType.VarChar,100){Value=info.WXID },
                new SqlParameter("@M_ID",SqlDbType.Int){Value=info.M_ID },
                new SqlParameter("@AppName",SqlDbType.VarChar,30){Value=info.AppName },
                new SqlParameter("@AccessTokenKey",SqlDbType.NVarChar,300){Value=info.AccessTokenKey},
                new SqlParameter("@APPIDs",SqlDbType.VarChar,100){Value=info.APPID},
                new SqlParameter("@APPSECRET",SqlDbType.VarChar,100){Value=info.APPSECRET},
                new SqlParameter("@AccessTokenUrl",SqlDbType.VarChar){Value=info.AccessTokenUrl},
                new SqlParameter("@GetUserInfoUrl",SqlDbType.VarChar){Value=string.Empty },
                new SqlParameter("@AutoReplay",SqlDbType.VarChar){Value=info.AutoReplay ?? string.Empty }
                };

                var Index = SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.Text, sql, paras);
                return Index > 0;
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.M_ID + "||Exception:" + e.Message, "error", "MemberDAL->InsertUserConfig");
                return false;
            }
        }

        /// <summary>
        /// Logs a member in through SpLoginMember and returns a MemberInfo on every path, never
        /// null. With flag 0 it fills the account fields from the first result set and the config
        /// rows from the second. Otherwise MName is replaced by a message for the caller to show,
        /// and the account fields are not filled.
        /// </summary>
        public MemberInfo LoginMember(MemberInfo info)
        {
            MemberInfo minfo = new MemberInfo();
            try
            {
                List<UserConfigInfo> lst = new List<UserConfigInfo>();
                // @Flag is output-only and is kept in its own variable so its Value can be read
                // after the call. It is appended after the three inputs by copying the array
                // through a list.
                SqlParameter paraS = new SqlParameter("@Flag", SqlDbType.Int) { Direction = ParameterDirection.Output };

                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@MName",SqlDbType.NVarChar,50){Value=info.MName },
                new SqlParameter("@MPWD",SqlDbType.NVarChar,100){Value=info.MPWD },
                new SqlParameter("@MACID",SqlDbType.VarChar,50){Value=info.MACID }
                };
                var Slst = paras.ToList();
                Slst.Add(paraS);
                paras = Slst.ToArray();

                using (SqlDataReader Index = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.StoredProcedure, "[dbo].[SpLoginMember]", paras))
                {
                    // 0 means the login passed. -500, -400, -300 and -200 each map to a message in
                    // the switch below. Any other non-zero value leaves minfo without account data
                    // and without a message.
                    int Flag = Convert.ToInt32(paraS.Value);
                    if (Flag == 0)
                    {
                        // Columns are read by ordinal, so the procedure's column order must match
                        // these indexes. A NULL in any of them throws and falls to the catch. If
                        // several rows come back, the last one wins.
                        while (Index.Read())
                        {
                            minfo.MID = Index.GetInt32(0);
                            minfo.MName = Index.GetString(1);
                            minfo.MPWD = Index.GetString(2);
                            minfo.MQQ = Index.GetString(3);
                            minfo.MTel = Index.GetString(4);
                            minfo.MFormType = Index.GetInt32(5);
                            minfo.MCreateDate = Index.GetDateTime(6);
                            minfo.MUseDate = Index.GetDateTime(7);
                            minfo.MVIPType = Index.GetInt32(8);
                            minfo.MStatus = Index.GetInt32(9);
                            minfo.MACID = Index.GetString(10);
                            minfo.MIP = Index.GetString(11);
                        }
                        // The second result set has one row per app config of the member, read the
                        // same way by ordinal.
                        Index.NextResult();
                        while (Index.Read())
                        {
                            lst.Add(new UserConfigInfo()
                            {
                                UCID = Index.GetInt32(0),
                                WXID = Index.GetString(1),
                                M_ID = Index.GetInt32(2),
                                AppName = Index.GetString(3),
                                AccessTokenKey = Index.GetString(4),
                                AccessTokenUrl = Index.GetString(5),
                                APPID = Index.GetString(6),
                                APPSECRET = Index.GetString(7),
                                GetUserInfoUrl = Index.GetString(8),
                                AutoReplay = Index.GetString(9),
                                UCCreateDate = Index.GetDateTime(10)
                            });
                        }
                        // On success an empty list is attached when the member has no configs, so
                        // callers get a list rather than nothing in that case.
                        minfo.userConfigInfo = lst;
                    }
                    else
                    {
                        switch (Flag)
                        {
                            // The four failure codes stand for: wrong name or password, a frozen
                            // account, an expired account, and a personal-edition account used on
                            // more than one computer.
                            case -500: minfo.MName = "账号或密码错误,请重新输入!"; break;
                            case -400: minfo.MName = "您的账号已冻结,请联系售后客服!"; break;
                            case -300: minfo.MName = "您的账号已过期,请激活后再使用!"; break;
                            case -200: minfo.MName = "您的账号注册的是个人版,不能多台电脑使用.如需帮助请联系售后客服!"; break;
                        }


                    }
                }
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.MName + "||Exception:" + e.Message, "error", "MemberDAL->LoginMember");
                // Any exception, including a cast failure from a NULL column, yields a generic
                // error text in MName instead of an exception for the caller.
                minfo.MName = "登录账号时遇到了一个错误,请联系售后客服!";
            }
            return minfo;
        }

        /// <summary>
        /// Updates only the QQ and phone fields of member MID. True means at least one row matched.
        /// An unknown MID returns false, and so does any exception.
        /// </summary>
        public bool UpdateMemberBase(MemberInfo info)
        {
            try
            {
                string sql = "UPDATE [dbo].[tblMembers] SET [MQQ] =@MQQ,[MTel] =@MTel WHERE [MID]=@MID";
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@MQQ",SqlDbType.VarChar,30){Value=info.MQQ },
                new SqlParameter("@MTel",SqlDbType.VarChar,15){Value=info.MTel },
                new SqlParameter("@MID",SqlDbType.Int){Value=info.MID }
                };

                var Index = SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.Text, sql, paras);
                return Index > 0;
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.MID + "||Exception:" + e.Message, "error", "MemberDAL->UpdateMemberBase");
                return false;
            }
        }

        /// <summary>
        /// Changes the password only when both MID and the old password match, and returns the
        /// affected row count. For example, MID 7 with the correct old password gives 1, and a
        /// wrong old password gives 0. An exception gives -1. The old password is taken from
        /// info.MName, so callers put it there and the new one in MPWD.
        /// </summary>
        public int UpdateMemberPWD(MemberInfo info)
        {
            try
            {
                string sql = "UPDATE [dbo].[tblMembers] SET [MPWD] =@MPWD WHERE [MID]=@MID and MPWD=@OldMPWD";
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@MPWD",SqlDbType.NVarChar,100){Value=info.MPWD },
                new SqlParameter("@OldMPWD",SqlDbType.NVarChar,100){Value=info.MName },
                new SqlParameter("@MID",SqlDbType.Int){Value=info.MID }
                };

                return SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.Text, sql, paras);
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.MID + "||Exception:" + e.Message, "error", "MemberDAL->UpdateMemberPWD");
                return -1;
            }
        }


        /// <summary>
        /// Overwrites every config field of row UCID, but only while that row belongs to member
        /// M_ID. A UCID owned by another member matches nothing and returns false. Unlike the
        /// insert, GetUserInfoUrl and AutoReplay are written exactly as given, with no
        /// null-to-empty conversion.
        /// </summary>
        public bool UpdateUserConfig(UserConfigInfo info)
        {
            try
            {
                string sql = @"UPDATE [dbo].[tblUserConfig] SET [WXID] =@WXID ,[AppName] =@AppName ,[AccessTokenKey] =@AccessTokenKey,[AccessTokenUrl] =@AccessTokenUrl  ,[APPID] =@APPID  ,[APPSECRET] =@APPSECRET ,[GetUserInfoUrl] =@GetUserInfoUrl ,[AutoReplay] = @AutoReplay  WHERE [UCID]=@UCID and [M_ID] =@M_ID";
                SqlParameter[] paras = new SqlParameter[] { 
                new SqlParameter("@WXID",SqlDbType.VarChar,100){Value=info.WXID },
                new SqlParameter("@M_ID",SqlDbType.Int){Value=info.M_ID },
                new SqlParameter("@UCID",SqlDbType.Int){Value=info.UCID },
                new SqlParameter("@AppName",SqlDbType.VarChar,30){Value=info.AppName },
                new SqlParameter("@AccessTokenKey",SqlDbType.NVarChar,300){Value=info.AccessTokenKey},
                new SqlParameter("@AccessTokenUrl",SqlDbType.VarChar){Value=info.AccessTokenUrl},
                new SqlParameter("@APPID",SqlDbType.VarChar,100){Value=info.APPID},
                new SqlParameter("@APPSECRET",SqlDbType.VarChar,100){Value=info.APPSECRET},
                new SqlParameter("@GetUserInfoUrl",SqlDbType.VarChar){Value=info.GetUserInfoUrl},
                new SqlParameter("@AutoReplay",SqlDbType.VarChar){Value=info.AutoReplay}
                };

                var Index = SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.Text, sql, paras);
                return Index > 0;
            }
            catch (Exception e)
            {
                Logger.ImportFileText(info.M_ID + "||Exception:" + e.Message, "error", "MemberDAL->UpdateUserConfig");
                return false;
            }
        }
    }
}
