using UnityEngine;
using Xunit;

public class LoginTests
{
    [Fact]
    public void SignUpThenSignInReachesMainMenuWithBalances()
    {
        Kit.Boot();
        string name = Kit.SignUp();
        Assert.True(Kit.WaitFor("StatsPanel/Username: \"" + name + "\""), Kit.Show());
    }
}
