/*
 * Tests WxMsgPostDAL on messages between one app and its customers. The constructor gives every
 * test its own machine ID, WX ID, member and app config, so queries scoped by these see only that
 * test's rows. Post stores a text message with SendType 0 unless told otherwise, and tests pass 1
 * for answers to a customer.
 */
using System.Linq;
using Xunit;
using 小程序客服助手.DAL.Model;
using 小程序客服助手.DAL.Realization;

public class WxMsgPostDALTests
{
    readonly WxMsgPostDAL dal = new WxMsgPostDAL();
    readonly string machine = Database.NewName(), wxid = Database.NewName();
    readonly int mid;

    public WxMsgPostDALTests()
    {
        Database.Start();
        mid = Database.NewMember(machine);
        new MemberDAL().InsertUserConfig(new UserConfigInfo { WXID = wxid, M_ID = mid, AppName = "Shop", AccessTokenKey = "key", AccessTokenUrl = "https://token.example", APPID = "app", APPSECRET = "secret" });
    }

    int Post(string openID, string text, int sendType = 0) =>
        dal.InsertWxMsgPost(new WxMsgPostInfo { WXID = wxid, UserOpenID = openID, MsgType = "text", WXContent = text, MsgId = "m-" + text, SendType = sendType }, mid);

    [Fact]
    public void InsertWxMsgPost_returns_the_rows_stored_or_logs_the_message_and_returns_minus_500()
    {
        Assert.Equal(1, Post("open-1", "你好"));
        Assert.Equal("你好", Assert.Single(dal.SelectWxMsgPostList(wxid, mid, 0, out _)).WXContent);
        string lost = Database.NewName();
        // A null WXID makes the insert fail: it returns -500, and the message goes to the error
        // log as JSON, which Logged polls for up to five seconds.
        Assert.Equal(-500, dal.InsertWxMsgPost(new WxMsgPostInfo { WXID = null, UserOpenID = "open-1", WXContent = lost }, mid));
        Assert.True(LoggerTests.Logged("error", "\"WXContent\":\"" + lost + "\""));
    }

    [Fact]
    public void SelectWxMsgPostList_returns_the_messages_after_NowMaxID_and_keeps_NowMaxID_when_none_is_new()
    {
        dal.InsertCustomUser(wxid, "open-1", "张三", "https://img.example/1.png");
        Post("open-1", "one");
        Post("open-1", "two");
        Post("open-2", "three");

        var all = dal.SelectWxMsgPostList(wxid, mid, 0, out int maxID);
        Assert.Equal(new[] { "one", "two", "three" }, all.Select(m => m.WXContent));
        // Content carries the image URL that InsertCustomUser saved for the customer, and an empty
        // string for open-2, who has none.
        Assert.Equal(new[] { "https://img.example/1.png", "https://img.example/1.png", "" }, all.Select(m => m.Content));
        Assert.Equal(all[2].WMID, maxID);

        Assert.Equal(new[] { "two", "three" }, dal.SelectWxMsgPostList(wxid, mid, all[0].WMID, out maxID).Select(m => m.WXContent));
        Assert.Empty(dal.SelectWxMsgPostList(wxid, mid, all[2].WMID, out maxID));
        // With nothing newer than the given WMID, the list is empty and maxID stays at that WMID.
        Assert.Equal(all[2].WMID, maxID);
        Assert.Empty(dal.SelectWxMsgPostList(wxid, mid + 1000, 0, out maxID));
    }

    [Fact]
    public void SelectWxMsgPostsByID_pages_from_the_newest()
    {
        foreach (string text in new[] { "1", "2", "3", "4", "5" })
            Post("open-1", text);
        Post("open-2", "other");

        // The fourth and fifth arguments are an inclusive, 1-based range of ranks counted from the
        // newest, returned oldest first. For messages 1 to 5, ranks 1 to 2 are 5 and 4, giving 4,
        // 5; ranks 4 to 10 give 1, 2; ranks from 6 on give nothing.
        Assert.Equal(new[] { "4", "5" }, dal.SelectWxMsgPostsByID(wxid, mid, "open-1", 1, 2).Select(m => m.WXContent));
        Assert.Equal(new[] { "1", "2" }, dal.SelectWxMsgPostsByID(wxid, mid, "open-1", 4, 10).Select(m => m.WXContent));
        Assert.Empty(dal.SelectWxMsgPostsByID(wxid, mid, "open-1", 6, 10));
    }

    [Fact]
    public void CheckCustomUsersUrl_returns_the_saved_url_for_the_apps_member_only()
    {
        dal.InsertCustomUser(wxid, "open-1", "张三", "https://img.example/1.png");
        Assert.Equal("https://img.example/1.png", dal.CheckCustomUsersUrl(wxid, mid, "open-1"));
        Assert.Equal("", dal.CheckCustomUsersUrl(wxid, mid + 1000, "open-1"));
        Assert.Equal("", dal.CheckCustomUsersUrl(wxid, mid, "open-2"));
    }

    [Fact]
    public void SelectNewMsgOfIndex_and_OfList_list_the_conversations_awaiting_an_answer()
    {
        Post("open-1", "a1");
        Post("open-2", "b1");
        Post("open-1", "a2");
        Assert.Equal(new[] { "open-1:a2", "open-2:b1" }, dal.SelectNewMsgOfIndex(machine).Select(m => m.UserOpenID + ":" + m.WXContent));

        Post("open-1", "answer", 1);
        // After the answer to open-1, only open-2 is still waiting, both in this per-app list and
        // in the per-machine index.
        WxMsgPostInfo waiting = Assert.Single(dal.SelectNewMsgOfList(machine, wxid));
        Assert.Equal((wxid, "open-2", "b1"), (waiting.WXID, waiting.UserOpenID, waiting.WXContent));
        Assert.Single(dal.SelectNewMsgOfIndex(machine));
        Assert.Empty(dal.SelectNewMsgOfList(machine, Database.NewName()));
    }

    [Fact]
    public void SelectNewMsgOfChat_returns_that_customers_messages_after_WMID()
    {
        Post("open-1", "seen");
        Post("open-1", "new");
        Post("open-2", "other");
        Post("open-1", "reply", 1);
        // Of open-1's three messages, rank 3 from the newest is "seen", so its WMID marks what has
        // been read.
        int seen = dal.SelectWxMsgPostsByID(wxid, mid, "open-1", 3, 3).Single().WMID;

        var chat = dal.SelectNewMsgOfChat(new WxMsgPostInfo { WXID = wxid, UserOpenID = "open-1", WMID = seen }, mid);
        // Only open-1's messages after that WMID come back, customer messages and answers alike,
        // with open-2 left out.
        Assert.Equal(new[] { "new:0", "reply:1" }, chat.Select(m => m.WXContent + ":" + m.SendType));
    }
}
