/*
 * Tests drive ClientForm's private methods through reflection against a Python server process
 * started by the StandInServer fixture. One fixture instance is shared by the whole class. It sets
 * RECRUITMATE_SERVER and records each line the server writes to stderr, so tests can check which
 * requests arrived. Tests that stop the server start it again on the same port in a finally block.
 * With parallelization disabled, tests run one at a time over that single process, environment
 * variable and temp root. Helpers build fresh game folders and seed a form with licence fields, so
 * install, heartbeat, telemetry and close paths run without a login through the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the stand-in server from stubs/ on a free loopback port and points the client at it before ClientForm is first touched.
public class StandInServer : IDisposable
{
    /// <summary>
    /// A new GUID in "N" format (32 hex digits) gives every fixture its own temp root for the
    /// server's files and every test's game folders.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "recruitmate_tests_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled from the process's stderr event thread under a lock on the list itself; readers take
    /// ToArray snapshots.
    /// </summary>
    public readonly List<string> Requests = new List<string>();
    public string TelemetryFile { get { return Path.Combine(Root, "events.jsonl"); } }
    /// <summary>
    /// The first Start asks for port 0, and the port in use is read back from the server's output;
    /// restarts pass this value to get the same address again.
    /// </summary>
    public int Port;
    /// <summary>
    /// Replaced on each Start, so Stop always acts on the latest process.
    /// </summary>
    Process process;

    public StandInServer()
    {
        // These files are handed to the server as its addon folder; the install test later looks
        // for Locales/zhCN.lua in the game's addon folder.
        Directory.CreateDirectory(Path.Combine(Root, "addon", "Locales"));
        File.WriteAllText(Path.Combine(Root, "addon", "RecruitMate.toc"), "## Title: RecruitMate");
        File.WriteAllText(Path.Combine(Root, "addon", "Locales", "zhCN.lua"), "RecruitMateLocale = {}");
        File.WriteAllText(Path.Combine(Root, "client.exe"), "client");
        Start(0);
        // Port is only known once Start has read the server's first line, so the variable is set
        // after it.
        Environment.SetEnvironmentVariable("RECRUITMATE_SERVER", "http://127.0.0.1:" + Port);
    }

    /// <summary>
    /// CallerFilePath fills source with this test file's compile-time path; two GetDirectoryName
    /// calls climb from tests/ClientFormTests.cs to the root that holds stubs/.
    /// </summary>
    public void Start(int port, [CallerFilePath] string source = "")
    {
        string stub = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source)), "stubs", "license_server.py");
        // Paths are quoted so a temp folder with spaces stays one argument.
        var psi = new ProcessStartInfo("python3", "\"" + stub + "\" --port " + port + " --telemetry \"" + TelemetryFile + "\" --addon \"" + Path.Combine(Root, "addon") + "\" --client \"" + Path.Combine(Root, "client.exe") + "\" --client-version 1.0.0 --min-client-version 1.0.5")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        process = Process.Start(psi);
        // The handler is attached before BeginErrorReadLine so no early line is missed; a null
        // Data marks the end of the stream.
        process.ErrorDataReceived += (s, e) => { lock (Requests) if (e.Data != null) Requests.Add(e.Data); };
        process.BeginErrorReadLine();
        // Blocks until the server prints "listening on <url>"; if it exits first, ReadLine returns
        // null and the Replace call throws.
        Port = new Uri(process.StandardOutput.ReadLine().Replace("listening on ", "")).Port;
    }

    public void Stop()
    {
        process.Kill();
        // Waiting for exit keeps a restart on the same port from overlapping the killed process.
        process.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
    }
}

public class ClientFormTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// 64-character table passed as the alphabet argument to VerifyPackageBytes and
    /// CustomBase64Decode.
    /// </summary>
    const string Alphabet = "vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z";
    readonly StandInServer server;

    public ClientFormTests(StandInServer server)
    {
        this.server = server;
    }

    static object Call(ClientForm form, string name, params object[] args)
    {
        // The first non-public instance method whose name and parameter count match is used, so
        // same-arity overloads are not told apart.
        MethodInfo method = typeof(ClientForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(form, args); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

    static FieldInfo Field(string name)
    {
        // Returns null for an unknown name, and the caller's GetValue or SetValue then throws.
        return typeof(ClientForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
    }

    static string Status(ClientForm form)
    {
        return ((Label)Field("statusLabel").GetValue(form)).Text;
    }

    string GameDir()
    {
        // Each call makes a new folder with _retail_/Interface/AddOns already present; RecruitMate
        // inside it is not created.
        string game = Path.Combine(server.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "_retail_", "Interface", "AddOns"));
        return game;
    }

    string AddonDir()
    {
        return Path.Combine(GameDir(), "_retail_", "Interface", "AddOns", "RecruitMate");
    }

    // The fields a granted licence sets, as the test's own call, and a folder confirmed as SelectAddonDirectory confirms it.
    static ClientForm Granted(string addon)
    {
        var form = new ClientForm();
        // Carries every key that ApplyLicenseData needs; the first test shows that a dictionary
        // with only "license" is refused.
        Call(form, "ApplyLicenseData", "TEST-KEY", new Dictionary<string, object> {
            { "license", new Dictionary<string, object>() }, { "serverTime", 1L }, { "heartbeatSeq", 1L }, { "heartbeatExpiresAt", 2L }, { "authSignature", "sig" } });
        Field("verified").SetValue(form, true);
        Field("currentAddonDir").SetValue(form, addon);
        // Granted(null) gives a licensed form whose folder is not confirmed.
        Field("directoryConfirmed").SetValue(form, addon != null);
        return form;
    }

    ClientForm Installed(out string addon)
    {
        addon = AddonDir();
        var form = Granted(addon);
        // Runs a real install into a fresh folder, so AuthState.lua exists for the heartbeat and
        // close tests.
        Call(form, "StartPluginInstall");
        return form;
    }

    static string AuthState(string addon)
    {
        return File.ReadAllText(Path.Combine(addon, "AuthState.lua"));
    }

    [Fact]
    public void Login_is_refused_by_the_server_and_an_incomplete_grant_is_refused()
    {
        var form = new ClientForm();
        var refused = Assert.Throws<WebException>(() => Call(form, "VerifyLicense", "ANY-KEY"));
        // The server answers 403 to this key, and HttpWebRequest surfaces it as a WebException
        // carrying the response.
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
        // Assert.Throws needs the exact type, which works here only because Call unwraps the
        // reflection wrapper.
        var incomplete = Assert.Throws<Exception>(() => Call(form, "ApplyLicenseData", "ANY-KEY", new Dictionary<string, object> { { "license", new Dictionary<string, object>() } }));
        Assert.Contains("服务端授权响应不完整", incomplete.Message);
    }

    [Fact]
    public void Client_update_check_keeps_running_when_the_server_version_is_not_newer_or_the_new_client_has_no_hash()
    {
        var form = new ClientForm();
        // The first check runs against the real server, which is started with --client-version
        // 1.0.0: it returns false, the form stays unclosable and the status is unchanged.
        Assert.False((bool)Call(form, "CheckClientUpdateAndRestart"));
        Assert.False((bool)Field("allowClose").GetValue(form));
        Assert.Equal("等待登录", Status(form));
        // An HttpListener takes over the freed port: the update check reports version 9.0.0, and
        // every other path returns "client".
        server.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + server.Port + "/");
        listener.Start();
        new Thread(() =>
        {
            try
            {
                // Ends when listener.Stop makes GetContext throw, which is swallowed; IsBackground
                // keeps the thread from holding the test process open.
                while (true)
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/api/update/check" ? "{\"clientVersion\":\"9.0.0\"}" : "client");
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        // This WinForms timer ticks while a modal dialog pumps messages and answers OK to any open
        // form other than ClientForm.
        var answer = new System.Windows.Forms.Timer { Interval = 200 };
        answer.Tick += (s, e) => { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => !(f is ClientForm)).ToList()) open.DialogResult = DialogResult.OK; };
        answer.Start();
        try { Call(form, "CheckClientUpdateAndRestart"); }
        finally { answer.Stop(); listener.Stop(); server.Start(server.Port); }
        Assert.Contains("hash", Status(form));
        // A rejected update leaves no updates folder under configDir.
        Assert.False(Directory.Exists(Path.Combine((string)Field("configDir").GetValue(form), "updates")));
    }

    [Fact]
    public void Addon_folder_is_resolved_from_a_game_folder_an_addon_folder_or_refused()
    {
        var form = new ClientForm();
        string game = GameDir();
        Assert.Equal(Path.Combine(game, "_retail_", "Interface", "AddOns", "RecruitMate"), Call(form, "ResolveSelectedAddonDir", game));
        string own = Path.Combine(server.Root, "addon");
        // The fixture's addon folder, which contains RecruitMate.toc, is returned unchanged.
        Assert.Equal(own, Call(form, "ResolveSelectedAddonDir", own));
        Assert.Null(Call(form, "ResolveSelectedAddonDir", Path.Combine(game, "Missing")));
    }

    [Fact]
    public void Start_plugin_installs_the_server_package_and_writes_the_auth_state()
    {
        string addon;
        var form = Installed(out addon);
        // The status text is the assertion message, so a failed install shows why.
        Assert.True(File.Exists(Path.Combine(addon, "Locales", "zhCN.lua")), Status(form));
        Assert.Contains("valid = true", AuthState(addon));
        var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText((string)Field("configPath").GetValue(form)));
        Assert.Equal(addon, config["addonDir"]);
    }

    [Fact]
    public void Start_plugin_installs_nothing_when_not_logged_in_or_the_folder_is_not_confirmed()
    {
        string addon = AddonDir();
        var anonymous = new ClientForm();
        Field("currentAddonDir").SetValue(anonymous, addon);
        Field("directoryConfirmed").SetValue(anonymous, true);
        Call(anonymous, "StartPluginInstall");
        // A confirmed folder without a licence stops at the login message.
        Assert.Equal("请先登录 CDKEY。", Status(anonymous));
        var unconfirmed = Granted(null);
        Field("currentAddonDir").SetValue(unconfirmed, addon);
        Call(unconfirmed, "StartPluginInstall");
        Assert.Contains("选择目录", Status(unconfirmed));
        // Neither refused call creates the addon folder.
        Assert.False(Directory.Exists(addon));
    }

    [Fact]
    public void Heartbeat_refused_by_the_server_stops_and_writes_an_invalid_auth_state()
    {
        string addon;
        var form = Installed(out addon);
        // The server refuses this heartbeat: the timer stops, installed clears and the auth file
        // is rewritten as invalid.
        Call(form, "HeartbeatTick");
        Assert.False(((System.Windows.Forms.Timer)Field("heartbeatTimer").GetValue(form)).Enabled);
        Assert.False((bool)Field("installed").GetValue(form));
        Assert.Contains("valid = false", AuthState(addon));
    }

    [Fact]
    public void Heartbeat_with_no_server_answering_writes_an_invalid_auth_state_only_at_the_third_failure()
    {
        string addon;
        var form = Installed(out addon);
        server.Stop();
        try
        {
            // With nothing listening, the first two failures leave the auth state valid and the
            // third writes it invalid.
            Call(form, "HeartbeatTick");
            Call(form, "HeartbeatTick");
            Assert.Contains("valid = true", AuthState(addon));
            Call(form, "HeartbeatTick");
            Assert.Contains("valid = false", AuthState(addon));
        }
        finally
        {
            server.Start(server.Port);
        }
    }

    [Fact]
    public void Usage_events_are_read_from_saved_variables_and_uploaded()
    {
        string addon = AddonDir();
        // Three ".." steps go from RecruitMate to AddOns, Interface and then _retail_, so this is
        // _retail_/WTF/Account/ACCOUNT/SavedVariables.
        string saved = Path.Combine(addon, "..", "..", "..", "WTF", "Account", "ACCOUNT", "SavedVariables");
        Directory.CreateDirectory(saved);
        // The first queue entry has every field and uses the Lua escapes \" and \n plus %7C;
        // "v1|8|broken" has too few fields, so only the first is uploaded.
        File.WriteAllText(Path.Combine(saved, "RaldeTixRecruitDB.lua"), "RaldeTixRecruitDB = {\n[\"telemetryQueue\"] = {\n"
            + "\"v1|7|1700000000|invite|Ana|Realm|Horde|MAGE|70|Bob|say \\\"hi\\\"\\nnow%7Cbye|x|ok\",\n\"v1|8|broken\",\n},\n}\n");
        var form = Granted(addon);
        Call(form, "TryUploadTelemetry");
        var events = File.ReadAllLines(server.TelemetryFile).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        Assert.Single(events);
        Assert.Equal("say \"hi\"\nnow|bye", events[0]["message"]);
        // JavaScriptSerializer yields an int, so the level was sent as the number 70, not as text.
        Assert.Equal(70, events[0]["level"]);
    }

    [Fact]
    public void Closing_hides_to_tray_and_exit_logs_out_and_writes_an_invalid_auth_state()
    {
        string addon;
        var form = Installed(out addon);
        // While allowClose is false, closing only hides the form: it is not disposed and the auth
        // state stays valid.
        form.Close();
        Assert.False(form.IsDisposed);
        Assert.Contains("valid = true", AuthState(addon));
        Field("allowClose").SetValue(form, true);
        form.Close();
        Assert.Contains("valid = false", AuthState(addon));
        // Polls for up to 50 × 100 ms = 5 s until the server has logged the logout request.
        for (int i = 0; i < 50 && !server.Requests.ToArray().Any(r => r.Contains("POST /api/license/logout")); i++) Thread.Sleep(100);
        Assert.Contains(server.Requests.ToArray(), r => r.Contains("POST /api/license/logout"));
        var notInstalled = Granted(AddonDir());
        // A shown form that has not installed anything is disposed when closed with allowClose
        // set.
        notInstalled.Show();
        Field("allowClose").SetValue(notInstalled, true);
        notInstalled.Close();
        Assert.True(notInstalled.IsDisposed);
    }

    [Fact]
    public void Package_with_a_wrong_hash_signature_path_or_character_is_refused()
    {
        var form = new ClientForm();
        byte[] bytes = { 1, 2, 3 };
        // The correct hash lets the second call pass the hash check and fail on the signature; the
        // first call uses 64 '0' characters, which do not match.
        string hash = (string)Call(form, "Sha256Hex", bytes);
        Assert.Contains("hash", Assert.Throws<Exception>(() => Call(form, "VerifyPackageBytes", bytes, new string('0', 64), "00000000", Alphabet)).Message);
        Assert.Contains("签名", Assert.Throws<Exception>(() => Call(form, "VerifyPackageBytes", bytes, hash, "00000000", Alphabet)).Message);
        string zip = Path.Combine(server.Root, Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../outside.lua").Open())) writer.Write("x");
        string dest = Path.Combine(server.Root, "extract");
        Directory.CreateDirectory(dest);
        Assert.Throws<Exception>(() => Call(form, "ExtractZipOverwrite", zip, dest));
        Assert.False(File.Exists(Path.Combine(server.Root, "outside.lua")));
        // '!' is not in Alphabet, so decoding "vp!D" throws.
        Assert.Throws<Exception>(() => Call(form, "CustomBase64Decode", "vp!D", Alphabet, '~'));
    }
}
