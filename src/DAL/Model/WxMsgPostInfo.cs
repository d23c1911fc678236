/*
 * Carries one incoming or outgoing message as flat fields: the user's openid, receiver and sender
 * names, type, event, session origin, text, message and media ids, a picture URL, plus an int send
 * type, reply content, an app id and another int id. Nothing here parses or checks the values.
 */
namespace 小程序客服助手.DAL.Model
{
    public class WxMsgPostInfo
    {
        public string UserOpenID
        {
            set;
            get;
        }
        public string ToUserName
        {
            set;
            get;
        }
        public string FromUserName
        {
            set;
            get;
        }
        /// <summary>
        /// Kept as raw text rather than DateTime, so any conversion of the timestamp is left to the
        /// code that reads it.
        /// </summary>
        public string CreateTime
        {
            set;
            get;
        }
        public string MsgType
        {
            set;
            get;
        }
        public string Event
        {
            set;
            get;
        }
        public string SessionFrom
        {
            set;
            get;
        }
        public string Content
        {
            set;
            get;
        }
        public string MsgId
        {
            set;
            get;
        }
        public string MediaId
        {
            set;
            get;
        }
        public string PicUrl
        {
            set;
            get;
        }
        public int SendType
        {
            set;
            get;
        }
        public string WXContent
        {
            set;
            get;
        }
        public string WXID
        {
            set;
            get;
        }
        public int WMID
        {
            set;
            get;
        }
    }
}
