/*
 * Holds a session record: an openid, session key, expiry, error code and message, plus a user key,
 * a timestamp, an own expiry value and the member's app configurations. The lowercase snake_case
 * names match the same-named keys of a payload bound by name.
 */
using System;
using System.Collections.Generic;

namespace 小程序客服助手.DAL.Model
{
    public class WXSessionInfo
    {
        public string openid
        {
            set;
            get;
        }
        public string session_key
        {
            set;
            get;
        }
        public int expires_in
        {
            set;
            get;
        }
        public int errcode
        {
            set;
            get;
        }
        public string errmsg
        {
            set;
            get;
        }
        public string userKey
        {
            set;
            get;
        }
        public DateTime DetailDate
        {
            set;
            get;
        }
        /// <summary>
        /// A separate int from expires_in; nothing here ties the two values together.
        /// </summary>
        public int myExpires
        {
            set;
            get;
        }
        public List<UserConfigInfo> UserConfigList
        {
            set;
            get;
        }
    }
}
