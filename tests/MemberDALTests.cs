/*
 * Exercises MemberDAL on the shared test database: registration, login outcomes, changes to
 * contact data and password, and per-app config. Each test registers its own member through
 * Database.NewMember, whose password is "pwd". Results are checked both through the DAL and with
 * raw SQL on tblMembers and tblUserConfig.
 */
using System.Data;
using System.Data.SqlClient;
using Xunit;
using 小程序客服助手.DAL.Model;
using 小程序客服助手.DAL.Realization;

public class MemberDALTests
{
    readonly MemberDAL dal = new MemberDAL();

    public MemberDALTests() => Database.Start();

    [Fact]
    public void InsertUser_returns_the_new_member_id()
    {
        string name = Database.NewName();
        Assert.True(dal.InsertUser(new MemberInfo { MName = name, MPWD = "pwd", MQQ = "10001", MTel = "13800000000", MFormType = 1, MACID = "PC-1", MIP = "127.0.0.1" }, out int mid));
        Assert.True(mid > 0);
        // Reading MName back by the returned MID shows that the out value is the key of the row
        // just inserted.
        Assert.Equal(name, Database.Scalar("SELECT [MName] FROM [dbo].[tblMembers] WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid }));
    }

    [Fact]
    public void LoginMember_refuses_a_wrong_password_a_frozen_and_an_expired_account()
    {
        string machine = Database.NewName();
        int mid = Database.NewMember(machine);
        // The name is random, so it is read back in order to log in with it.
        string name = (string)Database.Scalar("SELECT [MName] FROM [dbo].[tblMembers] WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid });

        // LoginMember reports failure through the MName of the returned object, not through an
        // exception or null.
        Assert.Equal("账号或密码错误,请重新输入!", dal.LoginMember(new MemberInfo { MName = name, MPWD = "wrong", MACID = machine }).MName);
        MemberInfo fresh = dal.LoginMember(new MemberInfo { MName = name, MPWD = "pwd", MACID = machine });
        // A new member is not yet activated, so even the right password yields the expired message
        // and an MID of 0.
        Assert.Equal("您的账号已过期,请激活后再使用!", fresh.MName);
        Assert.Equal(0, fresh.MID);

        // Once MStatus is set to 1, the same login yields the frozen message instead of the
        // expired one.
        Database.Scalar("UPDATE [dbo].[tblMembers] SET [MStatus]=1 WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid });
        Assert.Equal("您的账号已冻结,请联系售后客服!", dal.LoginMember(new MemberInfo { MName = name, MPWD = "pwd", MACID = machine }).MName);
    }

    [Fact]
    public void UpdateMemberBase_changes_QQ_and_phone_of_an_existing_member_only()
    {
        int mid = Database.NewMember(Database.NewName());
        Assert.True(dal.UpdateMemberBase(new MemberInfo { MID = mid, MQQ = "20002", MTel = "13900000000" }));
        Assert.Equal("20002|13900000000", Database.Scalar("SELECT CONCAT([MQQ], '|', [MTel]) FROM [dbo].[tblMembers] WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid }));
        // No member has MID -1, so nothing is updated and the call returns false.
        Assert.False(dal.UpdateMemberBase(new MemberInfo { MID = -1, MQQ = "20002", MTel = "13900000000" }));
    }

    [Fact]
    public void UpdateMemberPWD_needs_the_old_password()
    {
        int mid = Database.NewMember(Database.NewName());
        // UpdateMemberPWD takes the old password in MName and the new one in MPWD; a wrong old
        // password gives 0 and a match gives 1.
        Assert.Equal(0, dal.UpdateMemberPWD(new MemberInfo { MID = mid, MName = "wrong", MPWD = "new" }));
        Assert.Equal(1, dal.UpdateMemberPWD(new MemberInfo { MID = mid, MName = "pwd", MPWD = "new" }));
        Assert.Equal("new", Database.Scalar("SELECT [MPWD] FROM [dbo].[tblMembers] WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid }));

        // A password of over 30 characters, Chinese included, as the new one and then as the old one.
        string longer = "密码" + new string('p', 40);
        // The value has 42 characters; it must be stored whole and then match when given as the
        // old password.
        Assert.Equal(1, dal.UpdateMemberPWD(new MemberInfo { MID = mid, MName = "new", MPWD = longer }));
        Assert.Equal(longer, Database.Scalar("SELECT [MPWD] FROM [dbo].[tblMembers] WHERE [MID]=@MID", new SqlParameter("@MID", SqlDbType.Int) { Value = mid }));
        Assert.Equal(1, dal.UpdateMemberPWD(new MemberInfo { MID = mid, MName = longer, MPWD = "pwd" }));
    }

    [Fact]
    public void InsertUserConfig_stores_a_config_and_UpdateUserConfig_changes_it_for_its_owner_only()
    {
        int mid = Database.NewMember(Database.NewName());
        string wxid = Database.NewName();
        Assert.True(dal.InsertUserConfig(new UserConfigInfo { WXID = wxid, M_ID = mid, AppName = "Shop", AccessTokenKey = "key", AccessTokenUrl = "https://token.example", APPID = "app", APPSECRET = "secret", AutoReplay = "您好" }));
        UserConfigInfo config = new CommerDAL().SelectUserConfig(mid, wxid);
        Assert.Equal("您好", Database.Scalar("SELECT [AutoReplay] FROM [dbo].[tblUserConfig] WHERE [UCID]=@UCID", new SqlParameter("@UCID", SqlDbType.Int) { Value = config.UCID }));

        config.AppName = "Shop 2";
        config.GetUserInfoUrl = "https://user.example";
        config.AutoReplay = "稍候";
        // With M_ID pointing at another member the update must fail, so the row is matched by its
        // owner as well as by UCID.
        config.M_ID = mid + 1000;
        Assert.False(dal.UpdateUserConfig(config));
        config.M_ID = mid;
        Assert.True(dal.UpdateUserConfig(config));
        Assert.Equal("Shop 2", new CommerDAL().SelectUserConfig(mid, wxid).AppName);
        Assert.Equal("稍候", Database.Scalar("SELECT [AutoReplay] FROM [dbo].[tblUserConfig] WHERE [UCID]=@UCID", new SqlParameter("@UCID", SqlDbType.Int) { Value = config.UCID }));
    }
}
