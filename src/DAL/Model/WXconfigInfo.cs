/*
 * Holds one app's id, secret and access token with its lifetime and creation time; CommerDAL reads
 * it from tblWXconfig and writes it through SpUpdateWXconfig.
 */
using System;

namespace 小程序客服助手.DAL.Model
{
    public class WXconfigInfo
    {
        public string APPID
        {
            set;
            get;
        }
        public string APPSECRET
        {
            set;
            get;
        }
        public string Access_token
        {
            set;
            get;
        }
        public int Expires_in
        {
            set;
            get;
        }
        public DateTime CreateDate
        {
            set;
            get;
        }
    }
}
