/*
 * Runs a tray-resident licensing client. When the form is first shown it asks for a CDKEY and
 * posts it, with a hashed machine fingerprint, to the license server. Only a complete response
 * unlocks the panel for choosing an addon folder and installing the package. Installation prefers
 * a server-hosted package, checks its SHA-256 and a derived signature, and otherwise uses the
 * embedded package text; it unpacks through temp folders into the chosen directory. After
 * installing, a 15-second timer heartbeats the server and rewrites AuthState.lua in the addon
 * folder from each response. At most once a minute it also uploads queued telemetry rows read from
 * the game's saved-variables files. Shared instance fields carry the key, machine id, session id
 * and server timestamps between these steps. Closing logs out and writes an invalid state file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public class ClientForm : Form
{
    /// <summary>
    /// Sent as "version" in the verify request; ClientVersion is the value compared against the
    /// server's update information.
    /// </summary>
    const string AddonVersion = "0.2.18";
    const string ClientVersion = "1.0.5";
    /// <summary>
    /// Every request path, which starts with "/", is appended to this base directly, so
    /// server-supplied update URLs are treated as relative paths too. The environment variable
    /// overrides the built-in default.
    /// </summary>
    static readonly string LicenseServerUrl = Environment.GetEnvironmentVariable("RECRUITMATE_SERVER") ?? "http://203.0.113.10:8787";
    /// <summary>
    /// The timer fires every 15000 ms, so the default of three transient failures spans about 45
    /// seconds of lost contact.
    /// </summary>
    const int HeartbeatIntervalMs = 15000;
    /// <summary>
    /// From this many consecutive non-rejection failures onward, the state file is switched to its
    /// invalid form, while the timer keeps retrying.
    /// </summary>
    const int MaxTransientHeartbeatFailures = 3;
    readonly JavaScriptSerializer js = new JavaScriptSerializer();
    readonly string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RecruitMateUpdater");
    /// <summary>
    /// Built separately from configDir, so both must keep naming the same folder for
    /// SaveClientConfig's CreateDirectory to cover this file.
    /// </summary>
    readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RecruitMateUpdater", "client.json");
    readonly NotifyIcon tray = new NotifyIcon();
    readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
    readonly ToolStripMenuItem trayInfo = new ToolStripMenuItem();
    readonly Timer heartbeatTimer = new Timer();
    readonly Label titleLabel = new Label();
    readonly Label infoLabel = new Label();
    readonly Label statusLabel = new Label();
    readonly Label pathLabel = new Label();
    readonly Button selectDirButton = new Button();
    readonly Button startButton = new Button();
    readonly Button hideButton = new Button();
    readonly Button exitButton = new Button();
    /// <summary>
    /// The current* values drive this session, while the cached* values are what LoadClientConfig
    /// and SaveClientConfig persist in client.json.
    /// </summary>
    string currentAddonDir = "";
    string currentCdkey = "";
    string cachedCdkey = "";
    string cachedAddonDir = "";
    string currentMachineId = "";
    /// <summary>
    /// Generated once per process as 32 hex characters ("N" format). It is sent with verify,
    /// heartbeat, telemetry and logout requests and written into AuthState.lua.
    /// </summary>
    string currentSessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// These fields hold Unix seconds and are filled by ApplyLicenseData from each verify or
    /// heartbeat response.
    /// </summary>
    long currentExpiresAt = 0;
    long currentSessionExpiresAt = 0;
    long currentServerTime = 0;
    long currentHeartbeatSeq = 0;
    long currentHeartbeatExpiresAt = 0;
    string currentAuthSignature = "";
    /// <summary>
    /// verified gates the tray actions, installed gates heartbeat ticks, and directoryConfirmed
    /// must be set by a successful folder pick before installing.
    /// </summary>
    bool verified = false;
    bool installed = false;
    bool directoryConfirmed = false;
    /// <summary>
    /// heartbeatOffline selects the tray's disconnected text, and heartbeatFailCount counts
    /// consecutive transient failures until a successful heartbeat resets it.
    /// </summary>
    bool heartbeatOffline = false;
    int heartbeatFailCount = 0;
    /// <summary>
    /// MinValue makes the first telemetry attempt pass the 60-second throttle immediately.
    /// </summary>
    DateTime lastTelemetryUpload = DateTime.MinValue;
    /// <summary>
    /// allowClose tells OnClosing that a close is a real exit and not a request to hide to the
    /// tray.
    /// </summary>
    bool allowClose = false;
    bool startupFlowStarted = false;

    public ClientForm()
    {
        Text="招募合集插件 - 授权客户端";
        Width=560;Height=330;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Microsoft YaHei UI", 9F);
        // The window starts fully transparent and out of the taskbar, so only the login dialog is
        // visible until ShowPanel sets Opacity back to 1.
        Opacity=0;ShowInTaskbar=false;Icon=AppIcon();FormClosing+=OnClosing;
        // BeginInvoke runs the login flow from the message loop after the Shown handler returns.
        // The flag, set inside StartupLoginFlow, keeps a second Shown from prompting again.
        Shown+=delegate{if(!startupFlowStarted){BeginInvoke((Action)StartupLoginFlow);}};
        heartbeatTimer.Interval=HeartbeatIntervalMs;
        heartbeatTimer.Tick+=delegate{HeartbeatTick();};
        BuildPanel();
        BuildTray();
        this.Hide();
    }
    /// <summary>
    /// Sets first positions and wires every click handler. ApplyPanelLayout then overrides all
    /// geometry and fonts, and because it adds no handlers, calling it again would not double any
    /// actions.
    /// </summary>
    void BuildPanel()
    {
        titleLabel.Text = "招募合集插件控制台";
        titleLabel.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
        titleLabel.Left=18;titleLabel.Top=18;titleLabel.Width=500;titleLabel.Height=30;
        infoLabel.Left=20;infoLabel.Top=60;infoLabel.Width=500;infoLabel.Height=128;
        statusLabel.Left=20;statusLabel.Top=194;statusLabel.Width=500;statusLabel.Height=24;statusLabel.ForeColor=Color.DarkGoldenrod;
        statusLabel.Text = "等待登录";
        pathLabel.Left=20;pathLabel.Top=214;pathLabel.Width=500;pathLabel.Height=24;pathLabel.ForeColor=Color.DimGray;
        pathLabel.Text = "插件目录：未选择";
        selectDirButton.Text="选择目录";selectDirButton.Left=24;selectDirButton.Top=230;selectDirButton.Width=80;selectDirButton.Height=34;selectDirButton.Click+=delegate{SelectAddonDirectory();};
        startButton.Text="启动插件";startButton.Left=120;startButton.Top=230;startButton.Width=105;startButton.Height=34;startButton.Click+=delegate{StartPluginInstall();};
        hideButton.Text="关闭到任务栏";hideButton.Left=240;hideButton.Top=230;hideButton.Width=120;hideButton.Height=34;hideButton.Click+=delegate{HideToTray();};
        // allowClose must be set before Close, or OnClosing would cancel the close and hide the
        // window instead.
        exitButton.Text="退出";exitButton.Left=375;exitButton.Top=230;exitButton.Width=80;exitButton.Height=34;exitButton.Click+=delegate{allowClose=true;Close();};
        Controls.Add(titleLabel);Controls.Add(infoLabel);Controls.Add(statusLabel);Controls.Add(pathLabel);Controls.Add(selectDirButton);Controls.Add(startButton);Controls.Add(hideButton);Controls.Add(exitButton);
        ApplyPanelLayout();
    }
    /// <summary>
    /// Fixes the final 620x350 client area. The four buttons sit in one row at top 288 with
    /// 21-pixel gaps: 24+105 ends at 129 before 150, 150+105 ends at 255 before 276, and 276+125
    /// ends at 401 before 422.
    /// </summary>
    void ApplyPanelLayout()
    {
        Font = new Font("Microsoft YaHei UI", 9F);
        ClientSize = new Size(620, 350);
        Text = "招募合集插件 - 授权客户端";

        titleLabel.Text = "招募合集插件控制台";
        titleLabel.Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold);
        titleLabel.Left = 22;
        titleLabel.Top = 18;
        titleLabel.Width = 560;
        titleLabel.Height = 34;

        infoLabel.Font = new Font("Microsoft YaHei UI", 9F);
        infoLabel.Left = 24;
        infoLabel.Top = 62;
        infoLabel.Width = 560;
        infoLabel.Height = 150;

        statusLabel.Font = new Font("Microsoft YaHei UI", 9F);
        statusLabel.Left = 24;
        statusLabel.Top = 220;
        statusLabel.Width = 560;
        statusLabel.Height = 24;
        statusLabel.Text = "等待登录";

        pathLabel.Font = new Font("Microsoft YaHei UI", 8.5F);
        pathLabel.Left = 24;
        pathLabel.Top = 247;
        pathLabel.Width = 560;
        pathLabel.Height = 24;
        // AutoEllipsis trims long paths visually on top of the 96-character cut made in
        // SetPathStatus.
        pathLabel.AutoEllipsis = true;
        pathLabel.Text = "插件目录：未选择";

        Button[] buttons = new Button[] { selectDirButton, startButton, hideButton, exitButton };
        foreach (Button button in buttons)
        {
            button.Font = new Font("Microsoft YaHei UI", 9F);
        }

        selectDirButton.Text = "选择目录";
        selectDirButton.Left = 24;
        selectDirButton.Top = 288;
        selectDirButton.Width = 105;
        selectDirButton.Height = 36;

        startButton.Text = "启动插件";
        startButton.Left = 150;
        startButton.Top = 288;
        startButton.Width = 105;
        startButton.Height = 36;

        hideButton.Text = "关闭到任务栏";
        hideButton.Left = 276;
        hideButton.Top = 288;
        hideButton.Width = 125;
        hideButton.Height = 36;

        exitButton.Text = "退出";
        exitButton.Left = 422;
        exitButton.Top = 288;
        exitButton.Width = 105;
        exitButton.Height = 36;
    }
    /// <summary>
    /// Showing the panel and starting the install from the tray do nothing until verified is true;
    /// only Exit works before login. The disabled first item serves as a read-only status line
    /// refreshed by RefreshTrayText.
    /// </summary>
    void BuildTray()
    {
        tray.Icon=AppIcon();tray.Visible=true;tray.Text="招募合集插件";
        tray.DoubleClick+=delegate{if(verified) ShowPanel();};
        trayInfo.Enabled=false;
        trayMenu.Items.Add(trayInfo);
        trayMenu.Items.Add("显示面板",null,delegate{if(verified) ShowPanel();});
        trayMenu.Items.Add("启动插件",null,delegate{if(verified) StartPluginInstall();});
        trayMenu.Items.Add("退出",null,delegate{allowClose=true;Close();});
        tray.ContextMenuStrip=trayMenu;
        RefreshTrayText();
    }
    /// <summary>
    /// The loop body runs at most once. An empty or cancelled prompt breaks out and closes the app,
    /// and every path through the try returns. Order matters: verify, then ApplyLicenseData (which
    /// throws on an incomplete reply), then the client update check, which may end the process;
    /// only after that is verified set and the panel shown.
    /// </summary>
    void StartupLoginFlow()
    {
        startupFlowStarted = true;
        LoadClientConfig();
        while(true)
        {
            // The prompt is prefilled with the key loaded from client.json.
            string key = PromptCdkey(cachedCdkey);
            if(String.IsNullOrWhiteSpace(key)) break;
            try
            {
                var data = VerifyLicense(key.Trim());
                ApplyLicenseData(key.Trim(), data);
                // True means the app is closing, either for a downloaded update or a refused
                // forced update, so the panel must not be shown.
                if(CheckClientUpdateAndRestart())
                {
                    return;
                }
                verified=true;
                cachedCdkey=currentCdkey;
                // Reset on every login, so even a restored cached folder must be confirmed again
                // through the folder dialog before installing.
                directoryConfirmed=false;
                if(!String.IsNullOrEmpty(cachedAddonDir))
                {
                    // A cached folder that no longer resolves is cleared here, and the cleared
                    // value is persisted by the SaveClientConfig call below.
                    string restored=ResolveSelectedAddonDir(cachedAddonDir);
                    if(restored!=null)
                    {
                        currentAddonDir=restored;
                        SetPathStatus(restored);
                    }
                    else
                    {
                        cachedAddonDir="";
                        currentAddonDir="";
                        SetPathStatus("");
                    }
                }
                else
                {
                    currentAddonDir="";
                    SetPathStatus("");
                }
                SaveClientConfig();
                RefreshInfoPanel();
                SetStatus("授权校验成功，请先点击“选择目录”确认插件安装位置。", false);
                RefreshTrayText();
                ShowPanel();
            }
            catch (WebException)
            {
                MessageBox.Show("操作失败，请检查 CDKEY 或服务器状态。","招募合集插件");
                allowClose=true;Close();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"招募合集插件");
                allowClose=true;Close();
            }
            return;
        }
        allowClose=true;
        Close();
    }
    /// <summary>
    /// Returns the typed text only on OK, and an empty string otherwise, which the caller treats as
    /// cancel. AcceptButton and CancelButton map Enter and Escape to the two buttons.
    /// </summary>
    string PromptCdkey(string oldValue)
    {
        using(Form f=new Form())
        using(TextBox t=new TextBox())
        using(Button ok=new Button())
        using(Button cancel=new Button())
        using(Label l=new Label())
        {
            f.Width=430;f.Height=155;f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;f.StartPosition=FormStartPosition.CenterScreen;
            f.Text = "招募合集插件登录";
            f.Icon=AppIcon();
            l.Text="请输入 CDKEY：";l.Left=16;l.Top=16;l.Width=360;
            t.Left=16;t.Top=42;t.Width=380;t.Text=oldValue;t.SelectAll();
            ok.Text="登录";ok.Left=220;ok.Top=78;ok.Width=80;ok.DialogResult=DialogResult.OK;
            cancel.Text="取消";cancel.Left=316;cancel.Top=78;cancel.Width=80;cancel.DialogResult=DialogResult.Cancel;
            f.Controls.Add(l);f.Controls.Add(t);f.Controls.Add(ok);f.Controls.Add(cancel);f.AcceptButton=ok;f.CancelButton=cancel;
            return f.ShowDialog()==DialogResult.OK ? t.Text : "";
        }
    }
    Dictionary<string,object> VerifyLicense(string cdkey)
    {
        string mid=MachineId();
        // GetResponse raises WebException for error status codes, so a rejected key never reaches
        // the assignments below and leaves the current* fields unchanged.
        var data=Post("/api/license/verify",new Dictionary<string,object>{{"cdkey",cdkey},{"machineId",mid},{"machineName",Environment.MachineName},{"sessionId",currentSessionId},{"version",AddonVersion}});
        currentCdkey=cdkey;currentMachineId=mid;
        return data;
    }
    /// <summary>
    /// Expects a "license" sub-object, and the dictionary indexer throws if it is missing. Expiry
    /// is read as "ExpiresAt" or "expiresAt", with 0 meaning no expiry. Fields are overwritten
    /// before the completeness check, so a rejected response still leaves its partial values
    /// behind.
    /// </summary>
    void ApplyLicenseData(string cdkey, Dictionary<string,object> data)
    {
        var license=(Dictionary<string,object>)data["license"];
        currentCdkey=cdkey;
        currentExpiresAt=license.ContainsKey("ExpiresAt") ? Convert.ToInt64(license["ExpiresAt"]) : (license.ContainsKey("expiresAt") ? Convert.ToInt64(license["expiresAt"]) : 0);
        currentSessionExpiresAt=data.ContainsKey("sessionExpiresAt") ? Convert.ToInt64(data["sessionExpiresAt"]) : 0;
        currentServerTime=data.ContainsKey("serverTime") ? Convert.ToInt64(data["serverTime"]) : 0;
        currentHeartbeatSeq=data.ContainsKey("heartbeatSeq") ? Convert.ToInt64(data["heartbeatSeq"]) : 0;
        currentHeartbeatExpiresAt=data.ContainsKey("heartbeatExpiresAt") ? Convert.ToInt64(data["heartbeatExpiresAt"]) : 0;
        currentAuthSignature=data.ContainsKey("authSignature") ? Convert.ToString(data["authSignature"]) : "";
        // All four heartbeat values must be present and positive. During heartbeats this plain
        // Exception lands in the transient-failure branch rather than the rejection branch.
        if(currentServerTime<=0||currentHeartbeatSeq<=0||currentHeartbeatExpiresAt<=0||String.IsNullOrEmpty(currentAuthSignature))
        {
            throw new Exception("服务端授权响应不完整，客户端已停止。");
        }
    }
    /// <summary>
    /// A missing file leaves both cached values as they were. A read or parse error clears both, so
    /// a corrupt client.json acts like a first run.
    /// </summary>
    void LoadClientConfig()
    {
        try
        {
            if(File.Exists(configPath))
            {
                var data=js.Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath,Encoding.UTF8));
                if(data!=null)
                {
                    cachedCdkey=data.ContainsKey("cdkey") ? Convert.ToString(data["cdkey"]) : "";
                    cachedAddonDir=data.ContainsKey("addonDir") ? Convert.ToString(data["addonDir"]) : "";
                }
            }
        }
        catch{cachedCdkey="";cachedAddonDir="";}
    }
    /// <summary>
    /// Writes the key, folder, save time in Unix seconds and server URL as BOM-less UTF-8, and
    /// ignores all failures.
    /// </summary>
    void SaveClientConfig()
    {
        try
        {
            Directory.CreateDirectory(configDir);
            var data=new Dictionary<string,object>{
                {"cdkey",cachedCdkey ?? ""},
                {"addonDir",cachedAddonDir ?? ""},
                {"savedAt",DateTimeOffset.UtcNow.ToUnixTimeSeconds()},
                {"server",LicenseServerUrl}
            };
            File.WriteAllText(configPath,js.Serialize(data),new UTF8Encoding(false));
        }
        catch{}
    }
    /// <summary>
    /// Every status message is also appended to client.log, and the tray text is refreshed. The
    /// error flag only picks the label colour.
    /// </summary>
    void SetStatus(string text,bool isError)
    {
        statusLabel.Text=text;
        statusLabel.ForeColor=isError?Color.Firebrick:Color.DarkGoldenrod;
        WriteClientLog(text);
        RefreshTrayText();
    }
    void SetPathStatus(string path)
    {
        string shown=String.IsNullOrEmpty(path) ? "插件目录：未选择" : "插件目录："+path;
        Text="招募合集插件 - 授权客户端";
        // The cut adds "...", so a 100-character line becomes 96 characters plus "...", 99 in
        // total.
        pathLabel.Text=shown.Length>96 ? shown.Substring(0,96)+"..." : shown;
        // An empty path shows the not-selected text in red, for example after a failed resolve.
        pathLabel.ForeColor=String.IsNullOrEmpty(path)?Color.Firebrick:Color.DimGray;
        WriteClientLog(shown);
    }
    /// <summary>
    /// The timestamp is local time. Failures are swallowed so logging can never abort the caller.
    /// </summary>
    void WriteClientLog(string text)
    {
        try
        {
            Directory.CreateDirectory(configDir);
            File.AppendAllText(Path.Combine(configDir,"client.log"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+text+"\r\n",new UTF8Encoding(false));
        }
        catch{}
    }
    void RefreshInfoPanel()
    {
        // An expiry of 0 is shown as permanent, while a session expiry of 0 is formatted as the
        // Unix epoch in local time.
        string exp=currentExpiresAt==0?"永久":FormatTime(currentExpiresAt);
        infoLabel.Text="授权校验成功。\r\n\r\n操作顺序：\r\n1. 点击“选择目录”，选择魔兽世界目录或 RecruitMate 插件目录。\r\n2. 确认下方显示的插件目录正确。\r\n3. 点击“启动插件”，客户端会下载更新并安装到该目录。\r\n4. 进入游戏后执行 /reload，并保持客户端在任务栏运行。\r\n\r\nCDKEY："+currentCdkey+"    到期："+exp+"    会话："+FormatTime(currentSessionExpiresAt);
    }
    /// <summary>
    /// The dialog starts at the current folder if it exists, otherwise at the cached one. The
    /// picked path is normalised by ResolveSelectedAddonDir, and only a resolvable choice sets
    /// directoryConfirmed and is saved.
    /// </summary>
    void SelectAddonDirectory()
    {
        using(FolderBrowserDialog dlg=new FolderBrowserDialog())
        {
            dlg.Description="请选择魔兽世界目录、AddOns 目录，或 RecruitMate 插件目录。";
            if(!String.IsNullOrEmpty(currentAddonDir) && Directory.Exists(currentAddonDir))
                dlg.SelectedPath=currentAddonDir;
            else if(!String.IsNullOrEmpty(cachedAddonDir) && Directory.Exists(cachedAddonDir))
                dlg.SelectedPath=cachedAddonDir;
            if(dlg.ShowDialog()==DialogResult.OK)
            {
                string selected=ResolveSelectedAddonDir(dlg.SelectedPath);
                if(selected==null)
                {
                    directoryConfirmed=false;
                    SetStatus("请选择有效目录：魔兽世界目录、AddOns 目录，或 RecruitMate 插件目录。",true);
                    SetPathStatus("");
                    return;
                }
                // The resolved folder may not exist yet, for example the addon folder under an
                // AddOns directory before the first install; InstallZipBytes creates it.
                currentAddonDir=selected;
                cachedAddonDir=selected;
                directoryConfirmed=true;
                SaveClientConfig();
                SetPathStatus(selected);
                SetStatus("已确认插件安装目录，点击“启动插件”开始安装。",false);
            }
        }
    }
    /// <summary>
    /// Requires a verified login and a confirmed folder. The folder is resolved again because it
    /// may have been removed since it was picked. On success the order is install, save config, set
    /// installed, write the state file, then start the timer. The finally block re-enables the
    /// button on every path, including the early returns.
    /// </summary>
    void StartPluginInstall()
    {
        try
        {
        if(!verified)throw new Exception("请先登录 CDKEY。");
        if(!directoryConfirmed)
        {
            SetStatus("请先点击“选择目录”，确认插件安装位置后再启动。",true);
            return;
        }
        startButton.Enabled=false;
        string addon=ResolveSelectedAddonDir(currentAddonDir);
        // A null result displays the not-selected text in red before the checks below run.
        SetPathStatus(addon);
        if(addon==null)
        {
            SetStatus("请先点击“选择目录”，确认插件安装位置。",true);
            directoryConfirmed=false;
            SetStatus("已选择的目录不可用，请重新点击“选择目录”。",true);
            return;
        }
        currentAddonDir=addon;
        SetStatus("准备写入插件目录："+addon,false);
        // Any exception from downloading, verifying or copying goes to the catch, leaving
        // installed false and the timer stopped.
        InstallBestPackage(addon);
        cachedAddonDir=addon;
        cachedCdkey=currentCdkey;
        SaveClientConfig();
        installed=true;
        // AuthLua throws if the verify data lacked heartbeat fields, which also lands in the
        // catch.
        WriteHeartbeat(true);
        heartbeatTimer.Start();
        RefreshTrayText();
        SetStatus("插件已安装并启用。保持客户端运行，然后进游戏 /reload。",false);
        ShowPanel();
        }
        catch(Exception ex)
        {
            SetStatus(ex.Message,true);
            ShowPanel();
        }
        finally
        {
            startButton.Enabled=true;
        }
    }
    /// <summary>
    /// Serialises the payload as UTF-8 JSON with a 6-second timeout. Error statuses surface as
    /// WebException from GetResponse, and the body is parsed into a dictionary.
    /// </summary>
    Dictionary<string,object> Post(string path,Dictionary<string,object> payload)
    {
        string json=js.Serialize(payload);
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(LicenseServerUrl+path);
        req.Method="POST";
        req.ContentType="application/json; charset=utf-8";
        req.Timeout=6000;
        byte[] bytes=Encoding.UTF8.GetBytes(json);
        req.ContentLength=bytes.Length;
        using(Stream rs=req.GetRequestStream()) rs.Write(bytes,0,bytes.Length);
        using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
        using(StreamReader sr=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))
        {
            string text=sr.ReadToEnd();
            return js.Deserialize<Dictionary<string,object>>(text);
        }
    }
    Dictionary<string,object> GetJson(string path)
    {
        string text=DownloadText(path);
        // A JSON "null" body becomes an empty dictionary, so callers can use ContainsKey without
        // null checks.
        return js.Deserialize<Dictionary<string,object>>(text) ?? new Dictionary<string,object>();
    }
    string DownloadText(string path)
    {
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(LicenseServerUrl+path);
        req.Method="GET";
        // Ten-second timeout for JSON and plugin text; binary downloads pass their own timeout.
        req.Timeout=10000;
        using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
        using(StreamReader sr=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))
        {
            return sr.ReadToEnd();
        }
    }
    byte[] DownloadBytes(string path,int timeoutMs)
    {
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(LicenseServerUrl+path);
        req.Method="GET";
        req.Timeout=timeoutMs;
        using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
        using(Stream s=resp.GetResponseStream())
        using(MemoryStream ms=new MemoryStream())
        {
            // The whole body is buffered in memory before returning.
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Returns true only when the app is shutting down. An update is offered when the server forces
    /// it or its version is newer. For example, 1.0.5 against "1.0.10" compares 5 &lt; 10 and is
    /// offered. A version that fails to parse counts as 0.0.0 and never triggers an unforced
    /// update. Any failure, including a hash mismatch, is caught, shown and returns false, so the
    /// current client keeps running.
    /// </summary>
    bool CheckClientUpdateAndRestart()
    {
        try
        {
            var data=GetJson("/api/update/check");
            string clientVersion=data.ContainsKey("clientVersion") ? Convert.ToString(data["clientVersion"]) : "";
            bool force=BoolValue(data,"forceClientUpdate");
            if(String.IsNullOrEmpty(clientVersion)) return false;
            if(!force && CompareVersion(ClientVersion,clientVersion)>=0) return false;
            string message="检测到客户端新版本："+clientVersion+"\r\n当前版本："+ClientVersion+"\r\n\r\n点击“确定”后，当前客户端会关闭，并自动打开新版客户端。";
            if(MessageBox.Show(message,"客户端热更新",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)
            {
                // Declining a forced update closes the app; declining an optional one simply
                // continues.
                if(force)
                {
                    MessageBox.Show("当前版本必须更新后才能继续使用。","客户端热更新");
                    allowClose=true;
                    Close();
                    return true;
                }
                return false;
            }
            string clientUrl=data.ContainsKey("clientUrl") ? Convert.ToString(data["clientUrl"]) : "/api/update/client";
            SetStatus("正在下载新版客户端。",false);
            byte[] newExe=DownloadBytes(clientUrl,60000);
            string clientHash=data.ContainsKey("clientSha256") ? Convert.ToString(data["clientSha256"]) : "";
            // An empty or missing server hash never matches the computed 64-character hex, so the
            // update stops.
            if(!String.Equals(Sha256Hex(newExe),clientHash,StringComparison.OrdinalIgnoreCase))
                throw new Exception("新版客户端 hash 校验失败，已停止更新。");
            string newDir=Path.Combine(configDir,"updates");
            Directory.CreateDirectory(newDir);
            string newPath=Path.Combine(newDir,"招募合集插件客户端_"+SafeFilePart(clientVersion)+".exe");
            File.WriteAllBytes(newPath,newExe);
            SetStatus("新版客户端已下载，正在重启。",false);
            MessageBox.Show("新版客户端已下载完成。\r\n当前客户端会关闭，然后自动打开新版客户端。","客户端热更新");
            // The replacement is started through a delayed helper process so this instance can
            // finish closing first.
            StartReplacementClient(newPath);
            allowClose=true;
            Close();
            Application.Exit();
            return true;
        }
        catch(Exception ex)
        {
            SetStatus("客户端热更新检查失败，继续使用当前版本："+ex.Message,true);
            return false;
        }
    }
    /// <summary>
    /// Missing keys, null values and unconvertible values all give false. For example, "true" gives
    /// true, while "yes" throws inside Convert and becomes false.
    /// </summary>
    bool BoolValue(Dictionary<string,object> data,string key)
    {
        try{return data.ContainsKey(key) && data[key]!=null && Convert.ToBoolean(data[key]);}
        catch{return false;}
    }
    /// <summary>
    /// Each character invalid in file names becomes '_', for example "1.0/6" becomes "1.0_6". An
    /// empty version becomes "new".
    /// </summary>
    string SafeFilePart(string text)
    {
        string s=String.IsNullOrEmpty(text) ? "new" : text;
        foreach(char c in Path.GetInvalidFileNameChars()) s=s.Replace(c,'_');
        return s;
    }
    void StartReplacementClient(string exePath)
    {
        // The path is wrapped in PowerShell single quotes with embedded quotes doubled. The
        // 2-second sleep gives the current process time to exit before the new exe starts.
        string cmd="Start-Sleep -Seconds 2; Start-Process -FilePath '"+exePath.Replace("'","''")+"'";
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(cmd));
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "+encoded);
        psi.CreateNoWindow=true;
        psi.WindowStyle=ProcessWindowStyle.Hidden;
        Process.Start(psi);
    }
    /// <summary>
    /// Reads the HTTP status and body on a best-effort basis. Known server error codes, 409/403/404
    /// statuses and connection failures all map to one fixed message. Anything else returns the raw
    /// body, or the exception message when there is no body.
    /// </summary>
    string FriendlyWebError(WebException ex)
    {
        string responseText="";
        HttpStatusCode status=0;
        try
        {
            var resp=ex.Response as HttpWebResponse;
            if(resp!=null) status=resp.StatusCode;
            if(ex.Response!=null)
            using(StreamReader sr=new StreamReader(ex.Response.GetResponseStream(),Encoding.UTF8)) responseText=sr.ReadToEnd();
        }
        catch{}
        string code="";
        try
        {
            if(!String.IsNullOrEmpty(responseText))
            {
                var data=js.Deserialize<Dictionary<string,object>>(responseText);
                if(data!=null && data.ContainsKey("error")) code=Convert.ToString(data["error"]);
            }
        }
        catch{}
        // The server's JSON error code is checked before the HTTP status.
        switch(code)
        {
            case "cdkey_not_found": return "请求失败，请检查服务器或授权状态。";
            case "cdkey_disabled": return "请求失败，请检查服务器或授权状态。";
            case "machine_mismatch": return "请求失败，请检查服务器或授权状态。";
            case "expired": return "请求失败，请检查服务器或授权状态。";
            case "already_online": return "请求失败，请检查服务器或授权状态。";
            case "session_rejected": return "请求失败，请检查服务器或授权状态。";
            case "ip_banned": return "请求失败，请检查服务器或授权状态。";
        }
        switch(status)
        {
            case HttpStatusCode.Conflict: return "请求失败，请检查服务器或授权状态。";
            case HttpStatusCode.Forbidden: return "请求失败，请检查服务器或授权状态。";
            case HttpStatusCode.NotFound: return "请求失败，请检查服务器或授权状态。";
        }
        // These cases carry no response at all, so only the exception status identifies them.
        if(ex.Status==WebExceptionStatus.ConnectFailure || ex.Status==WebExceptionStatus.Timeout || ex.Status==WebExceptionStatus.NameResolutionFailure)
            return "请求失败，请检查服务器或授权状态。";
        if(!String.IsNullOrEmpty(responseText)) return responseText;
        return ex.Message;
    }
    void HeartbeatTick()
    {
        // Stays a no-op until an install succeeds, and again after a rejection clears installed.
        if(!installed) return;
        if(ServerHeartbeat())
        {
            // Telemetry is only attempted after a successful heartbeat.
            TryUploadTelemetry();
        }
        RefreshTrayText();
    }
    /// <summary>
    /// Returns true only for a complete, valid response, which resets the failure count, clears
    /// offline mode and rewrites the valid state file. A 403/404/409 is final: the timer stops,
    /// installed is cleared and the invalid state is written, so only pressing the start button
    /// again resumes. Every other error is transient and leaves the timer running, so the next tick
    /// retries.
    /// </summary>
    bool ServerHeartbeat()
    {
        if(String.IsNullOrEmpty(currentCdkey)) return false;
        try
        {
            var data=Post("/api/license/heartbeat",new Dictionary<string,object>{{"cdkey",currentCdkey},{"machineId",currentMachineId},{"sessionId",currentSessionId}});
            // An incomplete response throws here and is handled by the last catch as a transient
            // failure.
            ApplyLicenseData(currentCdkey,data);
            heartbeatFailCount=0;
            if(heartbeatOffline)
            {
                heartbeatOffline=false;
                SetStatus("服务器连接已恢复，授权在线。",false);
            }
            WriteHeartbeat(true);
            return true;
        }
        catch(WebException ex)
        {
            if(IsHardHeartbeatFailure(ex))
            {
                heartbeatOffline=true;
                installed=false;
                heartbeatTimer.Stop();
                WriteHeartbeat(false);
                SetStatus("授权会话被服务器拒绝："+FriendlyWebError(ex),true);
                return false;
            }
            return HandleTransientHeartbeatFailure(FriendlyWebError(ex));
        }
        catch(Exception ex)
        {
            return HandleTransientHeartbeatFailure(ex.Message);
        }
    }
    /// <summary>
    /// The count only resets on success, so the third and each later consecutive failure rewrites
    /// the invalid state. For example, failures at 15, 30 and 45 seconds invalidate the file at 45,
    /// and a success at 60 writes a valid file again.
    /// </summary>
    bool HandleTransientHeartbeatFailure(string reason)
    {
        heartbeatFailCount++;
        heartbeatOffline=true;
        if(heartbeatFailCount>=MaxTransientHeartbeatFailures)
        {
            WriteHeartbeat(false);
            SetStatus("服务器连续无响应，授权已暂停，正在自动重连。原因："+reason,true);
        }
        else
        {
            SetStatus("服务器连接不稳定，正在重试（"+heartbeatFailCount+"/"+MaxTransientHeartbeatFailures+"）。",true);
        }
        RefreshTrayText();
        return false;
    }
    bool IsHardHeartbeatFailure(WebException ex)
    {
        HttpWebResponse resp=ex.Response as HttpWebResponse;
        // No response object (timeout, DNS or refused connection) is never a hard rejection.
        if(resp==null) return false;
        return resp.StatusCode==HttpStatusCode.Forbidden || resp.StatusCode==HttpStatusCode.NotFound || resp.StatusCode==HttpStatusCode.Conflict;
    }
    void TryUploadTelemetry()
    {
        // The timestamp is updated before the attempt, so a failed or empty upload also waits 60
        // seconds.
        if((DateTime.UtcNow-lastTelemetryUpload).TotalSeconds<60) return;
        lastTelemetryUpload=DateTime.UtcNow;
        try
        {
            // Queue files are not modified here, so the same rows are sent again each minute.
            // Their eventId hashes stay the same across uploads.
            var events=ReadTelemetryEvents();
            if(events.Count==0) return;
            Post("/api/telemetry/upload",new Dictionary<string,object>{
                {"cdkey",currentCdkey},
                {"machineId",currentMachineId},
                {"machineName",Environment.MachineName},
                {"sessionId",currentSessionId},
                {"events",events}
            });
            WriteClientLog("上传使用埋点："+events.Count);
        }
        catch(Exception ex)
        {
            WriteClientLog("上传使用埋点失败："+ex.Message);
        }
    }
    /// <summary>
    /// Each file's telemetryQueue table is located, and every quoted string inside it is treated as
    /// a candidate row. Unreadable files are skipped, rows that don't parse are dropped, and
    /// collection stops at 1000 events across all files.
    /// </summary>
    List<Dictionary<string,object>> ReadTelemetryEvents()
    {
        var result=new List<Dictionary<string,object>>();
        foreach(string file in FindTelemetrySavedVariableFiles())
        {
            string raw;
            try{raw=File.ReadAllText(file,Encoding.UTF8);}catch{continue;}
            string tableText=ExtractLuaTable(raw,"telemetryQueue");
            if(String.IsNullOrEmpty(tableText)) continue;
            foreach(string row in ExtractLuaStrings(tableText))
            {
                string decoded=LuaUnescape(row);
                var item=ParseTelemetryRow(decoded,file);
                if(item!=null) result.Add(item);
                if(result.Count>=1000) return result;
            }
        }
        return result;
    }
    /// <summary>
    /// Search roots come from the addon folder: the WTF folder beside its game product folder and
    /// the WTF folder one level up. Each root is searched recursively, and a failed search yields
    /// nothing for that root. Results are produced lazily.
    /// </summary>
    IEnumerable<string> FindTelemetrySavedVariableFiles()
    {
        var roots=new List<string>();
        string productDir=FindWowProductDir();
        if(!String.IsNullOrEmpty(productDir))
        {
            AddIfDir(roots,Path.Combine(productDir,"WTF"));
            var parent=Directory.GetParent(productDir);
            if(parent!=null) AddIfDir(roots,Path.Combine(parent.FullName,"WTF"));
        }
        foreach(string root in roots)
        {
            string[] files=new string[0];
            try{files=Directory.GetFiles(root,"RaldeTixRecruitDB.lua",SearchOption.AllDirectories);}catch{}
            foreach(var file in files) yield return file;
        }
    }
    /// <summary>
    /// Walks up to the nearest ancestor named Interface and returns its parent. For example,
    /// X\_retail_\Interface\AddOns\A gives X\_retail_. Without such an ancestor, or on error, it
    /// returns "".
    /// </summary>
    string FindWowProductDir()
    {
        if(String.IsNullOrEmpty(currentAddonDir)) return "";
        try
        {
            var dir=new DirectoryInfo(currentAddonDir);
            while(dir!=null)
            {
                if(String.Equals(dir.Name,"Interface",StringComparison.OrdinalIgnoreCase))
                    return dir.Parent==null?"":dir.Parent.FullName;
                dir=dir.Parent;
            }
        }
        catch{}
        return "";
    }
    /// <summary>
    /// Uses the first occurrence of the key, wherever it appears, and the first '{' after it.
    /// Braces are counted only outside double-quoted strings, where backslash escapes are honoured.
    /// For example, in telemetryQueue = { "a}", {} } the brace inside "a}" is ignored. Returns the
    /// text including both outer braces, or "" if either is missing or the braces never balance.
    /// </summary>
    string ExtractLuaTable(string raw,string key)
    {
        int index=raw.IndexOf(key,StringComparison.Ordinal);
        if(index<0) return "";
        int start=raw.IndexOf('{',index);
        if(start<0) return "";
        bool inString=false;
        bool escaped=false;
        int depth=0;
        for(int i=start;i<raw.Length;i++)
        {
            char ch=raw[i];
            if(inString)
            {
                if(escaped) escaped=false;
                else if(ch=='\\') escaped=true;
                else if(ch=='"') inString=false;
                // Characters inside strings, including escaped quotes, never change the depth.
                continue;
            }
            if(ch=='"'){inString=true;continue;}
            if(ch=='{'){depth++;continue;}
            if(ch=='}')
            {
                depth--;
                if(depth==0) return raw.Substring(start,i-start+1);
            }
        }
        return "";
    }
    /// <summary>
    /// Yields the inner text of every double-quoted string in order, keeping each escape as
    /// backslash plus character so LuaUnescape can decode it later. An unterminated last string is
    /// yielded up to the end of the text.
    /// </summary>
    IEnumerable<string> ExtractLuaStrings(string text)
    {
        int i=0;
        while(i<text.Length)
        {
            if(text[i]!='"'){i++;continue;}
            var sb=new StringBuilder();
            bool escaped=false;
            i++;
            for(;i<text.Length;i++)
            {
                char ch=text[i];
                if(escaped)
                {
                    sb.Append('\\').Append(ch);
                    escaped=false;
                    continue;
                }
                if(ch=='\\'){escaped=true;continue;}
                if(ch=='"') break;
                sb.Append(ch);
            }
            yield return sb.ToString();
            i++;
        }
    }
    /// <summary>
    /// Decodes \n, \r, \t, \" and \\, plus decimal escapes of up to three digits, so \065 becomes
    /// 'A'. Any other escaped character is kept without its backslash, and a lone trailing
    /// backslash is kept as is.
    /// </summary>
    string LuaUnescape(string value)
    {
        var sb=new StringBuilder(value.Length);
        for(int i=0;i<value.Length;i++)
        {
            char ch=value[i];
            if(ch!='\\' || i+1>=value.Length){sb.Append(ch);continue;}
            char next=value[++i];
            if(next=='n') sb.Append('\n');
            else if(next=='r') sb.Append('\r');
            else if(next=='t') sb.Append('\t');
            else if(next=='"' || next=='\\') sb.Append(next);
            else if(Char.IsDigit(next))
            {
                string digits=next.ToString();
                while(i+1<value.Length && digits.Length<3 && Char.IsDigit(value[i+1])) digits+=value[++i];
                int code;
                if(Int32.TryParse(digits,out code)) sb.Append((char)code);
            }
            else sb.Append(next);
        }
        return sb.ToString();
    }
    Dictionary<string,object> ParseTelemetryRow(string row,string sourceFile)
    {
        // A row needs at least 13 pipe-separated fields with "v1" first, or null is returned.
        // Fields 1, 2 and 8 are numeric and become 0 when unparsable.
        string[] p=row.Split('|');
        if(p.Length<13 || p[0]!="v1") return null;
        long seq=0,eventTime=0,level=0;
        Int64.TryParse(p[1],out seq);
        Int64.TryParse(p[2],out eventTime);
        Int64.TryParse(p[8],out level);
        // The id hashes the source file path together with the row, so it is stable across uploads
        // but differs for identical rows in different files.
        string id=Sha256Hex(Encoding.UTF8.GetBytes(sourceFile+"|"+row));
        return new Dictionary<string,object>{
            {"eventId",id},
            {"seq",seq},
            {"time",eventTime},
            {"action",TelemetryUnescape(p[3])},
            {"player",TelemetryUnescape(p[4])},
            {"realm",TelemetryUnescape(p[5])},
            {"faction",TelemetryUnescape(p[6])},
            {"class",TelemetryUnescape(p[7])},
            {"level",level},
            {"target",TelemetryUnescape(p[9])},
            {"message",TelemetryUnescape(p[10])},
            {"extra",TelemetryUnescape(p[11])},
            {"result",TelemetryUnescape(p[12])}
        };
    }
    string TelemetryUnescape(string value)
    {
        // "%25" is replaced last, so "%257C" ends as the literal "%7C" instead of turning into a
        // pipe.
        return (value ?? "").Replace("%0A","\n").Replace("%0D","\r").Replace("%09","\t").Replace("%7C","|").Replace("%25","%");
    }
    void ServerLogout()
    {
        if(String.IsNullOrEmpty(currentCdkey)) return;
        // Errors are ignored so closing always continues past the logout.
        try{Post("/api/license/logout",new Dictionary<string,object>{{"cdkey",currentCdkey},{"machineId",currentMachineId},{"sessionId",currentSessionId}});}catch{}
    }
    void InstallBestPackage(string addon)
    {
        // Any remote failure, including a hash or signature mismatch, leaves zipBytes null and
        // falls back to the embedded package. A failure of the embedded package propagates to
        // StartPluginInstall.
        byte[] zipBytes=null;
        try // try remote plugin package first, embedded package is fallback
        {
            SetStatus("正在检查服务器热更。",false);
            zipBytes=DownloadRemotePluginPackage();
            SetStatus("服务器热更包校验通过，正在安装。",false);
        }
        catch(Exception ex)
        {
            SetStatus("服务器热更不可用，使用内置包："+ex.Message,true);
        }
        if(zipBytes==null)
        {
            zipBytes=CustomBase64Decode(PackageData.GetText(),"vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z",'~');
            VerifyPackageBytes(zipBytes,"51b25bb28b0acab82049de87afc852213a53306da0e2ce1248ab60b1fa1621a3","c164125b","vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z");
        }
        InstallZipBytes(addon,zipBytes);
    }
    /// <summary>
    /// Requires the hash, signature and alphabet keys, and refuses when this client is older than
    /// minClientVersion. The raw text is saved to last_plugin.pkg before verification. The decoded
    /// bytes must pass VerifyPackageBytes using the server's alphabet.
    /// </summary>
    byte[] DownloadRemotePluginPackage()
    {
        var data=GetJson("/api/update/check");
        if(!data.ContainsKey("pluginSha256") || !data.ContainsKey("pluginSignature") || !data.ContainsKey("pluginAlphabet"))
            throw new Exception("服务端没有发布插件热更包。");
        string minClient=data.ContainsKey("minClientVersion") ? Convert.ToString(data["minClientVersion"]) : "";
        if(!String.IsNullOrEmpty(minClient) && CompareVersion(ClientVersion,minClient)<0)
            throw new Exception("客户端版本过低，请下载新版客户端。");
        string url=data.ContainsKey("pluginUrl") ? Convert.ToString(data["pluginUrl"]) : "/api/update/plugin";
        SetStatus("正在从服务器下载插件热更包。",false);
        string encoded=DownloadText(url);
        Directory.CreateDirectory(configDir);
        File.WriteAllText(Path.Combine(configDir,"last_plugin.pkg"),encoded,new UTF8Encoding(false));
        // Integer division rounds down, so 1500 characters report as 1 KB.
        SetStatus("已下载服务器热更包："+(encoded.Length/1024)+" KB，正在校验。",false);
        string alphabet=Convert.ToString(data["pluginAlphabet"]);
        // An empty pluginPadding string throws here, which the caller treats as a remote failure.
        char padding=data.ContainsKey("pluginPadding") ? Convert.ToString(data["pluginPadding"])[0] : '~';
        byte[] zipBytes=CustomBase64Decode(encoded,alphabet,padding);
        VerifyPackageBytes(zipBytes,Convert.ToString(data["pluginSha256"]),Convert.ToString(data["pluginSignature"]),alphabet);
        SetStatus("服务器热更包校验通过："+(zipBytes.Length/1024)+" KB。",false);
        return zipBytes;
    }
    /// <summary>
    /// Performs the same decode, verify and install sequence as the fallback branch of
    /// InstallBestPackage.
    /// </summary>
    void InstallEmbeddedPackage(string addon)
    {
        byte[] zipBytes=CustomBase64Decode(PackageData.GetText(),"vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z",'~');
        VerifyPackageBytes(zipBytes,"51b25bb28b0acab82049de87afc852213a53306da0e2ce1248ab60b1fa1621a3","c164125b","vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z");
        InstallZipBytes(addon,zipBytes);
    }
    /// <summary>
    /// The package is written to a uniquely named temp zip and extracted into a separate unique
    /// temp folder. Every file is then copied into the addon folder with the same relative path,
    /// overwriting existing files. Files already in the addon folder but absent from the package
    /// are left in place.
    /// </summary>
    void InstallZipBytes(string addon,byte[] zipBytes)
    {
        SetStatus("正在安装插件到目录："+addon,false);
        string zip=Path.Combine(Path.GetTempPath(),"RecruitMate_update_"+Guid.NewGuid().ToString("N")+".zip");
        string extract=Path.Combine(Path.GetTempPath(),"RecruitMate_update_"+Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(zip,zipBytes);
        Directory.CreateDirectory(extract);
        ExtractZipOverwrite(zip,extract);
        string[] files=Directory.GetFiles(extract,"*",SearchOption.AllDirectories);
        foreach(string f in files)
        {
            // Stripping the temp prefix gives the relative path: extract\sub\a.lua becomes
            // sub\a.lua and lands at addon\sub\a.lua.
            string rel=f.Substring(extract.Length).TrimStart(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            string dest=Path.Combine(addon,rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(f,dest,true);
            WriteClientLog("写入："+dest);
        }
        // Cleanup is best-effort, so leftover temp files never fail an install that already copied
        // its files.
        try{File.Delete(zip);Directory.Delete(extract,true);}catch{}
        SetPathStatus(addon);
    }
    /// <summary>
    /// The hash is checked first, then a signature derived from that hash and the alphabet. Both
    /// comparisons ignore case.
    /// </summary>
    void VerifyPackageBytes(byte[] zipBytes,string expectedHash,string expectedSignature,string alphabet)
    {
        string actualHash=Sha256Hex(zipBytes);
        if(!String.Equals(actualHash,expectedHash,StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("更新包 hash 校验失败，客户端已停止。");
        }
        string actualSignature=PackageSignature(actualHash,alphabet);
        if(!String.Equals(actualSignature,expectedSignature,StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("更新包签名校验失败，客户端已停止。");
        }
    }
    /// <summary>
    /// A 32-byte digest becomes 64 lowercase hex characters.
    /// </summary>
    string Sha256Hex(byte[] bytes)
    {
        using(SHA256 sha=SHA256.Create())
        {
            byte[] hash=sha.ComputeHash(bytes);
            StringBuilder sb=new StringBuilder(hash.Length*2);
            for(int i=0;i<hash.Length;i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }
    /// <summary>
    /// Starts from 2166136261 and, for each UTF-8 byte, adds the byte times 16777619 plus 97. Sums
    /// wrap modulo 2^32 in the default unchecked context. The result is formatted as 8 zero-padded
    /// lowercase hex digits.
    /// </summary>
    string PackageSignature(string hash,string alphabet)
    {
        string payload=hash+"|"+alphabet+"|RM_PACKAGE_2026_7B9E";
        uint h=2166136261;
        byte[] bytes=Encoding.UTF8.GetBytes(payload);
        for(int i=0;i<bytes.Length;i++)
        {
            h=h + bytes[i] * 16777619u + 97u;
        }
        return h.ToString("x8");
    }
    void ExtractZipOverwrite(string zipPath,string destDir)
    {
        using(ZipArchive archive=ZipFile.OpenRead(zipPath))
        {
            foreach(ZipArchiveEntry entry in archive.Entries)
            {
                // Each entry's full path must stay under the destination folder. For example, an
                // entry "../x" resolves outside it and aborts the whole extraction.
                string target=Path.GetFullPath(Path.Combine(destDir,entry.FullName));
                if(!target.StartsWith(Path.GetFullPath(destDir),StringComparison.OrdinalIgnoreCase))throw new Exception("请先登录 CDKEY。");
                // Entry names ending in a separator are directories; all other entries get their
                // parent folder created before extraction.
                if(entry.FullName.EndsWith("/")||entry.FullName.EndsWith("\\"))
                    Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target,true);
                }
            }
        }
    }
    byte[] CustomBase64Decode(string text)
    {
        return CustomBase64Decode(text,"vpDWhTJcFkeL6OjACzXnqa/5VPmSdNb7Ko8rxIi1tH9wGQuR04lfB+yM2sUgEY3Z",'~');
    }
    /// <summary>
    /// Whitespace is skipped, the padding character becomes '=', and any other character is
    /// replaced by the standard Base64 character at the same index. For example, a character at
    /// index 26 of the custom alphabet becomes 'a'. A character not in the alphabet throws, and the
    /// translated text is then decoded normally.
    /// </summary>
    byte[] CustomBase64Decode(string text,string alphabet,char padding)
    {
        string std="ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        StringBuilder sb=new StringBuilder(text.Length);
        foreach(char ch in text)
        {
            if(Char.IsWhiteSpace(ch))continue;
            if(ch==padding){sb.Append('=');continue;}
            int idx=alphabet.IndexOf(ch);
            if(idx<0)throw new Exception("请先登录 CDKEY。");
            sb.Append(std[idx]);
        }
        return Convert.FromBase64String(sb.ToString());
    }
    /// <summary>
    /// Unparsable strings compare as 0.0.0. Components are compared numerically, so "1.0.10" is
    /// newer than "1.0.5". Undefined components count as -1 in Version, so "1.0" sorts below
    /// "1.0.0".
    /// </summary>
    int CompareVersion(string a,string b)
    {
        Version va; Version vb;
        if(!Version.TryParse(a,out va)) va=new Version(0,0,0);
        if(!Version.TryParse(b,out vb)) vb=new Version(0,0,0);
        return va.CompareTo(vb);
    }
    /// <summary>
    /// Trailing separators are trimmed first. A missing path is accepted only if it names the addon
    /// folder and its parent exists. An existing path is tried with ResolveAddonDir, then as the
    /// addon folder itself or an AddOns folder. Otherwise the first existing Interface\AddOns under
    /// the root or under one of three game subfolders, in the listed order, receives the addon
    /// subfolder. Returns null when nothing matches.
    /// </summary>
    string ResolveSelectedAddonDir(string input)
    {
        if(String.IsNullOrWhiteSpace(input)) return null;
        string path=input.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        if(!Directory.Exists(path))
        {
            string parent=Path.GetDirectoryName(path);
            if(String.Equals(Path.GetFileName(path),"RecruitMate",StringComparison.OrdinalIgnoreCase)
               && !String.IsNullOrEmpty(parent)
               && Directory.Exists(parent))
            {
                // A not-yet-created addon folder is returned so the install can create it.
                return path;
            }
            return null;
        }
        string direct=ResolveAddonDir(path);
        if(direct!=null) return direct;
        string name=Path.GetFileName(path);
        if(String.Equals(name,"RecruitMate",StringComparison.OrdinalIgnoreCase))return path;
        if(String.Equals(name,"AddOns",StringComparison.OrdinalIgnoreCase))
            return Path.Combine(path,"RecruitMate");
        string[] candidates=new string[]{
            Path.Combine(path,"Interface","AddOns"),
            Path.Combine(path,"_classic_titan_","Interface","AddOns"),
            Path.Combine(path,"_classic_","Interface","AddOns"),
            Path.Combine(path,"_retail_","Interface","AddOns")
        };
        foreach(string c in candidates)
        {
            if(Directory.Exists(c))return Path.Combine(c,"RecruitMate");
        }
        return null;
    }
    /// <summary>
    /// Returns the folder that holds the addon's .toc file, checking the input first and then the
    /// four known layouts in order. Each call also sets a status line, so tree searches log one
    /// line per visited folder.
    /// </summary>
    string ResolveAddonDir(string input)
    {
        SetStatus("正在检查目录："+input,false);
        if(!Directory.Exists(input)) return null;
        if(File.Exists(Path.Combine(input,"RecruitMate.toc"))) return input;
        string[] candidates=new string[]{
            Path.Combine(input,"Interface","AddOns","RecruitMate"),
            Path.Combine(input,"_classic_titan_","Interface","AddOns","RecruitMate"),
            Path.Combine(input,"_classic_","Interface","AddOns","RecruitMate"),
            Path.Combine(input,"_retail_","Interface","AddOns","RecruitMate")
        };
        return candidates.FirstOrDefault(x=>File.Exists(Path.Combine(x,"RecruitMate.toc")));
    }
    /// <summary>
    /// Shallow checks run first on the executable's folder and all its ancestors, then the desktop,
    /// documents and both Program Files folders. After that, every ready non-CD drive is searched
    /// up to five levels deep. The first hit is displayed and returned.
    /// </summary>
    string AutoResolveAddonDir()
    {
        SetStatus("正在自动搜索魔兽世界插件目录。",false);
        var bases=new List<string>();
        string baseDir=AppDomain.CurrentDomain.BaseDirectory;
        AddParents(bases,baseDir);
        AddIfDir(bases,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        AddIfDir(bases,Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        AddIfDir(bases,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        AddIfDir(bases,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        foreach(string b in bases)
        {
            string found=ResolveAddonDir(b);
            if(found!=null)
            {
                SetPathStatus(found);
                return found;
            }
        }
        DriveInfo[] drives=DriveInfo.GetDrives();
        foreach(DriveInfo d in drives)
        {
            if(!d.IsReady || d.DriveType==DriveType.CDRom) continue;
            string shallow=FindAddonInTree(d.RootDirectory.FullName,5);
            if(shallow!=null)
            {
                SetPathStatus(shallow);
                return shallow;
            }
        }
        return null;
    }
    /// <summary>
    /// Adds the folder and every ancestor up to the root; for example, C:\a\b adds C:\a\b, C:\a and
    /// C:\.
    /// </summary>
    void AddParents(List<string> list,string path)
    {
        DirectoryInfo d=new DirectoryInfo(path);
        while(d!=null)
        {
            AddIfDir(list,d.FullName);
            d=d.Parent;
        }
    }
    /// <summary>
    /// Adds only existing folders not already listed, comparing case-insensitively; errors are
    /// ignored.
    /// </summary>
    void AddIfDir(List<string> list,string path)
    {
        try
        {
            if(!String.IsNullOrEmpty(path) && Directory.Exists(path) && !list.Contains(path,StringComparer.OrdinalIgnoreCase))
                list.Add(path);
        }
        catch{}
    }
    /// <summary>
    /// Depth-first search where maxDepth 5 covers the root plus five levels below it, skipping a
    /// few system folders by lowercase name. Each recursive call catches its own errors, so an
    /// unreadable folder ends only its own branch.
    /// </summary>
    string FindAddonInTree(string root,int maxDepth)
    {
        try
        {
            string found=ResolveAddonDir(root);
            if(found!=null) return found;
            if(maxDepth<=0) return null;
            string[] dirs=Directory.GetDirectories(root);
            foreach(string d in dirs)
            {
                string n=Path.GetFileName(d).ToLowerInvariant();
                if(n=="windows" || n=="$recycle.bin" || n=="system volume information" || n=="programdata") continue;
                string r=FindAddonInTree(d,maxDepth-1);
                if(r!=null) return r;
            }
        }
        catch{}
        return null;
    }
    void WriteHeartbeat(bool running)
    {
        // Without an existing addon folder nothing is written. Write errors and AuthLua's
        // exception propagate to the caller.
        if(String.IsNullOrEmpty(currentAddonDir) || !Directory.Exists(currentAddonDir)) return;
        string file=Path.Combine(currentAddonDir,"AuthState.lua");
        File.WriteAllText(file,AuthLua(currentCdkey,currentMachineId,currentExpiresAt,currentSessionExpiresAt,running),new UTF8Encoding(false));
        WriteClientLog("写入授权状态："+file);
    }
    /// <summary>
    /// A user close without allowClose becomes hide-to-tray. Any other close stops the timer, logs
    /// out, writes the invalid state file and removes the tray icon, so the icon doesn't stay
    /// visible after exit.
    /// </summary>
    void OnClosing(object sender,FormClosingEventArgs e)
    {
        if(!allowClose && e.CloseReason==CloseReason.UserClosing)
        {
            e.Cancel=true;
            HideToTray();
            return;
        }
        heartbeatTimer.Stop();
        ServerLogout();
        WriteHeartbeat(false);
        tray.Visible=false;
    }
    void ShowPanel(){Opacity=1;ShowInTaskbar=true;Show();WindowState=FormWindowState.Normal;Activate();}
    /// <summary>
    /// ShowBalloon only sets the status text and log line.
    /// </summary>
    void HideToTray(){Hide();ShowInTaskbar=false;ShowBalloon("客户端已在任务栏运行。");}
    /// <summary>
    /// Offline state takes priority over session expiry. NotifyIcon rejects tooltip text longer
    /// than 63 characters, so the tooltip is cut while the menu line keeps the full text.
    /// </summary>
    void RefreshTrayText()
    {
        string text=heartbeatOffline ? "连接中断，自动重连中" : (currentSessionExpiresAt>0?"会话到期："+FormatTime(currentSessionExpiresAt):"未授权");
        trayInfo.Text=text;
        tray.Text=text.Length>63?text.Substring(0,63):text;
    }
    void ShowBalloon(string text)
    {
        SetStatus(text,false);
    }
    Icon AppIcon()
    {
        // Falls back to the generic application icon when the executable's icon cannot be read.
        try{Icon active=Icon.ExtractAssociatedIcon(Application.ExecutablePath);if(active!=null)return active;}catch{}
        return SystemIcons.Application;
    }
    /// <summary>
    /// With running false it returns a fixed invalid table with zeros and empty strings. With
    /// running true, all four heartbeat values must be set or it throws. The session id, server
    /// time, sequence and signature come from fields, while the other values come from the
    /// parameters.
    /// </summary>
    string AuthLua(string key,string mid,long exp,long sessionExp,bool updaterRunning)
    {
        if(!updaterRunning)
        {
            return "RecruitMateAuth = {\r\n"
            +"    valid = false,\r\n"
            +"    updaterRunning = false,\r\n"
            +"    serverTime = 0,\r\n"
            +"    heartbeatSeq = 0,\r\n"
            +"    heartbeatExpiresAt = 0,\r\n"
            +"    cdkey = \"\",\r\n"
            +"    machineId = \"\",\r\n"
            +"    sessionId = \"\",\r\n"
            +"    expiresAt = 0,\r\n"
            +"    sessionExpiresAt = 0,\r\n"
            +"    authSignature = \"\",\r\n"
            +"    message = \"Updater closed or authorization failed.\",\r\n"
            +"}\r\n";
        }
        if(currentServerTime<=0||currentHeartbeatSeq<=0||currentHeartbeatExpiresAt<=0||String.IsNullOrEmpty(currentAuthSignature))
        {
            throw new Exception("请先登录 CDKEY。");
        }
        return "RecruitMateAuth = {\r\n    valid = true,\r\n    updaterRunning = "+(updaterRunning?"true":"false")+",\r\n    serverTime = "+currentServerTime+",\r\n    heartbeatSeq = "+currentHeartbeatSeq+",\r\n    heartbeatExpiresAt = "+currentHeartbeatExpiresAt+",\r\n    cdkey = \""+LuaEscape(key)+"\",\r\n    machineId = \""+LuaEscape(mid)+"\",\r\n    sessionId = \""+LuaEscape(currentSessionId)+"\",\r\n    expiresAt = "+exp+",\r\n    sessionExpiresAt = "+sessionExp+",\r\n    authSignature = \""+LuaEscape(currentAuthSignature)+"\",\r\n    message = \"License valid\",\r\n}\r\n";
    }
    /// <summary>
    /// Backslashes are escaped before quotes, so a"b becomes a\"b and each original backslash is
    /// doubled exactly once.
    /// </summary>
    string LuaEscape(string s){return (s ?? "").Replace("\\","\\\\").Replace("\"","\\\"");}
    /// <summary>
    /// Converts Unix seconds to local time with minute precision.
    /// </summary>
    string FormatTime(long t){return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("yyyy-MM-dd HH:mm");}
    string MachineId()
    {
        // Joins machine name, user name, CPU id and board serial with '|'. A failed WMI read
        // contributes an empty field, so an id still forms; signing in as another Windows user
        // changes it.
        string raw=Environment.MachineName+"|"+Environment.UserName+"|"+Wmi("Win32_Processor","ProcessorId")+"|"+Wmi("Win32_BaseBoard","SerialNumber");
        // The SHA-256 digest becomes 64 lowercase hex characters once the dashes are removed.
        using(SHA256 sha=SHA256.Create()){byte[] h=sha.ComputeHash(Encoding.UTF8.GetBytes(raw));return BitConverter.ToString(h).Replace("-","").ToLowerInvariant();}
    }
    string Wmi(string cls,string prop)
    {
        // Returns the property of the first instance found; no instances or any error gives "".
        try{using(ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT "+prop+" FROM "+cls))foreach(ManagementObject o in s.Get()) return Convert.ToString(o[prop]);}catch{}
        return "";
    }
}
