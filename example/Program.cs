// Runs each DAL call once against the database that the connection string (the first argument) names,
// and prints what it returned.
using System;
using System.Linq;
using 小程序客服助手.DAL;
using 小程序客服助手.DAL.Model;
using 小程序客服助手.DAL.Realization;

// The connection string comes from the first command-line argument and is set before any DAL
// object is created, because SqlHelper opens every connection from it.
SqlHelper.ConnectionString = args[0];
var members = new MemberDAL();
var commer = new CommerDAL();
var messages = new WxMsgPostDAL();
// The names carry the clock's HHmmss, so a run at 14:03:27 uses user140327, PC-user140327 and
// wx-user140327, and runs in different seconds get different names.
string name = "user" + DateTime.Now.ToString("HHmmss"), machine = "PC-" + name, app = "wx-" + name;

// The new member's MID comes back through the out parameter, and every later call that takes a
// member id uses it.
bool inserted = members.InsertUser(new MemberInfo { MName = name, MPWD = "secret", MQQ = "10001", MTel = "13800000000", MFormType = 1, MACID = machine, MIP = "127.0.0.1" }, out int mid);
Console.WriteLine($"InsertUser: {inserted}, MID {mid}");
// Logs in with the same name, password and machine id that were just inserted.
MemberInfo login = members.LoginMember(new MemberInfo { MName = name, MPWD = "secret", MACID = machine });
Console.WriteLine($"LoginMember: MID {login.MID}, MName {login.MName}");
Console.WriteLine($"UpdateMemberBase: {members.UpdateMemberBase(new MemberInfo { MID = mid, MQQ = "20002", MTel = "13900000000" })}");
// The old password travels in MName and the new one in MPWD; the next call passes an old password
// that does not match, so the two printed results can be compared.
Console.WriteLine($"UpdateMemberPWD with the old password: {members.UpdateMemberPWD(new MemberInfo { MID = mid, MName = "secret", MPWD = "secret2" })}");
Console.WriteLine($"UpdateMemberPWD with a wrong old password: {members.UpdateMemberPWD(new MemberInfo { MID = mid, MName = "nope", MPWD = "secret3" })}");

Console.WriteLine($"InsertUserConfig: {members.InsertUserConfig(new UserConfigInfo { WXID = app, M_ID = mid, AppName = "Shop", AccessTokenKey = "key", AccessTokenUrl = "https://token.example/get", APPID = "appid-" + name, APPSECRET = "secret-" + name })}");
// The config is read back by member id and WXID, the pair it was stored under.
UserConfigInfo config = commer.SelectUserConfig(mid, app);
// The edits are made on the object that was read, so the fields not changed here keep their stored
// values when UpdateUserConfig writes it; the second read then shows what was saved.
config.AppName = "Shop 2";
config.GetUserInfoUrl = "https://user.example/info";
config.AutoReplay = "您好,请稍候";
Console.WriteLine($"UpdateUserConfig: {members.UpdateUserConfig(config)}");
config = commer.SelectUserConfig(mid, app);
Console.WriteLine($"SelectUserConfig: UCID {config.UCID}, {config.WXID}, {config.AppName}, {config.APPID}");

// The token is stored under the APPID and APPSECRET of the saved config, and then read back with
// the same pair.
commer.UpdateWXconfig(new WXconfigInfo { APPID = config.APPID, APPSECRET = config.APPSECRET, Access_token = "token-1", Expires_in = 7200, CreateDate = DateTime.Now });
WXconfigInfo token = commer.SelectWXconfig(config.APPID, config.APPSECRET);
Console.WriteLine($"UpdateWXconfig then SelectWXconfig: {token.Access_token}, expires in {token.Expires_in}, stored {token.CreateDate:yyyy-MM-dd HH:mm:ss}");

// Only open-1 is registered as a customer; open-2 below sends a message without being registered.
messages.InsertCustomUser(app, "open-1", "张三", "https://img.example/open-1.png");
Console.WriteLine($"InsertCustomUser then CheckCustomUsersUrl: {messages.CheckCustomUsersUrl(app, mid, "open-1")}");
// Customer messages use SendType 0, and each MsgId is a fresh GUID in N format: 32 hex digits
// without dashes.
foreach (string text in new[] { "你好", "在吗?" })
    Console.WriteLine($"InsertWxMsgPost (customer): {messages.InsertWxMsgPost(new WxMsgPostInfo { WXID = app, UserOpenID = "open-1", MsgType = "text", WXContent = text, MsgId = Guid.NewGuid().ToString("N"), SendType = 0 }, mid)}");
Console.WriteLine($"InsertWxMsgPost (customer 2): {messages.InsertWxMsgPost(new WxMsgPostInfo { WXID = app, UserOpenID = "open-2", MsgType = "text", WXContent = "hello", SendType = 0 }, mid)}");

// maxID comes back through the out parameter; 0 is passed as the third argument.
var list = messages.SelectWxMsgPostList(app, mid, 0, out int maxID);
Console.WriteLine($"SelectWxMsgPostList: {list.Count} messages, maxID {maxID}: " + string.Join(" | ", list.Select(m => $"{m.WMID} {m.UserOpenID} {m.WXContent} {m.Content} {m.CreateTime}")));
Console.WriteLine($"SelectNewMsgOfIndex: " + string.Join(" | ", messages.SelectNewMsgOfIndex(machine).Select(m => $"{m.WMID} {m.UserOpenID} {m.WXContent} {m.CreateTime}")));
// SendType 1 marks this message as a reply to open-1, unlike the customer messages, which use 0.
Console.WriteLine($"InsertWxMsgPost (reply): {messages.InsertWxMsgPost(new WxMsgPostInfo { WXID = app, UserOpenID = "open-1", MsgType = "text", WXContent = "您好,有什么可以帮您?", SendType = 1 }, mid)}");
Console.WriteLine($"SelectNewMsgOfList after the reply: " + string.Join(" | ", messages.SelectNewMsgOfList(machine, app).Select(m => $"{m.WMID} {m.UserOpenID} {m.WXContent}")));
Console.WriteLine($"SelectWxMsgPostsByID rows 1..2: " + string.Join(" | ", messages.SelectWxMsgPostsByID(app, mid, "open-1", 1, 2).Select(m => $"{m.WMID} {m.SendType} {m.WXContent} {m.Content} {m.CreateTime}")));
// The WMID of the first listed message is passed as the point after which new chat messages are
// requested.
Console.WriteLine($"SelectNewMsgOfChat after WMID {list[0].WMID}: " + string.Join(" | ", messages.SelectNewMsgOfChat(new WxMsgPostInfo { WXID = app, UserOpenID = "open-1", WMID = list[0].WMID }, mid).Select(m => $"{m.WMID} {m.WXContent}")));
Console.WriteLine($"changeVipName(2): {MyConfig.changeVipName(2)}");
