// Stand-in for the account server (auther/gethash.php and auther/auth.php) that the library logs in to;
// it is not part of the library. Its accounts are in users.json beside the built program.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var users = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
var sessions = new ConcurrentDictionary<string, (string Account, string Salt)>();
var app = WebApplication.Create(args);

app.MapPost("/auther/gethash.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string account = form["account"].ToString(), token = form["token"].ToString().ToLowerInvariant();
    if (account == "") return Refuse("NullAccount");
    if (!users.ContainsKey(account)) return Refuse("NoSuchUser");
    if (!MinuteTokens(account).Contains(token)) return Refuse("NullToken");
    string sessionid = Fresh(), dbhash = Fresh();
    sessions[sessionid] = (account, dbhash);
    return Results.Json(new { success = true, sessionid, dbhash });
});

app.MapPost("/auther/auth.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string account = form["account"].ToString(), hash = form["confusedhash"].ToString().ToLowerInvariant(), sessionid = form["sessionid"].ToString();
    if (!sessions.TryRemove(sessionid, out var session) || session.Account != account) return Refuse("InvalidPassword");
    var passwordhash = Md5(users[account] + session.Salt);
    if (!MinuteTokens(account).Any(t => Sha1(t + passwordhash + sessionid) == hash)) return Refuse("InvalidPassword");
    return Results.Json(new { success = true, token = Fresh() });
});

app.Run();

static IResult Refuse(string error) => Results.Json(new { success = false, error });

static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

static string Sha1(string text) => Hex(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

static string Md5(string text) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(text)));

static string Fresh() => Hex(RandomNumberGenerator.GetBytes(16));

// SHA1 of the whole minutes since 1970 followed by the account, for this minute and the one before
static IEnumerable<string> MinuteTokens(string account)
{
    var minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
    return new[] { minute, minute - 1 }.Select(m => Sha1(m + account));
}
