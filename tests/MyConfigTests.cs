/*
 * Checks that MyConfig.changeVipName maps 0, 1, 2 and 3, in that order, to four plan names.
 */
using System.Linq;
using Xunit;
using 小程序客服助手.DAL;

public class MyConfigTests
{
    [Fact]
    public void changeVipName_names_the_three_plans_and_defaults_to_the_personal_plan()
    {
        Assert.Equal(new[] { "个人版", "商业版", "企业版", "旗舰版" }, new[] { 0, 1, 2, 3 }.Select(MyConfig.changeVipName));
    }
}
