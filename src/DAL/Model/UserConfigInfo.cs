/*
 * Holds one app configuration for a member: app name and credentials, token key and URL, a
 * user-info URL, an auto-reply text and a creation date. CommerDAL.SelectUserConfig fills it from
 * tblUserConfig.
 */
using System;

namespace 小程序客服助手.DAL.Model
{
    public class UserConfigInfo
    {
        public int UCID
        {
            set;
            get;
        }
        public string WXID
        {
            set;
            get;
        }
        /// <summary>
        /// Matches the member id; SelectUserConfig looks a row up by this value and WXID together.
        /// </summary>
        public int M_ID
        {
            set;
            get;
        }
        public string AppName
        {
            set;
            get;
        }
        public string AccessTokenKey
        {
            set;
            get;
        }
        public string AccessTokenUrl
        {
            set;
            get;
        }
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
        /// <summary>
        /// SelectUserConfig fills only the eight properties above, so this one, AutoReplay and
        /// UCCreateDate keep their defaults (null or DateTime.MinValue) on objects it returns.
        /// </summary>
        public string GetUserInfoUrl
        {
            set;
            get;
        }
        public string AutoReplay
        {
            set;
            get;
        }
        public DateTime UCCreateDate
        {
            set;
            get;
        }
    }
}
