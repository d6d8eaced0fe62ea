using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

// Starts the account server's stand-in (stubs/AuthServer, built beside the tests) on a free loopback port,
// and trusts the certificate that it made for auth.example.
public class AuthServerFixture : IDisposable
{
    private readonly Process server;

    public WebProxy Proxy { get; }

    public AuthServerFixture()
    {
        server = Process.Start(new ProcessStartInfo("dotnet", "AuthServer.dll --urls http://127.0.0.1:0")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        })!;
        var address = new TaskCompletionSource<string>();
        server.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) address.TrySetException(new Exception("The account server's stand-in did not start"));
            else if (e.Data.Contains("Now listening on: ")) address.TrySetResult(e.Data.Split("Now listening on: ")[1].Trim());
        };
        server.BeginOutputReadLine();
        // it lists its address as https, but takes the CONNECT in plain text
        Proxy = new WebProxy(address.Task.Result.Replace("https:", "http:"));
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "auth.example.pem")));
        ServicePointManager.ServerCertificateValidationCallback = (_, presented, _, errors) =>
            errors == SslPolicyErrors.None || presented.GetCertHashString() == certificate.GetCertHashString();
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }
}
