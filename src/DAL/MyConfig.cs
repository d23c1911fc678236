/*
 * Defines a code/message/data reply container and fixed endpoint addresses, plus a helper that
 * turns a numeric VIP level into its display name.
 */
namespace 小程序客服助手.DAL
{
    /// <summary>
    /// 返回信息类
    /// </summary>
    public class MyReturninfo
    {
        public int code {
            set;
            get;
        }
        public string msg {
            set;
            get;
        }
        /// <summary>
        /// Typed as object, so any payload fits and readers must cast it back.
        /// </summary>
        public object data
        {
            set;
            get;
        }
    }

    /// <summary>
    /// 小程序客服助手接口配置
    /// </summary>
    public class MyConfig
    {
        public static readonly string qqURL = "http://wpa.qq.com/msgrd?v=3&uin=10000&site=qq&menu=yes";
        public static readonly string ServerURL = "https://wxmsg.example/api/";
        public static readonly string PageURL = "http://wxmsgweb.example/";
        /// <summary>
        /// Only 1, 2 and 3 map to named editions; every other value, including 0, negatives and 4
        /// or more, falls to the default. Example: changeVipName(3) returns 旗舰版, changeVipName(7)
        /// returns 个人版.
        /// </summary>
        public static string changeVipName(int vip)
        {
            string myViP = string.Empty;
            switch (vip)
            {
                case 1:
                    myViP = "商业版";
                    break;
                case 2:
                    myViP = "企业版";
                    break;
                case 3:
                    myViP = "旗舰版";
                    break;
                default:
                    myViP = "个人版";
                    break;
            }
            return myViP;
        }
    }
}
