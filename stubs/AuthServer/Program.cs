// Stand-in for the account server (auther/gethash.php and auther/auth.php) that the library logs in to;
// it is not part of the library. Its accounts are in users.json beside the built program.
// The library reaches it as an HTTPS proxy: it answers the CONNECT for auth.example, then speaks TLS on the same
// connection with a certificate for auth.example made at start and saved to auth.example.pem in the working folder.
// It answers nothing sent in plain text.
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Connections;

var users = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
var sessions = new ConcurrentDictionary<string, (string Account, string Salt)>();
var certificateRequest = new CertificateRequest("CN=auth.example", ECDsa.Create(), HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("auth.example");
certificateRequest.CertificateExtensions.Add(names.Build());
var certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText("auth.example.pem", certificate.ExportCertificatePem());
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(listen =>
{
    listen.Use(Tunnel);
    listen.UseHttps(certificate);
}));
var app = builder.Build();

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

// answers a CONNECT, then hands the connection on; closes any other
static ConnectionDelegate Tunnel(ConnectionDelegate next) => async connection =>
{
    var input = connection.Transport.Input;
    ReadResult read;
    SequencePosition? end;
    while ((end = HeadEnd((read = await input.ReadAsync()).Buffer)) == null && !read.IsCompleted)
        input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
    if (end == null || !Encoding.ASCII.GetString(read.Buffer.Slice(0, end.Value)).StartsWith("CONNECT ")) return;
    input.AdvanceTo(end.Value);
    await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
    await next(connection);
};

static SequencePosition? HeadEnd(ReadOnlySequence<byte> buffer)
{
    var reader = new SequenceReader<byte>(buffer);
    return reader.TryReadTo(out ReadOnlySequence<byte> _, "\r\n\r\n"u8) ? reader.Position : null;
}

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
