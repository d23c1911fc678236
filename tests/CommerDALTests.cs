/*
 * Checks CommerDAL against the database that Database.Start brings up. Configs stored through
 * MemberDAL are read back by member and WX ID. Token rows written by UpdateWXconfig are read back
 * by APPID and secret, and a raw COUNT shows that updates add no rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using 小程序客服助手.DAL.Model;
using 小程序客服助手.DAL.Realization;

public class CommerDALTests
{
    readonly CommerDAL dal = new CommerDAL();

    /// <summary>
    /// xUnit builds a new instance for each test, so Start runs before every test, but only the
    /// first call creates the server and sets the connection string.
    /// </summary>
    public CommerDALTests() => Database.Start();

    [Fact]
    public void SelectUserConfig_finds_the_members_config_or_null()
    {
        int mid = Database.NewMember(Database.NewName());
        string wxid = Database.NewName();
        new MemberDAL().InsertUserConfig(new UserConfigInfo { WXID = wxid, M_ID = mid, AppName = "Shop", AccessTokenKey = "key", AccessTokenUrl = "https://token.example", APPID = "app", APPSECRET = "secret" });

        UserConfigInfo config = dal.SelectUserConfig(mid, wxid);
        Assert.Equal(new object[] { wxid, mid, "Shop", "key", "https://token.example", "app", "secret" },
            new object[] { config.WXID, config.M_ID, config.AppName, config.AccessTokenKey, config.AccessTokenUrl, config.APPID, config.APPSECRET });
        Assert.True(config.UCID > 0);
        // An MID 1000 above the new member has no config under this WX ID, so the lookup is
        // expected to return null.
        Assert.Null(dal.SelectUserConfig(mid + 1000, wxid));
    }

    [Fact]
    public void UpdateWXconfig_stores_the_token_once_and_SelectWXconfig_reads_it()
    {
        string appid = Database.NewName();
        Assert.Null(dal.SelectWXconfig(appid, "secret"));
        var stored = new DateTime(2026, 12, 1, 8, 30, 15);
        dal.UpdateWXconfig(new WXconfigInfo { APPID = appid, APPSECRET = "secret", Access_token = "token-1", Expires_in = 7200, CreateDate = stored });
        // A second write for the same APPID and secret must replace the first: the read below sees
        // only the second token, lifetime and time.
        dal.UpdateWXconfig(new WXconfigInfo { APPID = appid, APPSECRET = "secret", Access_token = "token-2", Expires_in = 3600, CreateDate = stored.AddHours(1) });

        WXconfigInfo token = dal.SelectWXconfig(appid, "secret");
        Assert.Equal(("token-2", 3600, stored.AddHours(1)), (token.Access_token, token.Expires_in, token.CreateDate));
        Assert.Equal(1, Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM [dbo].[tblWXconfig] WHERE [APPID]=@APPID", new SqlParameter("@APPID", SqlDbType.NVarChar, 100) { Value = appid })));
    }
}
