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
        Assert.True(dal.InsertUser(new MemberInfo { MName = Database.NewName(), MPWD = "pwd", MQQ = "10001", MTel = "13800000000", MFormType = 1, MACID = "PC-1", MIP = "127.0.0.1" }, out int first));
        Assert.True(dal.InsertUser(new MemberInfo { MName = Database.NewName(), MPWD = "pwd", MQQ = "10001", MTel = "13800000000", MFormType = 1, MACID = "PC-1", MIP = "127.0.0.1" }, out int second));
        Assert.True(first > 0);
        Assert.Equal(first + 1, second);
    }
}
