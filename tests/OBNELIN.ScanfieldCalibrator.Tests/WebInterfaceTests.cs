/*
 * Runs the web interface program on a free port through the with-cmdline launcher and checks its
 * pages over HTTP. Each test gets a new instance, and so a new process with user.config removed,
 * so the default password applies; Dispose stops the process and deletes the file again. Requests
 * go through Send, which adds the session cookie that LogIn took from Set-Cookie. The HttpClient
 * keeps no cookies and follows no redirects, so tests see 303 responses and their Location
 * headers. Network, time zone and reboot effects are checked in the stub state folder the process
 * was given.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace OBNELIN.ScanfieldCalibrator.Tests;

/// <summary>Jobs 14 to 22: the web interface started as a process on a free port, driven over HTTP.</summary>
public sealed class WebInterfaceTests : IDisposable
{
    private const string UserFile = "/home/webuser/user.config";
    private readonly ProgramProcess _web;
    private readonly HttpClient _http;
    /// <summary>
    /// Session cookie as name=value without attributes; null until a login sets it.
    /// </summary>
    private string _cookie;

    public WebInterfaceTests()
    {
        File.Delete(UserFile); // falls back to the default user of the install step
        // Binding to port 0 lets the OS pick a free port, which is read and released before the
        // program is told to use it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _web = new ProgramProcess("OBNELIN.ScanfieldCalibrator.WebInterface", "OBNELIN.ScanfieldCalibrator.WebInterface", $"-p {port}", launcher: Path.Combine(ProgramProcess.RepoRoot, "stubs", "bin", "with-cmdline"));
        Assert.True(_web.WaitForOutput("Listening on port"), _web.Output);
        // The log line alone is not taken as readiness: connecting is retried every 100 ms, up to
        // 50 times.
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { }
        // With no redirects and no cookie container, 303 responses and Set-Cookie headers reach
        // the tests unchanged.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri($"http://localhost:{port}") };
    }

    public void Dispose()
    {
        _http.Dispose();
        // Stop sends SIGTERM and waits, so the program has ended before the user file is removed.
        _web.Stop();
        _web.Dispose();
        File.Delete(UserFile);
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        if (_cookie != null)
            request.Headers.Add("Cookie", _cookie);
        return await _http.SendAsync(request);
    }

    private Task<HttpResponseMessage> Get(string path) => Send(HttpMethod.Get, path);
    private Task<HttpResponseMessage> Post(string path, params (string, string)[] fields)
        => Send(HttpMethod.Post, path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
    private static Task<string> Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync();

    private async Task<HttpResponseMessage> LogIn(string password = "sfc600")
    {
        var response = await Post("/login", ("Username", "admin"), ("Password", password));
        // Single fails if more than one Set-Cookie header comes back; a response with none leaves
        // _cookie as it was.
        var setCookie = response.Headers.TryGetValues("Set-Cookie", out var values) ? values.Single() : null;
        // Keeps only name=value, e.g. "_ncfa=abc; path=/; secure" becomes "_ncfa=abc".
        if (setCookie != null)
            _cookie = setCookie.Split(';')[0];
        return response;
    }

    [Fact]
    public async Task LoginShowsTheStatusTabAndLogoutEndsTheSession()
    {
        Directory.CreateDirectory("/home/sfc/Logs");
        File.WriteAllText("/home/sfc/Logs/sfc.error.log", "first error\nlast error seen\n");

        var anonymous = await Get("/secure/status");
        Assert.Equal(HttpStatusCode.SeeOther, anonymous.StatusCode);
        // The requested path comes back URL-encoded in returnUrl.
        Assert.Equal("/login?returnUrl=%2Fsecure%2Fstatus", anonymous.Headers.Location!.OriginalString);

        var wrong = await LogIn("wrong");
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("Invalid Username or Password", await Text(wrong));
        // A wrong password answers 200 with the form and sets no cookie.
        Assert.Null(_cookie);

        var login = await LogIn();
        Assert.Equal("/secure/status", login.Headers.Location!.OriginalString);
        // The session cookie carries the Secure attribute.
        Assert.Contains("Secure", login.Headers.GetValues("Set-Cookie").Single());
        var status = await Text(await Get("/secure/status"));
        foreach (var text in new[] { "You are logged in as admin", "SFC firmware version", "OS Version", "BootedImage", "image0", "Uptime", "MemTotal", "Load",
                     "Ethernet Interfaces:", "<td class=\"name\">lo</td>", "127.0.0.1", "Drive info:", "<td class=\"name\">/</td>", "Boot info:", "last error seen" })
            Assert.Contains(text, status);

        var logout = await Get("/logout");
        Assert.Contains("_ncfa=;", logout.Headers.GetValues("Set-Cookie").Single());
        // Sends the cleared cookie from logout, so the next request carries an empty session and
        // is redirected again.
        _cookie = logout.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        Assert.Equal(HttpStatusCode.SeeOther, (await Get("/secure/status")).StatusCode);
    }

    [Fact]
    public async Task UnknownPagesShowTheNotFoundPageAndTheFaviconIsServed()
    {
        var mistyped = await Get("/statsu");
        Assert.Equal(HttpStatusCode.NotFound, mistyped.StatusCode);
        Assert.Contains("Page not found", await Text(mistyped));
        await LogIn();
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/secure/nosuchtab")).StatusCode);

        var icon = await Get("/favicon.ico");
        Assert.Equal(HttpStatusCode.OK, icon.StatusCode);
        // Compares the first four bytes with the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await icon.Content.ReadAsByteArrayAsync())[..4]);
    }

    private static MultipartFormDataContent Upload(string fileName, byte[] data)
    {
        var file = new ByteArrayContent(data);
        // Name and file name are written in quotes, as they appear in a multipart form-data
        // header.
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"upload\"", FileName = $"\"{fileName}\"" };
        return new MultipartFormDataContent { file };
    }

    private async Task<string> WaitForProgress(Func<string, bool> done)
    {
        string progress = "";
        // Polls update.txt up to 100 times at 100 ms, about 10 s, and returns the last text read
        // even if done never held.
        for (int i = 0; i < 100 && !done(progress); i++, await Task.Delay(100))
            progress = (await Text(await Get("/Content/update.txt"))).Trim();
        return progress;
    }

    [Fact]
    public async Task SettingsSetStaticAddressOrDhcpAndTheTimeZone()
    {
        await LogIn();
        var page = await Text(await Post("/secure/settings", ("ip", "10.1.2.3"), ("nm", "255.255.0.0"), ("gw", "10.1.0.1"), ("tz", "Europe/Berlin")));
        Assert.Contains("<input type=\"text\" name=\"ip\" value=\"10.1.2.3\"", page);
        // Without a dhcp field the checkbox is rendered unchecked, and netinfo switches to static
        // with the posted values while keeping the host name.
        Assert.Contains("<input type=\"checkbox\" name=\"dhcp\" value=\"on\" >", page);
        Assert.Equal("sfc600-0001|static|10.1.2.3|255.255.0.0|10.1.0.1", File.ReadAllText(Path.Combine(_web.StubState, "netinfo")).Trim());
        Assert.Equal("Europe/Berlin", File.ReadAllText(Path.Combine(_web.StubState, "timezone")).Trim());

        page = await Text(await Post("/secure/settings", ("dhcp", "on"), ("ip", "10.1.2.3"), ("nm", "255.255.0.0"), ("gw", "10.1.0.1"), ("tz", "UTC")));
        Assert.Contains("<input type=\"checkbox\" name=\"dhcp\" value=\"on\" checked>", page);
        // With dhcp=on the mode becomes dhcp, even though address fields are posted too.
        Assert.StartsWith("sfc600-0001|dhcp|", File.ReadAllText(Path.Combine(_web.StubState, "netinfo")));
    }

    [Fact]
    public async Task UpdateRunsThePackageAndReportsProgressOrTheError()
    {
        await LogIn();
        // An upload with an empty file name and no bytes is refused at once.
        Assert.Contains("Unable to start update!", await Text(await Send(HttpMethod.Post, "/secure/update", Upload("", Array.Empty<byte>()))));

        var package = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sfc-update");
        File.WriteAllText(package, "new firmware");
        // bzip2 replaces the file with sfc-update.bz2, the form that is uploaded.
        ProgramProcess.Run("bzip2", package);
        // Removes any progress file an earlier run left, so the wait only sees this run's value.
        File.Delete(Path.Combine(ProgramProcess.RepoRoot, "OBNELIN.ScanfieldCalibrator.WebInterface", "bin", ProgramProcess.Configuration, "net10.0", "Content", "update.txt"));
        var active = await Text(await Send(HttpMethod.Post, "/secure/update", Upload("sfc-update.bz2", File.ReadAllBytes(package + ".bz2"))));
        Assert.Contains("Update is now being processed", active);
        Assert.Contains("onload=\"progress()\"", active);
        Assert.True(File.Exists("/tmp/updateOngoing"));
        // Progress 100 means done; it is read from the Content folder the program serves.
        Assert.Equal("100", await WaitForProgress(p => p == "100"));
        // 12 bytes is the unpacked length of "new firmware".
        Assert.Contains("Update with sfc-update.bz2 (12 bytes) installed", File.ReadAllLines("/home/sfc/Logs/sfc.update.log")[^1]);
        Assert.Contains("/sbin/shutdown -r now", File.ReadAllText(Path.Combine(_web.StubState, "reboot-requests")));

        await Send(HttpMethod.Post, "/secure/update", Upload("broken.bz2", "not bzip2"u8.ToArray()));
        // A failed update writes a negative progress: -1 followed by the message.
        Assert.StartsWith("-1 broken.bz2 is not a valid update package", await WaitForProgress(p => p.StartsWith('-')));
    }

    [Fact]
    public async Task RebootRequestsTheRestart()
    {
        await LogIn();
        // Reboot answers at once with a notice and requests the restart through the stubbed
        // shutdown.
        Assert.Contains("Please stop all running jobs before rebooting.", await Text(await Post("/secure/reboot")));
        Assert.Contains("/sbin/shutdown -r now", File.ReadAllText(Path.Combine(_web.StubState, "reboot-requests")));
    }

    private static string Stored(string key)
        => XDocument.Load(UserFile).Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value")!.Value;

    /// <summary>The weak form: Base64 of one SHA-512 pass over the password and the file's salt.</summary>
    private static string SingleSha512(string password)
        => Convert.ToBase64String(SHA512.HashData([.. Encoding.UTF8.GetBytes(password), .. Convert.FromBase64String(Stored("salt"))]));

    [Fact]
    public async Task ChangePasswordNeedsTheOldOneAndReplacesIt()
    {
        await LogIn();
        // The stored admin hash must differ from a single salted SHA-512 pass, even for the
        // default password.
        Assert.NotEqual(SingleSha512("sfc600"), Stored("admin"));
        Assert.Contains("Wrong old password", await Text(await Post("/secure/changePwd", ("OldPwd", "wrong"), ("NewPwd", "secret2"))));
        var changed = await Post("/secure/changePwd", ("OldPwd", "sfc600"), ("NewPwd", "secret2"));
        // A successful change redirects to /login.
        Assert.Equal("/login", changed.Headers.Location!.OriginalString);

        // The old password now fails with 200, and the new one succeeds with a 303 redirect.
        Assert.Equal(HttpStatusCode.OK, (await LogIn("sfc600")).StatusCode);
        Assert.Equal(HttpStatusCode.SeeOther, (await LogIn("secret2")).StatusCode);
        Assert.NotEqual(SingleSha512("secret2"), Stored("admin"));
    }

    [Fact]
    public async Task LogDownloadArchivesAllLogs()
    {
        Directory.CreateDirectory("/home/sfc/Logs");
        File.WriteAllText("/home/sfc/Logs/sfc.log", "a log line\n");
        await LogIn();
        var response = await Get("/secure/logdownload");
        Assert.StartsWith("attachment", response.Content.Headers.ContentDisposition!.ToString());
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // The archive holds one entry per file in the logs folder, compared by name regardless of
        // order.
        Assert.Equal(Directory.GetFiles("/home/sfc/Logs").Select(Path.GetFileName).Order(), zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("a log line\n", new StreamReader(zip.GetEntry("sfc.log")!.Open()).ReadToEnd());
    }
}
