using DotASellAuth;
using Xunit;

public class HttpAuthTests
{
    [Theory]
    [InlineData("ab-c", "0123456789", ErrorStatus.InactivedUser, "Account can be only spelt with numbers and letters")]
    [InlineData("ab", "0123456789", ErrorStatus.InactivedUser, "Length of the account should not be less than 3 bytes")]
    [InlineData("abc", "012345678!", ErrorStatus.InvalidPassword, "Password can be only spelt with numbers and letters")]
    [InlineData("abc", "123", ErrorStatus.InvalidPassword, "Length of the password should not be less than 10 bytes")]
    public void LocalChecksRefuseBeforeAskingTheServer(string account, string password, ErrorStatus status, string message)
    {
        var result = new HttpAuth().CheckAuth(account, password);

        Assert.False(result.IsSuccess);
        Assert.Equal(status, result.ErorrStatu);
        Assert.Equal(message, result.ErorrMsg);
    }
}
