using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DotASellAuth;
using Newtonsoft.Json.Linq;
using Xunit;

// One class, so that the tests that share WebRequest.DefaultWebProxy and LocalEvidence.json run one after another.
public class HttpAuthTests : IClassFixture<AuthServerFixture>
{
    public HttpAuthTests(AuthServerFixture server)
    {
        // xUnit builds a new instance for each test, so this puts back the working proxy after a
        // test that points it elsewhere.
        WebRequest.DefaultWebProxy = server.Proxy;
    }

    /// <summary>
    /// abc is exactly three characters long and all letters, so in its two cases only the password
    /// rule fails.
    /// </summary>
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

    [Fact]
    public void GoodLoginAnswersAToken()
    {
        var result = new HttpAuth().CheckAuth("alice", "alicepass01");

        Assert.True(result.IsSuccess);
        Assert.Equal(ErrorStatus.Successfully, result.ErorrStatu);
        Assert.NotEmpty(result.token);
    }

    [Fact]
    public void LoginWorksOnSummerTime()
    {
        // Sydney is on summer time from October to April and Berlin from March to October; neither was in 1970
        foreach (var zone in new[] { "Australia/Sydney", "Europe/Berlin" })
        {
            // The new zone is read only after the cached local zone is dropped.
            Environment.SetEnvironmentVariable("TZ", zone);
            CultureInfo.CurrentCulture.ClearCachedData();
            try
            {
                Assert.True(new HttpAuth().CheckAuth("alice", "alicepass01").IsSuccess);
            }
            finally
            {
                // Done in finally so that a failed assertion still leaves later tests in the
                // machine's own zone.
                Environment.SetEnvironmentVariable("TZ", null);
                CultureInfo.CurrentCulture.ClearCachedData();
            }
        }
    }

    [Theory]
    [InlineData("nobody", "alicepass01", ErrorStatus.NoSuchUser)]
    [InlineData("alice", "wrongpass01", ErrorStatus.InvalidPassword)]
    public void ServerRefusalsAnswerItsError(string account, string password, ErrorStatus status)
    {
        var result = new HttpAuth().CheckAuth(account, password);

        Assert.False(result.IsSuccess);
        Assert.Equal(status, result.ErorrStatu);
        Assert.Empty(result.token);
    }

    [Fact]
    public void NothingListeningAnswersRemoteSeverError()
    {
        // Port 0 takes a free port, and stopping leaves nothing listening there, so connecting to
        // the proxy fails.
        var unused = new TcpListener(IPAddress.Loopback, 0);
        unused.Start();
        WebRequest.DefaultWebProxy = new WebProxy("http://" + unused.LocalEndpoint);
        unused.Stop();

        var result = new HttpAuth().CheckAuth("alice", "alicepass01");

        Assert.False(result.IsSuccess);
        Assert.Equal(ErrorStatus.RemoteSeverError, result.ErorrStatu);
    }

    [Fact]
    public void LocalEvidenceHoldsTheLoginOnThisMachine()
    {
        File.Delete("LocalEvidence.json");
        Assert.False(new HttpAuth().CheckLocalAuthFile());

        // Passing true keeps the account and token in LocalEvidence.json.
        var result = new HttpAuth().CheckAuth("alice", "alicepass01", true);
        Assert.True(result.IsSuccess);
        var saved = JObject.Parse(File.ReadAllText("LocalEvidence.json"));
        Assert.Equal("alice", (string)saved["account"]);
        Assert.Equal(result.token, (string)saved["token"]);
        Assert.True(new HttpAuth().CheckLocalAuthFile());

        // Changing only the token must fail the check, so the check does more than find the file.
        saved["token"] = "0" + result.token;
        File.WriteAllText("LocalEvidence.json", saved.ToString());
        Assert.False(new HttpAuth().CheckLocalAuthFile());
    }
}
