/*
 * Reads and writes app configuration rows through SqlHelper using parameterized SQL.
 * SelectUserConfig finds a member's configuration by member id and app id; SelectWXconfig finds a
 * stored access token by app id and secret; UpdateWXconfig saves a token through a stored
 * procedure. None of the methods throw for database errors they catch: each logs through Logger
 * under the "error" type and either returns null or just returns.
 */
using 小程序客服助手.DAL.Model;
using System;
using System.Data;
using System.Data.SqlClient;

namespace 小程序客服助手.DAL.Realization
{
   public class CommerDAL
    {
       /// <summary>
       /// Returns null when no row matches or when the query fails before any row is read; the
       /// failure is only visible in the log.
       /// </summary>
       public UserConfigInfo SelectUserConfig(int M_ID, string WXID)
       {
           UserConfigInfo model = null;
           try
           {
               string sql = "SELECT [UCID] ,[WXID],[M_ID] ,[AppName] ,[AccessTokenKey] ,[AccessTokenUrl] ,[APPID] ,[APPSECRET] FROM [dbo].[tblUserConfig] where [M_ID]=@M_ID and WXID=@WXID";
               SqlParameter[] sqlParam = new SqlParameter[] { 
                  new SqlParameter("@WXID",SqlDbType.VarChar,100) { Value = WXID},
                  new SqlParameter("@M_ID",SqlDbType.Int) {Value =M_ID}
               };
               // The reader is disposed by the using block even when a column read throws.
               using (SqlDataReader dr = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.Text, sql, sqlParam))
               {
                   // The loop keeps overwriting model, so if several rows match, the last one read
                   // is returned.
                   while (dr.Read())
                   {
                       // Ordinals 0 to 7 follow the SELECT column order; reordering the SELECT
                       // without changing these indexes would read the wrong columns. A NULL in
                       // any of them throws inside the loop, and the catch then returns whatever
                       // model was built from earlier rows.
                       model = new UserConfigInfo
                       {
                           UCID = dr.GetInt32(0),
                           WXID = dr.GetString(1),
                           M_ID = dr.GetInt32(2),
                           AppName = dr.GetString(3),
                           AccessTokenKey = dr.GetString(4),
                           AccessTokenUrl = dr.GetString(5),
                           APPID = dr.GetString(6),
                           APPSECRET = dr.GetString(7),
                       };
                   }
               }
           }
           catch (Exception ex)
           {
               // The log line starts with the member id, e.g. "12||Exception:..." under source
               // "CommerDAL->SelectUserConfig".
               Logger.ImportFileText(M_ID + "||Exception:" + ex.Message, "error", "CommerDAL->SelectUserConfig");
           }
           return model;
       }

       /// <summary>
       /// Both the app id and the secret must match; a caller with a changed secret gets null, the
       /// same result as a missing row or a failed query.
       /// </summary>
       public WXconfigInfo SelectWXconfig(string APPID, string APPSECRET)
        {
           WXconfigInfo model = null;
          try
          {
              string sql = "SELECT [APPID] ,[APPSECRET] ,[Access_token] ,[Expires_in] ,[CreateDate] FROM [dbo].[tblWXconfig] where [APPID]=@APPID and APPSECRET=@APPSECRET";
              SqlParameter[] sqlParam = new SqlParameter[] { 
                  new SqlParameter("@APPID",SqlDbType.NVarChar,100) { Value = APPID},
                  new SqlParameter("@APPSECRET",SqlDbType.NVarChar,100) { Value = APPSECRET}
              };
              using (SqlDataReader dr = SqlHelper.ExecuteReader(SqlHelper.ConnectionString, CommandType.Text, sql, sqlParam))
              {
                  while (dr.Read())
                  {
                      // Fills all five WXconfigInfo properties; CreateDate and Expires_in together
                      // give the token's age and lifetime to whoever checks it.
                      model = new WXconfigInfo
                      {
                          APPID = dr.GetString(0),
                          APPSECRET = dr.GetString(1),
                          Access_token = dr.GetString(2),
                          Expires_in = dr.GetInt32(3),
                          CreateDate = dr.GetDateTime(4)
                      };                    
                   }
              }
          }
          catch (Exception ex)
          {
              Logger.ImportFileText(APPID + "||Exception:" + ex.Message, "error", "CommerDAL->SelectWXconfig");
          }
          return model;
       }

       /// <summary>
       /// Sends all five values to SpUpdateWXconfig; the caller gets no result, so success or
       /// failure appears only in the log.
       /// </summary>
       public void UpdateWXconfig(WXconfigInfo info)
        {
             try
           {
                SqlParameter[] sqlParams = new SqlParameter[] { 
                    new SqlParameter("@APPID", SqlDbType.NVarChar,100){ Value =info.APPID},
                    new SqlParameter("@APPSECRET",SqlDbType.NVarChar,100){ Value = info.APPSECRET},
                    new SqlParameter("@Access_token",SqlDbType.NVarChar,600){ Value = info.Access_token},
                    new SqlParameter("@CreateDate", SqlDbType.DateTime){ Value = info.CreateDate },
                    new SqlParameter("@Expires_in",SqlDbType.Int){ Value = info.Expires_in},
                };
                int result = SqlHelper.ExecuteNonQuery(SqlHelper.ConnectionString, CommandType.StoredProcedure, "SpUpdateWXconfig", sqlParams);
                // Any affected-row count other than exactly one is logged with the count itself,
                // e.g. "appid||Exception:0" when no row was changed.
                if (result != 1)
                {
                    Logger.ImportFileText(info.APPID + "||Exception:" + result, "error", "CommerDAL->UpdateWXconfig");
                }
            }
            catch (Exception ex)
            {
                Logger.ImportFileText(info.APPID + "||Exception:" + ex.Message, "error", "CommerDAL->UpdateWXconfig");
            }
        }
    }
}
