/*
 * Runs the main window. It keeps a per-account local talent database behind a software-account
 * sign-in, and it collects buyers from the Qianfan buyer square into that database. At start the
 * form stays invisible. On Shown it tries to resume a remembered session; if that fails it shows
 * the account dialog. Once the account lease is valid, RefreshLicenseUi calls
 * EnsureBusinessWorkspace, which opens the per-user database and builds the tabs. Account, upload
 * and dedup requests pass through Track, so `_cloudRequest` covers every one of them.
 * UpdateAccountAsync calls take turns through `_accountGate`. A one-second timer redraws the lease
 * countdown and renews status at most about every 50 seconds. Closing calls StopCloudUpload, then
 * holds the window open until a running collection or any tracked request has ended.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinFormsPanel = System.Windows.Forms.Panel;
using System.Security.Cryptography;
using DarenAssist.Core.Cloud;
using DarenAssist.Core.Collection;
using DarenAssist.Core.Data;
using DarenAssist.Core.Domain;
using DarenAssist.Core.Export;
using DarenAssist.Core.Import;
using WinFormsTimer = System.Windows.Forms.Timer;
using UploadContracts = ElnoTix.UploadContracts;

namespace DarenAssist.App;

/// <summary>小红书达人BD助手主窗体。</summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Plain payload of a remembered login, with format version 1, the user id and the token. It is
    /// serialized to JSON before being encrypted for the current Windows user.
    /// </summary>
    private sealed record StoredSession(int Version, long UserId, string Token);

    /// <summary>
    /// Fixed extra entropy handed to ProtectedData.Protect. Reading the file back needs the same
    /// bytes, or decryption fails and the remembered login is lost.
    /// </summary>
    private static readonly byte[] SessionEntropy = System.Text.Encoding.UTF8.GetBytes("VeltaVel.ElnoTixAssistant.SoftwareSession.v1");

    internal static readonly string AccountClientVersion = typeof(MainForm).Assembly.GetName().Version!.ToString(3);

    private static string RememberedSessionPath => System.IO.Path.Combine(AppStorage.Root, "software-session.bin");

    /// <summary>
    /// Persists the session so the next launch can skip the sign-in dialog. It does nothing in
    /// preview mode. Any failure is swallowed, because the current run is already signed in and
    /// doesn't need the file.
    /// </summary>
    private void RememberSession(SoftwareAccountSession session)
    {
        if (_safeSmoke) return;
        try
        {
            var envelope = JsonSerializer.SerializeToUtf8Bytes(new StoredSession(1, session.UserId, session.Token));
            // DataProtectionScope.CurrentUser binds the ciphertext to this Windows user, so the
            // file can't be decrypted under another account.
            var protectedBytes = ProtectedData.Protect(envelope, SessionEntropy, DataProtectionScope.CurrentUser);
            // Zeroes the plaintext JSON that holds the token once the encrypted copy exists.
            Array.Clear(envelope);
            Directory.CreateDirectory(AppStorage.Root);
            // The bytes go to a temporary file first and are then moved over the real path. A
            // crash mid-write therefore leaves the old file or none, never a truncated one.
            var temporary = RememberedSessionPath + ".tmp";
            File.WriteAllBytes(temporary, protectedBytes);
            File.Move(temporary, RememberedSessionPath, overwrite: true);
        }
        catch
        {
            // 记住登录失败不影响本次使用。
        }
    }

    /// <summary>
    /// Removes both the final file and any leftover temporary file. File.Delete is silent when a
    /// file is absent, so only I/O or permission errors can reach the filter, and those are
    /// ignored.
    /// </summary>
    private static void ForgetSession()
    {
        try
        {
            System.IO.File.Delete(RememberedSessionPath);
            System.IO.File.Delete(RememberedSessionPath + ".tmp");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns true only if a remembered session loads and a status refresh then grants valid
    /// access. It returns false straight away in preview, without a client, when a session already
    /// exists, or when nothing is remembered.
    /// </summary>
    private async Task<bool> TryResumeRememberedSessionAsync()
    {
        if (_safeSmoke || _accountClient is null || _accountSession is not null
            || LoadRememberedSession() is not { } remembered) return false;
        // 恢复登录最多等待 15 秒。
        _accountSession = remembered;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The refresh passes through Track and the account gate. The 15-second token is linked
            // there with `_accountStop`, so closing the form also ends the wait.
            await RefreshAccountAsync(timeout.Token);
        }
        catch (SoftwareAccountException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 means the stored token itself is rejected, so the file is deleted and the next
            // launch won't retry it.
            ForgetSession();
            _accountSession = null;
            return false;
        }
        catch
        {
            // Timeouts, network errors and other statuses keep the file on disk, so a later launch
            // can try the same session again. Only the in-memory state is reset.
            _accountSession = null;
            _accountStatus = null;
            _accountLease.Clear();
            return false;
        }
        // The refresh can succeed while the lease stays invalid, for example when the server
        // reports an expired subscription. State is then cleared and the caller shows the account
        // dialog.
        if (HasSoftwareAccess) return true;
        _accountSession = null; _accountStatus = null; _accountLease.Clear();
        return false;
    }

    /// <summary>
    /// Preview mode is read once. In preview no account client or remembered session is used, the
    /// schedule timer never starts, and collection methods return early.
    /// </summary>
    private readonly bool _safeSmoke = AppStorage.IsSafeSmoke;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _talentGrid = CreateGrid();
    private readonly DataGridView _logGrid = CreateGrid();
    private readonly TextBox _search = new() { Width = Ui.Px(260), PlaceholderText = "昵称 / 平台 ID / 微信 / 手机 / 备注" };
    private readonly ComboBox _volume = new() { Width = Ui.Px(170), DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _hasContact = new() { Name = "hasContactFilter", Text = "只看有联系方式", AutoSize = true, Margin = new Padding(Ui.Px(8)) };
    private readonly Label _count = new() { AutoSize = true, ForeColor = Ui.Muted };
    private readonly Label _operationStatus = new() { Dock = DockStyle.Bottom, Height = Ui.Px(30), Text = "就绪", Padding = new Padding(Ui.Px(16), 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Muted };
    private readonly WinFormsPanel _accountGatePanel = new() { Name = "accountGate", Dock = DockStyle.Fill, BackColor = Ui.Surface };
    private readonly Label _licenseStatus = new() { Name = "licenseStatus", AutoSize = true, Padding = new Padding(Ui.Px(12)) };
    private readonly Label _collectionSummary = new() { Name = "collectionSummary", AutoSize = true, ForeColor = Ui.Ink, Text = "本地任务：尚未开始。完成后可到达人库查看已保存结果。" };
    private readonly Label _collectionUploadStatus = new() { Name = "collectionUploadStatus", AutoSize = true, ForeColor = Ui.Muted, Text = "入库：等待账号校验；本地保存与服务器入库分别记录。" };
    /// <summary>
    /// Positional defaults are: disabled, 09:00, 100 people, exclude low sales on, server dedup
    /// off, 20 list pages. The same literal is used wherever a stored schedule can't be used.
    /// </summary>
    private DailyCollectionSchedule _dailySchedule = new(false, 9, 0, 100, true, false, 20);
    private Button? _scheduleButton;
    /// <summary>
    /// Settings key for the serialized DailyCollectionSchedule. ScheduleClaimKey below stores the
    /// last day whose run was claimed, and IsDue compares against it.
    /// </summary>
    private const string ScheduleKey = "xhs.dailyCollection.v1";
    private const string ScheduleClaimKey = "xhs.dailyCollection.lastDate";

    /// <summary>
    /// The three repositories stay null until BindLocalDatabase runs. Methods that dereference them
    /// with `!` rely on the workspace being built first.
    /// </summary>
    private TalentRepository? _talents;
    private SettingsStore? _settings;
    private OperationLogRepository? _oplog;
    private string? _accountRoot;
    private CancellationTokenSource? _operationCancel;
    /// <summary>
    /// True between StartCollectionOperation and EndCollectionOperation. Closing, update
    /// installation and scheduled runs all check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when the user closes during a collection. EndCollectionOperation then posts Close again
    /// once the round ends.
    /// </summary>
    private bool _closeRequested;
    private bool _waitingForCloudClose;
    private bool _workspaceBuilt;
    private bool _accountDialogOpen;
    /// <summary>
    /// In preview mode HasSoftwareAccess also needs this flag, on top of a valid lease.
    /// </summary>
    private bool _previewLicensed;
    private UploadControl? _cloudUpload;
    private UploadOutbox? _uploadOutbox;
    /// <summary>
    /// Result of the last first-run report: true means the server accepted it. CanReportFirstRun
    /// permits another try only after a fault or a false result.
    /// </summary>
    private Task<bool>? _firstRunReport;
    private bool _firstRunQueued;
    /// <summary>
    /// Set once by StopCloudUpload. It also makes HasSoftwareAccess false, so no business action
    /// runs while the form shuts down.
    /// </summary>
    private bool _cloudDisposed;
    private SoftwareAccountClient? _accountClient;
    private SoftwareAccountSession? _accountSession;
    private SoftwareAccountStatus? _accountStatus;
    private bool _signingOut;
    /// <summary>
    /// Stopwatch timestamp of the last status request. The license timer renews only after at least
    /// 50 seconds have passed since it.
    /// </summary>
    private long _lastAccountRequest;

    /// <summary>
    /// Combined task of every tracked account, upload and dedup call. The FormClosing handler
    /// awaits it before letting the window close.
    /// </summary>
    private Task _cloudRequest = Task.CompletedTask;
    private readonly ActivationLease _accountLease = new();
    /// <summary>
    /// Lets one UpdateAccountAsync run at a time, so sign-in, refresh and trial claims never
    /// interleave their writes to session, status and lease.
    /// </summary>
    private readonly SemaphoreSlim _accountGate = new(1, 1);
    private readonly CancellationTokenSource _accountStop = new();
    /// <summary>
    /// Ticks every second so the remaining-time label counts down and renewal can be checked.
    /// </summary>
    private readonly WinFormsTimer _licenseTimer = new() { Interval = 1000 };
    /// <summary>
    /// Optional factory for the update client. When it is null a new SoftwareUpdate is built. In
    /// preview the startup check runs only when a factory is set.
    /// </summary>
    private readonly Func<SoftwareUpdate>? _updateFactory;
    private WinFormsTimer? _scheduleTimer;
    private bool _checkingUpdate;
    private bool _startupUpdateChecked;

    public MainForm(AppDatabase? db = null)
    {
        // A caller-supplied database is bound only in preview mode. Normal runs open a per-account
        // database later, in EnsureBusinessWorkspace.
        if (_safeSmoke && db is not null) BindLocalDatabase(db);
        Text = Ui.TitleWithVersion;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Ui.Surface;
        ForeColor = Ui.Ink;

        // 工作台有侧栏、表格与日志，需给常用信息保留余量，但不能超过可用工作区。
        StartPosition = FormStartPosition.CenterScreen;
        // The size is the smaller of the preferred size and the work area of the screen under the
        // cursor minus a margin. The minimum size is then capped at the chosen size, so a small
        // screen never forces a minimum larger than the window.
        var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(Ui.Px(1200), workArea.Width - Ui.Px(24)), Math.Min(Ui.Px(800), workArea.Height - Ui.Px(24)));
        MinimumSize = new Size(Math.Min(Ui.Px(850), Width), Math.Min(Ui.Px(560), Height));
        WeChatAdd.Shared.AppBranding.Apply(this);

        _tabs.ItemSize = new Size(Ui.Px(145), Ui.Px(44));
        _tabs.SizeMode = TabSizeMode.Fixed;
        // Tabs stay hidden and disabled until RefreshLicenseUi confirms access.
        _tabs.Visible = _tabs.Enabled = false;
        if (!_safeSmoke)
        {
            // Outside preview the window is fully transparent and absent from the taskbar until
            // sign-in succeeds. Only the account dialog is visible before that.
            Opacity = 0;
            ShowInTaskbar = false;
        }

        // Controls added later are docked first. The header and status bar therefore take their
        // edges before the tabs and the gate panel, which fill the rest and are shown one at a
        // time.
        Controls.Add(_tabs);
        BuildAccountGate();
        Controls.Add(_accountGatePanel);
        Controls.Add(_operationStatus);
        Controls.Add(BuildAppHeader());
        InitializeStartupUpdateCheck();
        InitializeBackgroundUpload();
        RefreshLicenseUi();
        // Stops background cloud work every time. The close goes ahead at once only when no
        // collection runs and no tracked request is pending. Otherwise the close is cancelled, the
        // running operation is signalled, and the handler waits for the tracked requests before
        // trying again.
        FormClosing += async (_, e) =>
        {
            StopCloudUpload();
            // 停止按钮只是取消请求，关闭还必须等千帆请求真正退出。
            if (!_busy && _cloudRequest.IsCompleted) return;
            _closeRequested = true;
            _operationCancel?.Cancel();
            _operationStatus.Text = "正在停止任务，完成后关闭……";
            e.Cancel = true;
            // A repeated close attempt while the wait is already in progress only cancels that
            // close. It does not start a second await.
            if (_waitingForCloudClose || _cloudRequest.IsCompleted) return;
            _waitingForCloudClose = true;
            try { await _cloudRequest; }
            catch { /* 错误已显示为干净的中断状态 */ }
            finally { _waitingForCloudClose = false; }
            // BeginInvoke re-runs Close after this handler returns. If a collection is still busy,
            // EndCollectionOperation posts the Close instead, because `_closeRequested` is set.
            if (!_busy && !IsDisposed && IsHandleCreated) BeginInvoke(Close);
        };
    }

    private void InitializeStartupUpdateCheck()
    {
        Shown += async (_, _) =>
        {
            // By operator precedence this reads `(_safeSmoke && _updateFactory is null) ||
            // _startupUpdateChecked`. The startup check therefore runs at most once and is skipped
            // in preview without a factory.
            if (_safeSmoke && _updateFactory is null || _startupUpdateChecked) return;
            _startupUpdateChecked = true;
            await CheckForUpdatesAsync(startup: true);
        };
    }

    /// <summary>
    /// The steps are: check, then report none, or at startup only set the status text, or on a
    /// manual check ask the user. After confirmation it rechecks, verifies the executable path,
    /// downloads with progress and prepares the installer off the UI thread. It then launches the
    /// helper script and closes. `_busy` is checked again after each long await, because a
    /// collection may have started meanwhile.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool startup = false)
    {
        if (_checkingUpdate) return;
        if (_busy)
        {
            if (!startup) MessageBox.Show(this, "请先停止采集，再检查更新。", "检测新版本");
            return;
        }
        _checkingUpdate = true;
        using var shutdown = new CancellationTokenSource();
        // A local handler cancels every step if the form starts closing. The finally block removes
        // it, so handlers don't pile up across checks.
        void CancelOnClose(object? sender, FormClosingEventArgs e) => shutdown.Cancel();
        FormClosing += CancelOnClose;
        try
        {
            if (!startup) _operationStatus.Text = "正在检测新版本…";
            using var client = _updateFactory?.Invoke() ?? new SoftwareUpdate();
            var release = await client.CheckAsync(AccountClientVersion, shutdown.Token);
            // After each await, a disposed form or a cancellation ends the method without touching
            // controls.
            if (IsDisposed || shutdown.IsCancellationRequested) return;
            if (release is null)
            {
                if (!startup) _operationStatus.Text = "当前已是最新版本";
                return;
            }
            if (startup)
            {
                // 不能弹出模态框，也不会自动下载或安装。
                if (!_busy) _operationStatus.Text = $"发现新版本 {release.Version}；可点右上角“检测新版本”查看并升级";
                return;
            }
            var choice = MessageBox.Show(this, $"发现小红书达人BD助手 {release.Version}（当前 {AccountClientVersion}）。\n{release.Notes}\n\n下载安装并重启？本地数据会保留。", "检测新版本", MessageBoxButtons.OKCancel);
            if (choice != DialogResult.OK) return;
            // Checks the chosen release again right before downloading, and continues with the
            // result of that second check.
            release = await client.RecheckAsync(AccountClientVersion, release, shutdown.Token);
            // When ProcessPath is null this becomes Path.GetFullPath(""), which throws
            // ArgumentException. The general catch below turns that into the generic failure
            // message.
            var executable = Path.GetFullPath(Environment.ProcessPath ?? "");
            var target = Path.GetFullPath(AppContext.BaseDirectory);
            // Installing in place is only allowed when the running executable is
            // ElnoTixAssistant.exe in the application base folder. The InvalidOperationException
            // message is shown to the user.
            if (!string.Equals(executable, Path.Combine(target, "ElnoTixAssistant.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("此启动方式不支持自动安装，请使用发布版程序。");
            // Each attempt downloads into its own folder under the temp path, named by a GUID with
            // no dashes.
            var work = Path.Combine(Path.GetTempPath(), "ElnoTixUpdate", Guid.NewGuid().ToString("N"));
            var progress = new Progress<UpdateProgress>(p =>
            {
                if (IsDisposed || shutdown.IsCancellationRequested) return;
                // With 5,242,880 of 20,971,520 bytes done, this shows 25% and "5.0 / 20.0 MB",
                // since 1,048,576 bytes make one MiB. With no known total it shows only the stage
                // name.
                _operationStatus.Text = p.Total > 0
                    ? $"更新：{p.Stage} {p.Completed * 100 / p.Total}%（{p.Completed / 1048576.0:F1} / {p.Total / 1048576.0:F1} MB）"
                    : $"更新：{p.Stage}…";
            });
            var stage = await client.DownloadAsync(release, work, shutdown.Token, progress);
            if (IsDisposed || shutdown.IsCancellationRequested) return;
            if (_busy) throw new InvalidOperationException("采集正在进行，已保留下载包；请停止采集后重新检查。");
            _operationStatus.Text = "更新包已验证，正在结束后台任务…";
            // Prepare runs on the thread pool and gets the staged package, the install folder, the
            // work folder and this process id. It returns the script path run below.
            var helper = await Task.Run(() => UpdateInstaller.Prepare(stage, target, work, Environment.ProcessId, true), shutdown.Token);
            if (IsDisposed || shutdown.IsCancellationRequested) return;
            if (_busy) throw new InvalidOperationException("采集正在进行，已保留下载包；请停止采集后重新检查。");
            // PowerShell runs hidden with no profile and no prompts. The execution-policy bypass
            // applies to this one invocation. A null process means nothing started, which is
            // reported as an IOException.
            if (Process.Start(new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", helper } }) is null)
                throw new IOException("无法启动更新帮助程序。");
            // Closing after the helper starts goes through FormClosing like any other close.
            Close();
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            // 关闭窗口时不再触碰控件，也不弹出阻塞关闭的更新错误。
        }
        catch (Exception ex)
        {            if (!IsDisposed && !_busy) _operationStatus.Text = "未更新，当前程序和本地数据保留；可稍后重新检测";
            if (!IsDisposed && !startup) MessageBox.Show(this,
                ex is InvalidDataException or InvalidOperationException ? ex.Message : "检测或安装准备失败；当前版本保留，请稍后重试。",
                "更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Skipped on a disposed form. The flag is cleared in every case, so the next check
            // isn't blocked.
            if (!IsDisposed) FormClosing -= CancelOnClose;
            _checkingUpdate = false;
        }
    }

    /// <summary>
    /// Arrange places the brand and the action bar side by side when both fit on one line.
    /// Otherwise the bar goes right-aligned under the brand. The bar wraps its buttons only when
    /// even alone it is wider than the header. The `arranging` guard matters because setting
    /// header.Height raises SizeChanged, which calls Arrange again.
    /// </summary>
    private Control BuildAppHeader()
    {
        var header = new WinFormsPanel { Name = "appHeader", Dock = DockStyle.Top, Height = Ui.Px(68), BackColor = Ui.Surface };
        var brand = new Label
        {
            Name = "appBrand",
            Text = "小红书达人BD助手",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 19, FontStyle.Bold),
            ForeColor = Ui.Accent,
            Margin = Padding.Empty
        };
        var actions = BuildLicenseBar();
        header.Controls.Add(brand);
        header.Controls.Add(actions);
        var arranging = false;
        void Arrange()
        {
            if (arranging || header.IsDisposed) return;
            arranging = true;
            try
            {
                var sidePadding = Ui.Px(22);
                var gap = Ui.Px(18);
                var verticalPadding = Ui.Px(10);
                // The usable width never drops below Px(100), so a tiny window still gets a
                // positive layout width.
                var availableWidth = Math.Max(Ui.Px(100), header.ClientSize.Width - sidePadding * 2);
                brand.MaximumSize = new Size(availableWidth, 0);
                var brandSize = brand.GetPreferredSize(new Size(availableWidth, 0));
                actions.WrapContents = false;
                var actionSize = actions.GetPreferredSize(Size.Empty);
                // With 900 pixels usable, a 300-pixel brand, an 18-pixel gap and a 500-pixel bar,
                // 818 fits and they share a row. With a 700-pixel bar the sum is 1018, so the bar
                // moves below.
                var sideBySide = brandSize.Width + gap + actionSize.Width <= availableWidth;
                // The bar is too wide even for a row of its own. Wrapping is turned on, its height
                // is re-measured at the full width, and the bar takes that whole width.
                if (actionSize.Width > availableWidth)
                {
                    actions.WrapContents = true;
                    actionSize = actions.GetPreferredSize(new Size(availableWidth, 0));
                    actionSize.Width = availableWidth;
                }
                var contentHeight = Math.Max(brandSize.Height, actionSize.Height);
                // On a shared row the shorter element is centred vertically. When stacked, the
                // brand sits at the top padding.
                brand.Location = new Point(sidePadding, verticalPadding + (sideBySide ? (contentHeight - brandSize.Height) / 2 : 0));
                // The bar is right-aligned. When stacked it is placed Px(6) below the brand.
                actions.SetBounds(header.ClientSize.Width - sidePadding - actionSize.Width, sideBySide ? verticalPadding + (contentHeight - actionSize.Height) / 2 : verticalPadding + brandSize.Height + Ui.Px(6), actionSize.Width, actionSize.Height);
                header.Height = sideBySide ? contentHeight + verticalPadding * 2 : brandSize.Height + actionSize.Height + verticalPadding * 2 + Ui.Px(6);
            }
            finally { arranging = false; }
        }
        header.SizeChanged += (_, _) => Arrange();
        // The license label changes every second during the countdown, and its width can change
        // with it, so the layout is redone.
        _licenseStatus.TextChanged += (_, _) => Arrange();
        header.DpiChangedAfterParent += (_, _) => Arrange();
        Arrange();
        return header;
    }

    /// <summary>
    /// Holds the license status and the header buttons. The update button is disabled in preview,
    /// and its handler also refuses to run there.
    /// </summary>
    private FlowLayoutPanel BuildLicenseBar()
    {
        var actions = new FlowLayoutPanel { Name = "licenseBar", AutoSize = false, WrapContents = false, Margin = Padding.Empty };

        actions.Controls.Add(_licenseStatus);
        actions.Controls.Add(ActionButton("账号管理", (_, _) => ShowAccountManagement()));
        var update = ActionButton("检测新版本", async (_, _) => { if (!_safeSmoke) await CheckForUpdatesAsync(false); });
        update.Enabled = !_safeSmoke;
        actions.Controls.Add(update);
        return actions;
    }

    /// <summary>登录授权前不加载达人库、去重及导入上下文。</summary>
    private void BuildAccountGate()
    {
        // Shown instead of the tabs while no valid access exists. It offers only account
        // management and exit, so no talent data can be reached from here.
        var body = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(Ui.Px(32)) };
        body.Controls.Add(new Label { AutoSize = true, Text = "小红书达人BD助手 · VeltaVel 账号", Font = new Font(Font.FontFamily, 20, FontStyle.Bold) });
        body.Controls.Add(Ui.Hint("请使用 VeltaVel 账号登录，本产品试用资格与使用期限以服务器校验为准。"));
        body.Controls.Add(Ui.Hint("账号版使用独立本地达人库和千帆登录。旧版数据留在原目录。"));
        body.Controls.Add(ActionButton("账号管理", (_, _) => ShowAccountManagement()));
        body.Controls.Add(ActionButton("退出软件", (_, _) => Close()));
        _accountGatePanel.Controls.Add(body);
    }

    /// <summary>
    /// All three repositories share one AppDatabase, so they read and write the same file.
    /// </summary>
    private void BindLocalDatabase(AppDatabase db)
    {
        _talents = new TalentRepository(db);
        _settings = new SettingsStore(db);
        _oplog = new OperationLogRepository(db);
    }

    /// <summary>
    /// Runs at most once, and only with valid access. Outside preview the database lives in a data
    /// folder under the signed-in user's own storage root. The schema is initialized before use,
    /// and the upload outbox is opened on the same file.
    /// </summary>
    private void EnsureBusinessWorkspace()
    {
        if (_workspaceBuilt || !HasSoftwareAccess) return;
        if (!_safeSmoke)
        {
            _accountRoot = AppStorage.AccountRoot(_accountSession!.UserId);
            var data = Path.Combine(_accountRoot, "data");
            Directory.CreateDirectory(data);
            var path = Path.Combine(data, "elnotix.db");
            var accountDb = new AppDatabase(path);
            accountDb.InitializeSchema();
            _uploadOutbox = new UploadOutbox(path);
            BindLocalDatabase(accountDb);
        }
        _workspaceBuilt = true;
        // Tabs are added in the order workbench, talents, logs. The reloads below need `_talents`,
        // so they must follow the binding above.
        _tabs.TabPages.AddRange(new[] { BuildCollectTab(), BuildTalentTab(), BuildLogsTab() });
        ReloadFilterOptions();
        RefreshTalents();
        RefreshLogs();
        RestoreCollectionReceipt();
    }

    /// <summary>
    /// Called every second by the license timer and after account changes. On loss of access it
    /// cancels the running collection, closes the context menu, and cancels any open import dialog
    /// and any note editor. Note editors are recognised by the title prefix EditNote gives them.
    /// </summary>
    private void RefreshLicenseUi()
    {
        if (IsDisposed || _cloudDisposed) return;
        var licensed = HasSoftwareAccess;
        if (licensed)
        {
            EnsureBusinessWorkspace();
        }
        else
        {
            // 以前打开的导入弹窗和备注不再附着到可见主窗口。
            _operationCancel?.Cancel();
            _talentGrid.ContextMenuStrip?.Close();
            // OwnedForms is copied to an array before any form is closed, so closing can't affect
            // the loop.
            foreach (var extra in OwnedForms.Where(f => f is ImportListForm || f.Text.StartsWith("备注 · ", StringComparison.Ordinal)).ToArray())
            {
                extra.DialogResult = DialogResult.Cancel;
                extra.Close();
            }
        }
        // Tabs also require Opacity > 0. While the window is still transparent at startup they
        // stay hidden, even if the lease is already valid.
        _tabs.Enabled = _tabs.Visible = licensed && Opacity > 0;
        _accountGatePanel.Visible = !licensed;
        if (!licensed) _accountGatePanel.BringToFront();
        var remaining = _accountLease.RemainingSubscription;
        // With 3 days, 4 h, 5 min and 6 s left, the label reads "剩余 3 天 04 时 05 分 06 秒". Without
        // access it shows whether anyone is signed in.
        _licenseStatus.Text = licensed
            ? $"使用权有效 · 剩余 {remaining.Days} 天 {remaining.Hours:00} 时 {remaining.Minutes:00} 分 {remaining.Seconds:00} 秒"
            : _accountSession is null ? "未登录" : "使用权待领取、兑换或校验";
        _licenseStatus.ForeColor = licensed ? Color.ForestGreen : Color.Firebrick;
        RefreshCollectionUploadStatus();
    }

    private void ShowAccountManagement()
    {
        // 首次启动时关闭登录窗口视为拒绝，不能落到未授权主界面。
        var unauthenticatedStart = !_safeSmoke && !_workspaceBuilt;
        using var accountForm = new SoftwareAccountDialog(this, unauthenticatedStart);
        _accountDialogOpen = true;
        try { if (unauthenticatedStart) accountForm.ShowDialog(); else accountForm.ShowDialog(this); }
        finally { _accountDialogOpen = false; }
        if (unauthenticatedStart)
        {
            if (!HasSoftwareAccess) { Close(); return; }
            RevealWorkspaceAfterSignIn();
            return;
        }
        // Later openings only refresh the display and try the first-run report, since the
        // workspace already exists.
        RefreshLicenseUi();
        QueueFirstRunReport();
    }

    /// <summary>
    /// Opacity must be set before RefreshLicenseUi, because that method shows the tabs only when
    /// Opacity &gt; 0.
    /// </summary>
    private void RevealWorkspaceAfterSignIn()
    {
        ShowInTaskbar = true;
        Opacity = 1;
        RefreshLicenseUi();     // 先切换授权工作台
        Show();
        Activate();
        QueueFirstRunReport();
    }

    private static int Px(int value) => Ui.Px(value);

    /// <summary>
    /// Makes a styled button with one click handler.
    /// </summary>
    private static Button ActionButton(string text, EventHandler action)
    {
        var button = new Button { Text = text };
        Ui.StyleButton(button);
        button.Click += action;
        return button;
    }

    private static DataGridView CreateGrid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        Ui.StyleGrid(grid);
        return grid;
    }

    /// <summary>
    /// Binds and names the column after the property. FillWeight splits the width in proportion: a
    /// column of 140 gets twice the share of one at 70, and none drops below Px(70).
    /// </summary>
    private static void Column(DataGridView grid, string property, string caption, int weight = 100)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, Name = property, HeaderText = caption, FillWeight = weight, MinimumWidth = Px(70) });
    }

    /// <summary>
    /// Builds the talent library page. Columns bind to TalentRow properties by name. The context
    /// menu acts on the selected rows, and the filter bar drives RefreshTalents.
    /// </summary>
    private TabPage BuildTalentTab()
    {
        var page = new TabPage("达人库") { Padding = new Padding(Px(16)), BackColor = Ui.Surface };

        Column(_talentGrid, "Name", "昵称", 140);
        Column(_talentGrid, "DarenId", "平台 ID", 110);
        Column(_talentGrid, "Wechat", "微信号", 110);
        Column(_talentGrid, "Phone", "手机号", 110);
        Column(_talentGrid, "Volume", "带货销售额", 100);
        Column(_talentGrid, "Followers", "粉丝数", 80);
        Column(_talentGrid, "Status", "人工状态", 85);
        Column(_talentGrid, "Note", "备注", 140);
        Column(_talentGrid, "Collected", "采集时间", 115);

        var menu = new ContextMenuStrip();
        menu.Items.Add("复制完整昵称", null, (_, _) => CopySelected(t => t.Name));
        menu.Items.Add("复制微信号", null, (_, _) => CopySelected(t => t.Wechat));
        menu.Items.Add("复制手机号", null, (_, _) => CopySelected(t => t.Phone));
        menu.Items.Add("编辑备注", null, (_, _) => EditNote());
        var statusMenu = new ToolStripMenuItem("修改人工状态");
        // Each menu item's lambda captures its own `state` per iteration. Clicking it applies that
        // status to every selected talent, with the UTC time, then reloads the table.
        foreach (var state in new[] { TalentStatus.Untouched, TalentStatus.Contacted, TalentStatus.Responded, TalentStatus.Cooperating, TalentStatus.Blacklisted })
            statusMenu.DropDownItems.Add(StatusName(state), null, (_, _) =>
            {
                if (!HasSoftwareAccess) return;
                foreach (var item in SelectedTalents()) _talents!.UpdateStatusManual(item.Id, state, DateTime.UtcNow);
                RefreshTalents();
            });
        menu.Items.Add(statusMenu);
        menu.Items.Add("导出当前表 CSV", null, (_, _) => ExportLocalTalents());
        menu.Items.Add("更多导出选项", null, (_, _) => ExportAdvancedTalents());
        _talentGrid.ContextMenuStrip = menu;
        // A right-click on a row that isn't selected makes it the only selected row, so the menu
        // acts on the clicked row. An existing multi-selection is kept when the click falls inside
        // it. Math.Max turns column index -1 into 0.
        _talentGrid.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            if (!_talentGrid.Rows[e.RowIndex].Selected)
            {
                _talentGrid.ClearSelection();
                _talentGrid.Rows[e.RowIndex].Selected = true;
            }
            _talentGrid.CurrentCell = _talentGrid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };
        _talentGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditNote(); };

        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, Px(12)) };
        // Switches back to the collection tab, found by its Name, not its caption.
        filters.Controls.Add(ActionButton("返回工作台", (_, _) =>
        {
            _tabs.SelectTab(WorkbenchTabName);
            _tabs.Focus();
        }));
        // The Query button applies the filters. The Refresh button rebuilds the sales-volume list
        // first, so values from new rows appear.
        filters.Controls.AddRange([_search, _volume, _hasContact,
            ActionButton("查询", (_, _) => RefreshTalents()),
            ActionButton("刷新", (_, _) => { ReloadFilterOptions(); RefreshTalents(); }),
            ActionButton("导入名单", (_, _) => ImportTalents()), ActionButton("导出当前表 CSV", (_, _) => ExportLocalTalents()),
            ActionButton("更多导出", (_, _) => ExportAdvancedTalents())]);

        // Enter runs the query. Suppressing the key press stops the default beep.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RefreshTalents(); } };
        _hasContact.CheckedChanged += (_, _) => RefreshTalents();
        // The count label is docked to the bottom. Since the grid is added first, the filter bar
        // and the count take their edges and the grid fills between them.
        _count.Dock = DockStyle.Bottom;
        _count.Padding = new Padding(0, Px(8), 0, 0);

        page.Controls.Add(_talentGrid);
        page.Controls.Add(filters);
        page.Controls.Add(_count);
        return page;
    }

    /// <summary>
    /// Untouched talents show "待联系". All other states use Labels.Status.
    /// </summary>
    private static string StatusName(TalentStatus status) => status == TalentStatus.Untouched ? "待联系" : Labels.Status(status);

    /// <summary>按行序返回当前选中的达人行。</summary>
    private List<TalentRow> SelectedTalents()
        => _talentGrid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index).Select(row => row.DataBoundItem).OfType<TalentRow>().ToList();

    /// <summary>
    /// Copies one field from every selected talent, one per line in row order. Blank values are
    /// dropped, and nothing is copied if all are blank. A clipboard held by another program raises
    /// ExternalException, which only updates the status text.
    /// </summary>
    private void CopySelected(Func<TalentRow, string?> get)
    {
        if (!HasSoftwareAccess) return;
        var values = SelectedTalents().Select(get).Where(value => !string.IsNullOrWhiteSpace(value));
        var text = string.Join(Environment.NewLine, values);
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); _operationStatus.Text = "已复制"; }
        catch (ExternalException) { _operationStatus.Text = "剪贴板被占用，请重试"; }
    }

    /// <summary>
    /// Exactly one talent must be selected. Access is checked again after the modal dialog closes,
    /// because it can lapse while the dialog is open. RefreshLicenseUi also cancels this dialog
    /// through its title prefix.
    /// </summary>
    private void EditNote()
    {
        if (!HasSoftwareAccess) return;
        var selected = SelectedTalents();
        if (selected.Count != 1) { _operationStatus.Text = "请选择一位达人编辑备注"; return; }
        var row = selected[0];

        using var dialog = new Form { Text = "备注 · " + row.Name };
        Ui.StyleForm(dialog, 640, 440);
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = row.Note };
        var save = ActionButton("保存备注", (_, _) => dialog.DialogResult = DialogResult.OK);
        save.Dock = DockStyle.Bottom;
        dialog.Controls.Add(box);
        dialog.Controls.Add(save);
        // Only the Save button sets OK. Closing the dialog any other way discards the edit.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!HasSoftwareAccess) return;
        _talents!.UpdateNote(row.Id, box.Text);
        RefreshTalents();
    }

    /// <summary>
    /// The import dialog offers only the one platform. If any imported talent carries another
    /// platform, the whole import is refused and nothing is inserted.
    /// </summary>
    private void ImportTalents()
    {
        if (!HasSoftwareAccess) return;
        using var dialog = new ImportListForm(["小红书"]);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is not { } result) return;
        if (!HasSoftwareAccess) return;
        if (result.Talents.Any(t => t.Platform != "小红书"))
        {
            MessageBox.Show(this, "本软件仅导入小红书达人，请在导入预览中选择小红书平台。", "未导入");
            return;
        }
        try
        {
            // InsertImported reports how many rows were new and how many were skipped as
            // duplicates. On success the filter list, table, log and upload queue are all
            // refreshed.
            var (added, skipped) = _talents!.InsertImported(result.Talents);
            ReloadFilterOptions();
            RefreshTalents();
            Log("导入名单", null, true, $"新增 {added} 位，重复跳过 {skipped} 位");
            _operationStatus.Text = $"导入完成 · 新增 {added} / 跳过 {skipped}";
            _cloudUpload?.NotifyDataChanged();
        }
        catch
        {
            _operationStatus.Text = "导入失败，请检查名单内容或数据库占用";
        }
    }

    /// <summary>
    /// Rebuilds the sales-volume choices from the distinct non-blank values in the database and
    /// keeps the earlier choice when it still exists. If it is gone, IndexOf returns -1, Math.Max
    /// makes that 0, and the list falls back to "全部销售额".
    /// </summary>
    private void ReloadFilterOptions()
    {
        var selected = _volume.SelectedItem?.ToString() ?? "全部销售额";
        _volume.Items.Clear();
        _volume.Items.Add("全部销售额");
        foreach (var value in _talents!.GetAll(platform: "小红书").Select(t => t.SalesVolume).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()) _volume.Items.Add(value!);
        _volume.SelectedIndex = Math.Max(0, _volume.Items.IndexOf(selected));
    }

    /// <summary>
    /// Filters in memory, with three conditions that must all hold. The contact filter needs a
    /// WeChat id or a phone. The volume must equal the chosen value exactly. The keyword must be a
    /// case-insensitive substring of name, platform id, WeChat, phone or note. For example, "abc"
    /// matches a note "ABC合作". Followers prefer the raw text over the number, and times are shown
    /// in local time.
    /// </summary>
    private void RefreshTalents()
    {
        var keyword = _search.Text.Trim();
        // Index 0 is the "all" entry, so a null volume means no volume filter.
        var volume = _volume.SelectedIndex > 0 ? _volume.SelectedItem?.ToString() : null;
        var talents = _talents!.GetAll(platform: "小红书");
        var rows = talents.Where(t => (!_hasContact.Checked || !string.IsNullOrWhiteSpace(t.WechatId) || !string.IsNullOrWhiteSpace(t.Phone))
                && (volume is null || t.SalesVolume == volume)
                && (keyword.Length == 0 || new[] { t.Name, t.DarenId, t.WechatId, t.Phone, t.Note }.Any(s => s?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)))
            .Select(t => new TalentRow { Id = t.Id, Name = t.Name, DarenId = t.DarenId ?? "", Wechat = t.WechatId ?? "", Phone = t.Phone ?? "", Volume = t.SalesVolume ?? "", Followers = t.FollowersText ?? t.Followers?.ToString() ?? "", Status = StatusName(t.Status), Note = t.Note ?? "", Collected = t.CollectedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "" }).ToList();
        _talentGrid.DataSource = rows;
        // 空白单元格只是占位，不能被解释为确认联系方式为空。
        _count.Text = $"当前账号 · 本地 {talents.Count} 位 · 当前表 {rows.Count} 位（空白表示本次未取得，不等于零）";
    }

    /// <summary>
    /// Builds the operation log page: a four-column grid under a refresh button.
    /// </summary>
    private TabPage BuildLogsTab()
    {
        var page = new TabPage("操作记录") { Padding = new Padding(Px(16)), BackColor = Ui.Surface };
        Column(_logGrid, "Time", "时间", 110);
        Column(_logGrid, "Category", "操作", 75);
        Column(_logGrid, "Result", "结果", 60);
        Column(_logGrid, "Detail", "详情", 300);
        var refresh = ActionButton("刷新日志", (_, _) => RefreshLogs());
        refresh.Dock = DockStyle.Top;
        page.Controls.Add(_logGrid);
        page.Controls.Add(refresh);
        return page;
    }

    /// <summary>
    /// Takes the newest 300 entries and then keeps only the three listed categories, so the grid
    /// can show fewer than 300 rows.
    /// </summary>
    private void RefreshLogs()
    {
        _logGrid.DataSource = _oplog!.Recent(300).Where(l => l.Category is "千帆采集" or "导入名单" or "导出当前表")
            .Select(l => new { Time = l.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), Category = l.Category, Result = l.Ok ? "完成" : "未完成", Detail = l.Detail ?? "" }).ToList();
    }

    /// <summary>
    /// If storing the log entry fails, a marker is appended to the status text and the caller goes
    /// on.
    /// </summary>
    private void Log(string category, string? target, bool ok, string detail)
    {
        try { _oplog!.Append(category, target, ok, detail); RefreshLogs(); }
        catch { _operationStatus.Text += " · 日志保存失败"; }
    }

    // ---- 千帆买手广场采集（仅使用已登录的千帆会话自身的 API） ----

    private void StartCollectionOperation()
    {
        // Replaces the token source, disposing the old one, and marks the form busy. Every caller
        // must pair this with EndCollectionOperation in a finally block.
        _operationCancel?.Dispose();
        _operationCancel = new CancellationTokenSource();
        _busy = true;
    }

    /// <summary>
    /// Clears the busy flag and drops the token source. A close requested during the collection is
    /// posted again here, because the FormClosing handler cancelled it.
    /// </summary>
    private void EndCollectionOperation()
    {
        _busy = false;
        _operationCancel?.Dispose();
        _operationCancel = null;
        if (_closeRequested && IsHandleCreated && !IsDisposed) BeginInvoke(Close);
    }

    /// <summary>释放时先取消进行中的采集并停止后台入库。</summary>
    protected override void Dispose(bool disposing)
    {
        // Cancels the running collection and stops background cloud work before the controls are
        // disposed.
        if (disposing)
        {
            _operationCancel?.Cancel();
            StopCloudUpload();
        }
        base.Dispose(disposing);
    }

    // ---- 常见买手采集工作台（默认采集 + 按需向千帆读取联系方式） ----

    private const string WorkbenchTabName = "platformWorkbench";
    /// <summary>
    /// Settings key holding the last CollectionRunReceipt. It is written during each round and
    /// shown again at the next start.
    /// </summary>
    private const string CollectionReceiptKey = "xhs.collection.lastReceipt.v1";
    /// <summary>
    /// Default cap on buyer-square pages per round, and the upper bound of the page field in the
    /// schedule dialog.
    /// </summary>
    private const int MaximumBuyerPages = 100;
    private const string AccountUploadNotice = "采集到的达人资料和千帆返回的有效联系方式，会关联当前 VeltaVel 账号自动上传。公开达人页不展示联系方式。";
    private CollectPanel? _collect;
    /// <summary>
    /// Non-null only while CollectContinuouslyAsync runs. ContinuousActive tests exactly this.
    /// </summary>
    private CancellationTokenSource? _continuousStop;
    /// <summary>
    /// The list-item shape observer is installed once per form, on the first collection.
    /// </summary>
    private bool _listShapeProbed;

    /// <summary>
    /// The embedded browser keeps its profile in a folder under the account root, or under
    /// AppStorage.Root when there is none. Start runs either the continuous loop or one round, as
    /// the panel requests.
    /// </summary>
    private TabPage BuildCollectTab()
    {
        var page = new TabPage("平台工作台") { Name = WorkbenchTabName };

        _collect = new CollectPanel(Path.Combine(_accountRoot ?? AppStorage.Root, "qianfan-browser")) { Dock = DockStyle.Fill };
        _collect.OnStartCollectAsync = () => _collect.ContinuousRequested
            ? CollectContinuouslyAsync() : CollectQianfanAsync();
        // Stop cancels both the continuous loop and the current round. Results saved so far stay
        // in the database.
        _collect.OnStopCollect = () =>
        {
            _continuousStop?.Cancel();
            _operationCancel?.Cancel();
            _operationStatus.Text = "正在安全停止；已保存结果保留在达人库。";
        };
        // Only the current round is cancelled. The continuous loop keeps running and reloads the
        // buyer square before its next round.
        _collect.OnScopeLost = () =>
        {
            _operationCancel?.Cancel();
            if (!ContinuousActive) _operationStatus.Text = "千帆页面已变化，本次采集已停止；已保存结果保留。";
        };
        page.Controls.Add(_collect);

        var topBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(Px(18), Px(10), Px(18), Px(8)), BackColor = Ui.Surface };
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, Px(6), 0, 0) };
        actions.Controls.Add(BuildScheduleButton());
        // Finds the talent tab by its caption text.
        actions.Controls.Add(ActionButton("打开达人库", (_, _) => _tabs.SelectedTab = _tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "达人库")));
        actions.Controls.Add(ActionButton("导出当前表 CSV", (_, _) => ExportLocalTalents()));
        topBar.Controls.Add(new Label { Text = "千帆 · 买手采集", AutoSize = true, Padding = new Padding(0, Px(10), Px(14), 0), Font = new Font(Font.FontFamily, 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        topBar.Controls.Add(actions);
        page.Controls.Add(topBar);

        var status = new FlowLayoutPanel { Name = "collectionResultPanel", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(Px(16), Px(8), Px(16), Px(8)), BackColor = Ui.Surface };
        status.Controls.AddRange([_collectionSummary, _collectionUploadStatus]);
        // The labels' MaximumSize tracks the panel width minus the 16-pixel padding on each side,
        // so long summaries wrap instead of being cut off.
        status.SizeChanged += (_, _) =>
        {
            var width = Math.Max(Px(100), status.ClientSize.Width - Px(32));
            _collectionSummary.MaximumSize = _collectionUploadStatus.MaximumSize = new Size(width, 0);
        };
        page.Controls.Add(status);
        return page;
    }


    /// <summary>
    /// A missing key deserializes "null" to null and keeps the default text. A corrupt stored
    /// receipt shows a fixed message instead of throwing.
    /// </summary>
    private void RestoreCollectionReceipt()
    {
        try
        {
            if (JsonSerializer.Deserialize<CollectionRunReceipt>(_settings!.Get(CollectionReceiptKey) ?? "null") is { } receipt)
                _collectionSummary.Text = receipt.Recovery;
        }
        catch { _collectionSummary.Text = "上次任务记录无法读取。请在达人库核对已保存结果，再打开买手广场开始。"; }
    }

    /// <summary>
    /// Does nothing before the workspace exists. Otherwise it shows the upload control's last
    /// status, a placeholder when there is none yet, or a fixed preview text.
    /// </summary>
    private void RefreshCollectionUploadStatus()
    {
        if (!_workspaceBuilt) return;
        _collectionUploadStatus.Text = _safeSmoke ? "入库：隔离预览，未连接服务器。" : "入库：" + (_cloudUpload?.LastStatus ?? "尚未取得服务器入库确认；本地结果保留。");
    }

    /// <summary>持续采集是否正在运行；状态只保存在内存中。</summary>
    private bool ContinuousActive => _continuousStop is not null;

    /// <summary>按当前千帆买手广场筛选采集一轮，结果写入本地达人库。</summary>
    private async Task<CollectionRoundResult> CollectQianfanAsync(DailyCollectionSchedule? schedule = null, ContinuousRound? continuous = null)
    {
        // Every early return reports the round's first page, so the continuous loop can retry from
        // the same page.
        if (_safeSmoke || _busy || _collect is null) return new(XhsRoundEnd.Failed, 0, continuous?.FirstPage ?? 1, 0, "任务忙碌");
        if (!HasSoftwareAccess || _accountSession is not { } session)
        {
            _operationStatus.Text = "请登录 VeltaVel 账号并领取或兑换软件使用权。";
            return new(XhsRoundEnd.AuthenticationRequired, 0, continuous?.FirstPage ?? 1, 0, _operationStatus.Text);
        }
        if (!_collect.HasReadyBuyerSquare)
        {
            _operationStatus.Text = "请在千帆登录并等待当前买手广场列表加载。";
            return new(XhsRoundEnd.Failed, 0, continuous?.FirstPage ?? 1, 0, _operationStatus.Text);
        }

        // 定时采集直接沿用页面当前筛选条件执行。
        var scheduledServerDedup = schedule?.ServerDedup == true;
        // Scheduled runs always query contacts. Manual runs follow the panel checkbox.
        var collectContacts = schedule is not null || _collect.CollectContacts;
        // Continuous rounds handle up to 200 people each. Scheduled rounds use the schedule's
        // limit, and manual rounds the panel's limit.
        var maximumPeople = continuous is not null ? 200
            : schedule?.MaximumPeople ?? _collect.CollectionPeopleLimit;
        int firstPage = continuous?.FirstPage ?? 1;
        // During a continuous loop the panel is already marked busy for the whole loop, so only
        // single rounds switch it here.
        if (continuous is null) _collect.SetCollectionBusy(true);
        StartCollectionOperation();
        if (!_listShapeProbed)
        {
            _listShapeProbed = true;
            ArkBuyerParser.ItemShapeObserver = shape => CollectPanel.WriteDiagnostic("xhs-list-item-shape.json", shape);
        }
        int added = 0, updated = 0, failed = 0, skipped = 0, pages = 0, attempted = 0, empty = 0,
            permissionSkipped = 0, consecutiveFailures = 0, lastPage = 0, squareOnly = 0,
            detailsSaved = 0;
        bool partialList = false, stoppedEarly = false;
        string conclusion = "正在读取当前范围", prefix = continuous is null ? "" : $"持续采集第 {continuous.Number} 轮 · ";
        var endReason = XhsRoundEnd.Finished;
        var startedAt = DateTimeOffset.UtcNow;
        // Stores a snapshot of the counters as JSON under CollectionReceiptKey and shows it in the
        // summary. An exception here inside the try ends the round through the general catch.
        void WriteReceipt(string state)
        {
            var receipt = new CollectionRunReceipt(state, startedAt, DateTimeOffset.UtcNow, maximumPeople, pages,
                attempted, added, updated, skipped, failed, permissionSkipped, empty, conclusion)
            { DetailOnlySaved = squareOnly, IndependentDetailsSaved = detailsSaved };
            _settings!.Set(CollectionReceiptKey, JsonSerializer.Serialize(receipt));
            _collectionSummary.Text = prefix + receipt.Readable;
        }
        try
        {
            // Writing a "running" receipt first means a crash mid-round still leaves a record for
            // RestoreCollectionReceipt to show.
            WriteReceipt("running");
            Log("千帆采集", null, false, continuous is null
                ? $"任务已开始 · 按当前千帆广场筛选最多处理 {maximumPeople} 位。"
                : $"{prefix}从第 {firstPage} 页开始，本轮最多处理 {maximumPeople} 位未采过的买手。"
                  + (collectContacts ? "" : "本次不采集联系方式，只采达人信息和独立详情。"));
            _operationCancel!.Token.ThrowIfCancellationRequested();
            // Reuses the list request the page last made, so the round follows the filters
            // currently set on the page. A null request means the list never loaded.
            var request = await _collect.GetRememberedBuyerRequestAsync(_operationCancel!.Token);
            if (request is null) return new(endReason = XhsRoundEnd.Failed, 0, firstPage, 0, conclusion =
                "请在千帆登录并等待当前买手广场列表加载。");
            // 持续采集按 XhsContinuousPolicy.RetryNoContactAfter 判断买手是否已处理过。
            var handledSince = DateTime.UtcNow - XhsContinuousPolicy.RetryNoContactAfter;
            // A manual round that collects contacts skips buyers whose collection is complete.
            // Continuous rounds, and rounds without contacts, skip buyers handled since the retry
            // cutoff.
            Func<string, bool> alreadyDone = continuous is null && collectContacts
                ? _talents!.IsQianfanCollectionComplete : id => _talents!.IsQianfanHandledSince(id, handledSince);
            // The not-done filter is passed only for continuous rounds. Single rounds read the
            // list unfiltered and deduplicate later.
            Func<BuyerItem, bool>? notDone = continuous is null ? null : candidate => !alreadyDone(candidate.DarenId);
            // The reader gets the people limit, the page size, a page cap (the schedule's or 100),
            // a page-fetch callback, the token, the first page and the optional filter.
            var square = await BuyerSquareReader.ReadAsync(
                maximumPeople, CollectPanel.BuyerPageSize, schedule?.PageLimit ?? MaximumBuyerPages,
                (page, cancellation) =>
                {
                    async Task<BuyerFetchResult> Slow()
                    {
                        // 第一页之后每页之间稍作停顿。
                        if (page > firstPage) await Task.Delay(800, cancellation);
                        if (!HasSoftwareAccess) throw new OperationCanceledException();
                        pages = page - firstPage;
                        _operationStatus.Text = $"{prefix}读取千帆买手广场第 {page} 页";
                        // The last argument is a 30000 ms per-page timeout.
                        return await _collect.FetchBuyerPageAsync(request, page, cancellation, 30000);
                    }
                    return Slow();
                }, _operationCancel!.Token, firstPage, notDone);
            // Pages are counted inclusively from the first page. Starting at page 3 and ending at
            // page 7 gives 5. Math.Max keeps the count at 0 or more.
            pages = Math.Max(0, square.Pages - firstPage + 1);
            lastPage = square.Pages;
            partialList = square.Partial;
            if (square.Error is { } listError)
            {
                failed++;
                conclusion = CollectionFailureMessage.ForList(listError);
                // A 401 or 403 asks for authentication. A 429 or a platform failure counts as rate
                // limiting. Any other list error is a plain failure.
                endReason = listError switch { "http-401" or "http-403" => XhsRoundEnd.AuthenticationRequired,
                    "http-429" or "platform-failure" => XhsRoundEnd.RateLimited, _ => XhsRoundEnd.Failed };
                return new(endReason, 0, firstPage, lastPage, conclusion);
            }
            if (square.Buyers.Count == 0)
            {
                // 没有可处理的记录是自然完成，不等于失败。
                conclusion = "当前广场筛选没有可处理的买手。";
                return new(endReason = XhsRoundEnd.Completed, 0, firstPage, lastPage, conclusion);
            }
            List<BuyerItem> pending;
            try
            {
                if (scheduledServerDedup) _operationStatus.Text = $"正在核对服务器 {square.Buyers.Count} 位达人的联系方式状态……";
                // CollectionDedup splits the buyers into pending and skipped, using the local
                // check and, for scheduled server dedup, CheckServerContactsAsync.
                var dedup = await CollectionDedup.ResolveAsync(square.Buyers, scheduledServerDedup, alreadyDone,
                    CheckServerContactsAsync, _operationCancel!.Token);
                pending = dedup.Pending.ToList();
                skipped = dedup.Skipped;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                failed++;
                conclusion = "去重核对失败，请检查账号使用权和网络；本轮未查询联系方式";
                return new(endReason = XhsRoundEnd.Failed, 0, firstPage, lastPage, conclusion);
            }
            if (schedule?.ExcludeLowSales == true)
                skipped += pending.RemoveAll(b => b.SaleAmountAvg is > 0 and < 50000);
            // True when the list was read fully and fewer buyers are pending than the limit. With
            // a limit of 100 and 40 pending, a normal end reports Completed instead of Finished.
            var listExhausted = !square.Partial && pending.Count < maximumPeople;
            conclusion = "正在处理买手资料";
            foreach (var buyer in pending)
            {
                // No wait before the first buyer. After that each buyer waits 1500 ms when
                // contacts are queried and 300 ms otherwise.
                if (attempted > 0) await Task.Delay(collectContacts ? 1500 : 300, _operationCancel.Token);
                if (!HasSoftwareAccess) throw new OperationCanceledException();
                _operationCancel.Token.ThrowIfCancellationRequested();
                attempted++;
                // Single rounds show progress against the people limit. Continuous rounds show it
                // against the pending count.
                _operationStatus.Text = $"{prefix}千帆采集：已查询 {attempted}/{(continuous is null ? maximumPeople : pending.Count)}，" +
                                         $"本地已保存 {added + updated}，失败 {failed}";
                ArkContactResult result;
                if (collectContacts)
                {
                    // Contact query with a 20000 ms timeout. Its log entry counts as successful
                    // when a contact came back or square details may still be read.
                    result = await _collect.FetchArkContactAsync(buyer.DarenId, _operationCancel.Token, 20000);
                    _operationCancel.Token.ThrowIfCancellationRequested();
                    if (!HasSoftwareAccess) throw new OperationCanceledException();
                    Log("千帆采集", null, result.Success && (result.HasContact || result.CanContinueWithSquareDetails),
                        $"联系方式查询 #{attempted}：{result.SafeDiagnostic}");
                    // A permission skip and a successful empty answer are counted apart. Failures
                    // fall to the failed count below.
                    if (result.PermissionSkipped) permissionSkipped++;
                    else if (result.Success && !result.HasContact) empty++;
                }
                else
                {
                    // When contacts aren't requested, a successful empty result with its own
                    // diagnosis is made up, so the same save path runs.
                    result = ArkContactResult.Ok(null, null, "本次未勾选采集联系方式") with { Diagnosis = "contact-not-requested" };
                }
                if (result.Success)
                {
                    UploadContracts.QianfanBuyerDetail? detail = null;
                    // The separate detail page is read when the contact result allows it, or
                    // always when no contacts were requested.
                    if (result.CanContinueWithSquareDetails || !collectContacts)
                    {
                        _operationStatus.Text = $"{prefix}读取千帆独立详情 · 第 {attempted} 位";
                        detail = await _collect.ReadBuyerDetailAsync(buyer, _operationCancel.Token);
                        _operationCancel.Token.ThrowIfCancellationRequested();
                        if (!HasSoftwareAccess) throw new OperationCanceledException();
                    }
                    try
                    {
                        // SaveQianfanCollection returns true for a new row, counted as added, and
                        // false for an existing one, counted as updated.
                        if (_talents!.SaveQianfanCollection(buyer, result, DateTime.UtcNow, _operationCancel.Token,
                            session.UserId, AccountClientVersion, detail)) added++; else updated++;
                        // A saved detail counts under independent details. A save with neither
                        // detail nor contact counts as square-only data.
                        if (detail is not null) detailsSaved++;
                        else if (!result.HasContact) squareOnly++;
                        // 持续采集每保存一位就通知后台入库。
                        if (continuous is not null) _cloudUpload?.NotifyDataChanged();
                    }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        // A failed local save stops the round at once, because later buyers would
                        // probably fail the same way. Rows already saved stay.
                        failed++;
                        partialList = stoppedEarly = true;
                        conclusion = "本地保存失败，已停止后续查询；请检查磁盘空间、目录写权限或数据库占用，已有结果保留。";
                        endReason = XhsRoundEnd.AuthenticationRequired;
                        break;
                    }
                }
                else failed++;
                // The receipt is rewritten after every buyer, so the stored counters are at most
                // one buyer behind.
                WriteReceipt("running");
                // Without contact queries only the panel's detail stop reason applies. Otherwise
                // the contact result's stop reason comes first.
                var detailUnfinished = !collectContacts ? _collect.BuyerDetailStopReason
                    : result.CollectionStopReason ?? _collect.BuyerDetailStopReason;
                if (detailUnfinished is not null)
                {
                    // A single round ends at the first stop reason and reports it as the
                    // conclusion.
                    if (continuous is null)
                    {
                        partialList = stoppedEarly = true;
                        conclusion = detailUnfinished;
                        break;
                    }
                    // In continuous mode the policy decides whether this stop reason ends the
                    // round, and with which end. When it returns null, the buyer is skipped and
                    // the round goes on.
                    if (XhsContinuousPolicy.RoundEndFor(result.Error, result.Success, result.HasContact,
                        result.CanContinueWithSquareDetails, result.TelephoneAllowed, result.WechatAllowed, _collect.BuyerDetailStopReason,
                        CollectPanel.BuyerDetailRateLimit,
                        CollectPanel.BuyerDetailSessionExpired) is { } classifiedEnd)
                    {
                        partialList = stoppedEarly = true;
                        conclusion = detailUnfinished;
                        endReason = classifiedEnd;
                        break;
                    }
                    Log("千帆采集", null, false, $"{prefix}第 {attempted} 位未完成，已跳过继续：{detailUnfinished}");
                    // Five unfinished buyers in a row end the round as Failed. Any buyer without a
                    // stop reason resets the streak.
                    if (++consecutiveFailures >= 5)
                    {
                        partialList = stoppedEarly = true;
                        conclusion = "连续多位买手未能完成，本轮结束，稍后自动重试";
                        endReason = XhsRoundEnd.Failed;
                        break;
                    }
                }
                else consecutiveFailures = 0;
            }
            // A normal end is "部分完成" when the list was partial or any buyer failed. It reports
            // Completed when the list was used up, otherwise Finished.
            if (!stoppedEarly)
            {
                conclusion = partialList || failed > 0 ? "采集部分完成" : "本次采集完成";
                endReason = listExhausted ? XhsRoundEnd.Completed : XhsRoundEnd.Finished;
            }
        }
        catch (OperationCanceledException)
        {
            conclusion = "采集已停止，已保存结果保留。买手广场列表就绪后可再次开始。";
            endReason = XhsRoundEnd.Failed;
        }
        catch
        {
            conclusion = "采集已停止。请检查本地记录、网络和千帆买手广场状态。";
            failed++;
            endReason = XhsRoundEnd.Failed;
        }
        finally
        {
            if (continuous is null) _collect.SetCollectionBusy(false);
            EndCollectionOperation();
            bool catalogueReloadFailed = false;
            // A failed reload is remembered and noted in the summary, so the round still writes
            // its final receipt.
            try { RefreshTalents(); ReloadFilterOptions(); }
            catch { catalogueReloadFailed = true; }
            _operationStatus.Text = $"{(schedule is null ? "" : "定时采集 · ")}{prefix}{conclusion} · 已保存 {added + updated} 位 / 独立详情 {detailsSaved} 位 / 仅广场资料 {squareOnly} 位";
            try { WriteReceipt("finished"); }
            catch { _collectionSummary.Text = $"{conclusion} · 本地新增 {added} / 更新 {updated}。任务摘要写入失败，请在达人库核对；未自动重试采集。"; }
            if (catalogueReloadFailed) _collectionSummary.Text += " · 达人库读取未成功，请检查磁盘或数据库占用后刷新；本轮已停止。";
            // Logged as fully successful only for a complete list with no failures and the plain
            // completion conclusion.
            Log("千帆采集", null, !partialList && failed == 0 && conclusion == "本次采集完成", _operationStatus.Text);
            // Wakes the background upload once at the end whenever anything was saved. Continuous
            // rounds also wake it after each save.
            if (added + updated > 0) _cloudUpload?.NotifyDataChanged();
        }
        // Returns the end reason, the buyers attempted, and the page range, which the continuous
        // loop uses to pick the next start page.
        return new(endReason, attempted, firstPage, lastPage, conclusion);
    }

    /// <summary>
    /// Runs rounds until stopped, the policy refuses to go on, or access lapses. Between rounds it
    /// waits the policy's delay and reloads the buyer square when needed. The panel stays busy for
    /// the whole loop.
    /// </summary>
    private async Task CollectContinuouslyAsync()
    {
        if (_safeSmoke || _busy || ContinuousActive || _collect is null) return;
        _continuousStop = new CancellationTokenSource();
        var stop = _continuousStop.Token;
        _collect.SetCollectionBusy(true);
        var round = 0;
        var rateStreak = 0;
        var errorStreak = 0;
        var nextPage = 1;
        var total = 0;
        var ending = "持续采集已停止，已保存结果保留。";
        Log("千帆采集", null, true, "持续采集已开始：不限人数，出错自动恢复，平台限频时冷却后继续。");
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var result = await CollectQianfanAsync(null, new ContinuousRound(++round, nextPage));
                total += result.Processed;
                if (stop.IsCancellationRequested) break;
                // Decide sees the streaks as they were before this round. They are updated only
                // afterwards.
                var decision = XhsContinuousPolicy.Decide(result.End, result.Processed, rateStreak, errorStreak);
                // A rate-limited round that processed at least the reset threshold restarts the
                // streak at 1. A smaller one adds 1, and any other end resets it to 0.
                rateStreak = result.End == XhsRoundEnd.RateLimited
                    ? result.Processed >= XhsContinuousPolicy.RateLimitStreakResetProcessed ? 1 : rateStreak + 1 : 0;
                // A failed round that processed someone restarts the error streak at 1. A failed
                // round with nobody processed adds 1, and other ends reset it to 0.
                errorStreak = result.End == XhsRoundEnd.Failed
                    ? result.Processed > 0 ? 1 : errorStreak + 1 : 0;
                if (!decision.Continue)
                {
                    ending = "持续采集已停止，需要处理：" + result.Conclusion;
                    break;
                }
                // A restart returns to page 1. A Finished round resumes at its last page, so a
                // round over pages 1–6 starts the next at page 6. Other ends retry their own first
                // page.
                nextPage = decision.RestartFromFirstPage ? 1
                    : result.End == XhsRoundEnd.Finished ? Math.Max(1, result.LastPage) : result.FirstPage;
                var reason = result.End switch
                {
                    XhsRoundEnd.Completed => "当前列表已处理完",
                    XhsRoundEnd.RateLimited => "千帆限频，等待冷却",
                    XhsRoundEnd.Finished => "本轮完成",
                    _ => "本轮未完成，稍后重试"
                };
                Log("千帆采集", null, result.End is XhsRoundEnd.Completed or XhsRoundEnd.Finished,
                    $"持续采集第 {round} 轮结束（{reason}），{FormatDelay(decision.Delay)}后自动继续。");
                // The delay is waited in slices of at most 15 seconds, which keeps the countdown
                // text fresh and notices Stop. A cancelled delay is swallowed and the loop
                // condition exits.
                var startAt = DateTime.Now + decision.Delay;
                while (DateTime.Now < startAt && !stop.IsCancellationRequested)
                {
                    _operationStatus.Text = $"持续采集：{reason}，{startAt:HH:mm:ss} 自动开始第 {round + 1} 轮 · 累计处理 {total} 位";
                    var wait = startAt - DateTime.Now;
                    try { await Task.Delay(wait < TimeSpan.FromSeconds(15) ? wait : TimeSpan.FromSeconds(15), stop); }
                    catch (OperationCanceledException) { }
                }
                if (stop.IsCancellationRequested) break;
                // The policy may want to continue, but a lapsed lease ends the loop before another
                // round starts.
                if (!HasSoftwareAccess)
                {
                    ending = "持续采集已停止：软件使用权不可用，请续期后再开始。";
                    break;
                }
                // The square is reloaded when the round processed nobody, the policy asked for a
                // restart, or the list isn't ready. The loop then polls once a second for up to 60
                // seconds and accepts readiness only from the fourth poll on.
                if (result.Processed == 0 || decision.RestartFromFirstPage || !_collect.HasReadyBuyerSquare)
                {
                    // 重新打开买手广场，等待列表就绪后再开始下一轮。
                    _operationStatus.Text = $"持续采集：正在重新打开千帆买手广场，准备第 {round + 1} 轮";
                    _collect.ReloadBuyerSquare();
                    for (var i = 0; i < 60 && !stop.IsCancellationRequested; i++)
                    {
                        try { await Task.Delay(1000, stop); }
                        catch (OperationCanceledException) { }
                        if (i >= 3 && _collect.HasReadyBuyerSquare) break;
                    }
                }
            }
        }
        finally
        {
            // Clearing `_continuousStop` makes ContinuousActive false again. The panel is released
            // and the total is logged however the loop ended.
            _continuousStop.Dispose();
            _continuousStop = null;
            _collect.SetCollectionBusy(false);
            _operationStatus.Text = $"{ending} 共 {round} 轮，处理 {total} 位。";
            Log("千帆采集", null, true, _operationStatus.Text);
        }
    }

    /// <summary>
    /// One minute or more is shown as rounded minutes: 90 seconds gives "2 分钟", while 45 seconds
    /// gives "45 秒".
    /// </summary>
    private static string FormatDelay(TimeSpan delay) => delay.TotalMinutes >= 1
        ? $"{delay.TotalMinutes:0} 分钟" : $"{delay.TotalSeconds:0} 秒";

    /// <summary>
    /// False once cloud work has stopped or the lease is invalid. In preview the preview-license
    /// flag is also needed.
    /// </summary>
    private bool HasSoftwareAccess
        => !_cloudDisposed && _accountLease.IsValid && (!_safeSmoke || _previewLicensed);

    internal bool AccountPreview => _safeSmoke;

    internal bool HasAccountAccess => HasSoftwareAccess;
    internal SoftwareAccountSession? SignedInAccount => _accountSession;
    internal SoftwareAccountStatus? CurrentAccountStatus => _accountStatus;

    /// <summary>
    /// Preview mode and a missing client both throw at once. Otherwise the request is tracked, so
    /// closing waits for it.
    /// </summary>
    internal Task<SoftwareCaptcha> GetAccountCaptchaAsync(CancellationToken ct)
    {
        if (_safeSmoke || _accountClient is null) throw new InvalidOperationException("安全预览不连接账号服务。");
        return Track(_accountClient.GetCaptchaAsync(ct));
    }
    internal Task RegisterAccountAsync(string phone, string email, string password, string captchaToken, string captcha, bool agreed, CancellationToken ct)
    {
        if (_safeSmoke || _accountClient is null) throw new InvalidOperationException("安全预览不连接账号服务。");
        return Track(_accountClient.RegisterAsync(phone, email, password, captchaToken, captcha, agreed, ct));
    }

    /// <summary>
    /// The upload control exists even in preview. The account client, the license timer, the
    /// startup sign-in flow and the first-run hook are set up only in normal mode.
    /// </summary>
    private void InitializeBackgroundUpload()
    {
        _cloudUpload = new UploadControl(AccountPreview);
        if (_safeSmoke) return;
        _accountClient = new SoftwareAccountClient();
        // Every upload run is tracked, so closing waits for it.
        _cloudUpload.RunAsync = (_, cancel) => Track(UploadAccountContactsAsync(cancel));
        // Each tick redraws the license UI. A renewal starts only with a session, no renewal in
        // flight, and 50 seconds since the last account request. `_renewalTask` is set before the
        // await, so later ticks see it still running.
        _licenseTimer.Tick += async (_, _) =>
        {
            RefreshLicenseUi();
            if (_cloudDisposed || _accountSession is null || !_renewalTask.IsCompleted
                || Stopwatch.GetElapsedTime(_lastAccountRequest).TotalSeconds < 50) return;
            _renewalTask = Track(RenewLicenseAsync());
            await _renewalTask;
        };
        // The timer starts first so the countdown runs while the resume request is pending. A
        // failed resume falls back to the account dialog.
        Shown += async (_, _) =>
        {
            _licenseTimer.Start();
            if (await TryResumeRememberedSessionAsync()) RevealWorkspaceAfterSignIn();
            else ShowAccountManagement();
        };
        Activated += (_, _) => QueueFirstRunReport();
    }
    private Task _renewalTask = Task.CompletedTask;

    /// <summary>
    /// The first tracked task replaces a finished `_cloudRequest`. Further ones are combined with
    /// WhenAll, so it completes only after every tracked task has ended, faulted ones included.
    /// </summary>
    private T Track<T>(T task) where T : Task
    {
        _cloudRequest = _cloudRequest.IsCompleted ? task : Task.WhenAll(_cloudRequest, task);
        return task;
    }

    internal Task SignInAccountAsync(string account, string password, CancellationToken ct)
        => Track(UpdateAccountAsync(AccountAction.SignIn, ct, account, password));
    internal Task RefreshAccountAsync(CancellationToken ct)
        => Track(UpdateAccountAsync(AccountAction.Refresh, ct));
    internal Task ClaimAccountTrialAsync(int expectedTrialDays, CancellationToken ct)
        => Track(UpdateAccountAsync(AccountAction.Trial, ct, expectedTrialDays: expectedTrialDays));

    /// <summary>
    /// Local state is cleared first, so the UI locks at once, whatever the server does.
    /// `_signingOut` blocks further account updates. Server sign-out errors are ignored, and the
    /// form then closes.
    /// </summary>
    internal async Task SignOutAccountAsync(CancellationToken ct)
    {
        _signingOut = true;
        ForgetSession();
        var session = _accountSession;
        _accountSession = null;
        _accountStatus = null;
        _accountLease.Clear();
        _operationCancel?.Cancel();
        RefreshLicenseUi();
        if (session is not null && _accountClient is { } client)
            try { await Track(client.SignOutAsync(session, ct)); } catch { }
        if (!IsDisposed) Close();
    }

    /// <summary>
    /// Background renewal on the shutdown token. Every failure is swallowed, since the timer will
    /// try again later.
    /// </summary>
    private async Task RenewLicenseAsync()
    {
        try { await UpdateAccountAsync(AccountAction.Refresh, _accountStop.Token); }
        catch (OperationCanceledException) when (_cloudDisposed) { }
        catch { }
    }

    /// <summary>
    /// Link to `_accountStop` so form shutdown cancels every account call. The gate is awaited
    /// outside the try, so the finally releases it only when it was really taken.
    /// </summary>
    private async Task UpdateAccountAsync(AccountAction action, CancellationToken cancel,
        string? account = null, string? password = null, int? expectedTrialDays = null)
    {
        if (_cloudDisposed || _signingOut || _accountClient is null) return;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancel, _accountStop.Token);
        await _accountGate.WaitAsync(operation.Token);
        try
        {
            if (action == AccountAction.SignIn)
            {
                // Sign-in is allowed only with no session and no workspace, because the workspace
                // and its database belong to one user id.
                if (_accountSession is not null || _workspaceBuilt)
                    throw new CloudUploadException("请先退出当前账号，再重新打开软件登录。");
                var loginSession = await _accountClient.SignInAsync(account!, password!, operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                _accountSession = loginSession;
                // Remembered as soon as sign-in succeeds, before the status check.
                RememberSession(loginSession);
            }
            var session = _accountSession;
            if (session is null) return;
            _lastAccountRequest = Stopwatch.GetTimestamp();
            if (action == AccountAction.Trial)
                await _accountClient.ClaimTrialAsync(session, expectedTrialDays!.Value, operation.Token);
            // Timestamp taken just before the status request and passed to the lease together with
            // the server's expiry and server time.
            var requestedAt = Stopwatch.GetTimestamp();
            var status = await _accountClient.GetStatusAsync(session, operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            // 本次操作仍属于当前账号——否则从账号A读的结果，不再写到账号B的界面。
            if (!ReferenceEquals(_accountSession, session)) return;
            _accountStatus = status;
            // Access is captured before the lease update, so the upload is woken only when access
            // turns on with this update.
            var wasLicensed = HasSoftwareAccess;
            _accountLease.Set(new ActivationResult(status.Active, null, status.ExpiresAt, status.ServerTime,
                0), requestedAt);
            RefreshLicenseUi();
            QueueFirstRunReport();
            if (HasSoftwareAccess && !wasLicensed) _cloudUpload?.NotifyDataChanged();
        }
        catch (SoftwareAccountException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            if (_accountSession is not null)
            {
                _accountStatus = null;
                _accountLease.Clear();
                // 工作台尚未建立时，失效的登录直接作废；凭据失效时同时清除记住的登录。
                if (!_workspaceBuilt && ex.StatusCode == HttpStatusCode.Unauthorized) _accountSession = null;
                if (ex.StatusCode == HttpStatusCode.Unauthorized) ForgetSession();
                RefreshLicenseUi();
            }
            throw;
        }
        finally
        {
            _accountGate.Release();
        }
    }

    private enum AccountAction { SignIn, Refresh, Trial }



    /// <summary>
    /// The report needs a built workspace, valid access, no sign-out, no open account dialog, and a
    /// visible, enabled, active, non-minimized window with tabs shown. It is also blocked while a
    /// report is pending and after one has succeeded. A fault or a false result allows another try.
    /// </summary>
    private bool CanReportFirstRun()
        => !_safeSmoke && _workspaceBuilt && HasSoftwareAccess && !_signingOut && !_accountDialogOpen && Visible && Enabled
        && _tabs.Visible && WindowState != FormWindowState.Minimized && ActiveForm == this
        && (_firstRunReport is null || _firstRunReport.IsCompleted && (!_firstRunReport.IsCompletedSuccessfully || !_firstRunReport.Result));
    private void QueueFirstRunReport()
    {
        // At most one Idle subscription is pending at a time.
        if (_firstRunQueued || !CanReportFirstRun()) return;
        _firstRunQueued = true;
        Application.Idle += ReportFirstRunAfterUi;
    }
    private void ReportFirstRunAfterUi(object? sender, EventArgs e)
    {
        // The handler unsubscribes first, so it runs once per queue call. Conditions are checked
        // again, because state may have changed before the UI went idle.
        Application.Idle -= ReportFirstRunAfterUi;
        _firstRunQueued = false;
        if (!CanReportFirstRun() || _accountClient is not { } client || _accountSession is not { } session) return;
        var ct = _accountStop.Token;
        // Client and session are captured now, so a later sign-out doesn't change which account
        // the report names. A missing device id yields false, which permits another try.
        _firstRunReport = Task.Run(async () =>
        {
            var machine = ReadFirstRunDeviceId();
            return machine is not null && await client.ReportFirstRunAsync(
                session, AccountClientVersion, machine, ct);
        }, ct);
    }
    /// <summary>
    /// Reads MachineGuid from the 64-bit registry view regardless of process bitness. A fixed
    /// prefix is added, and the SHA-256 hash is returned as 64 lowercase hex characters. A missing,
    /// unparsable or all-zero GUID gives null.
    /// </summary>
    private static string? ReadFirstRunDeviceId()
    {
        try
        {
            using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var machine)
                || machine == Guid.Empty) return null;
            var stable = $"elnotix\n{machine:D}";
            return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(stable)));
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Security.SecurityException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Returns the status line the upload control shows. The flush runs on the thread pool and
    /// checks access through the callback while it works. The confirmed count is read back from the
    /// outbox for this owner, with the flush result as a fallback.
    /// </summary>
    private async Task<string> UploadAccountContactsAsync(CancellationToken cancel)
    {
        if (!HasSoftwareAccess || _accountClient is null || _accountSession is not { } session
            || _uploadOutbox is not { } outbox)
            return "等待账号软件使用权。";
        try
        {
            var result = await Task.Run(() => _accountClient.FlushAsync(
                session, outbox, () => HasSoftwareAccess, cancel), cancel);
            var confirmed = result.SentItems;
            try { confirmed = outbox.SentItemCount(UploadOutbox.SoftwareAccountOwner(session.UserId)); }
            catch { /* 保留本次返回的计数 */ }
            return $"已入库 {confirmed} 条 · 待入库 {result.PendingBatches} 批 · {DateTime.Now:HH:mm:ss}";
        }
        catch (SoftwareAccountException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await RenewLicenseAsync();
            throw;
        }
    }

    /// <summary>
    /// Dedup callback. Without access it throws at once, and the dedup catch in CollectQianfanAsync
    /// turns that into a failed round.
    /// </summary>
    private Task<HashSet<string>> CheckServerContactsAsync(
        IEnumerable<string> ids, CancellationToken cancel)
    {
        if (!HasSoftwareAccess || _accountClient is null || _accountSession is not { } session)
            throw new CloudUploadException("登录账号需有有效软件使用权，才能使用服务器去重。");
        return Track(CheckAccountContactsAsync(session, ids, cancel));
    }

    private async Task<HashSet<string>> CheckAccountContactsAsync(
        SoftwareAccountSession session, IEnumerable<string> ids, CancellationToken cancel)
    {
        // Same rule as the upload: a renewal on auth rejection before rethrowing.
        try { return await _accountClient!.CheckKnownAsync(session, ids, cancel); }
        catch (SoftwareAccountException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await RenewLicenseAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs only once. The order is: flag, idle hook, timer, cancel account calls, clear lease,
    /// stop uploads. The client, token source and gate are disposed only after every tracked
    /// request has ended, in a thread-pool continuation, so calls still in flight never reach
    /// disposed objects.
    /// </summary>
    private void StopCloudUpload()
    {
        if (_cloudDisposed) return;
        _cloudDisposed = true;
        Application.Idle -= ReportFirstRunAfterUi;
        _licenseTimer.Stop();
        _licenseTimer.Dispose();
        _accountStop.Cancel();
        _accountLease.Clear();
        _cloudUpload?.StopForClose();
        _cloudUpload?.Dispose();
        _cloudRequest.ContinueWith(_ =>
        {
            _accountClient?.Dispose();
            _accountStop.Dispose();
            _accountGate.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }


    // ---- 按当前视图或勾选行的导出 ----
    /// <summary>把当前表的达人导出为 CSV。</summary>
    private void ExportLocalTalents()
    {
        // Exports exactly the rows in the current table. If the table no longer matches the
        // database, the user is asked to refresh.
        if (!HasSoftwareAccess) return;
        List<Talent> talents;
        try { talents = CurrentTableTalents(); }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException
            or IOException or UnauthorizedAccessException)
        { _operationStatus.Text = "当前表或本地数据已变化，请刷新后再导出。"; return; }
        if (talents.Count == 0)
        {
            _operationStatus.Text = "当前表没有可导出的达人，请调整筛选后重试。";
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = $"导出当前表 {talents.Count} 位达人",
            Filter = "CSV 文件 (*.csv)|*.csv",
            DefaultExt = "csv", AddExtension = true, OverwritePrompt = true,
            FileName = $"小红书达人_当前表_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        // Access is checked again after the file dialog, which may stay open for a long time.
        if (dialog.ShowDialog(this) != DialogResult.OK || !HasSoftwareAccess) return;
        try
        {
            // True asks for CSV output, matching the advanced export, which passes true when the
            // CSV filter is chosen.
            TalentExporter.Write(
                dialog.FileName, talents, true);
            _operationStatus.Text = $"已导出当前表 {talents.Count} 位 · {dialog.FileName}";
            Log("导出当前表", null, true, $"CSV 已保存，{talents.Count} 位，与本次当前表一致");
            MessageBox.Show(this, $"已导出当前表 {talents.Count} 位达人。\n{dialog.FileName}", "导出完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Xml.XmlException)
        {
            _operationStatus.Text = "导出未完成；请检查文件占用与保存位置后重试。";
            MessageBox.Show(this, _operationStatus.Text, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>取当前表可见行对应的达人；与本地数据不一致时拒绝导出。</summary>
    private List<Talent> CurrentTableTalents()
    {
        // Ids of the visible grid rows. If a row was deleted since the last refresh, the database
        // returns fewer talents. For example, 12 distinct ids but 11 talents throws, and no
        // partial export is written.
        var visible = _talentGrid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Visible).Select(r => r.DataBoundItem).OfType<TalentRow>()
            .Select(r => r.Id).ToArray();
        var talents = TalentExporter.Select(_talents!.GetAll(platform: "小红书"), visible, [],
            TalentExportScope.CurrentFilter);
        if (talents.Count != visible.Distinct().Count())
        {
            throw new InvalidOperationException("当前表已变化，请刷新后导出。");
        }
        return talents;
    }

    /// <summary>
    /// Offers three scopes: all talents, the current filter (the default), or the selected rows.
    /// The counts are taken before the dialog opens. The file type follows the chosen filter.
    /// </summary>
    private void ExportAdvancedTalents()
    {
        if (!HasSoftwareAccess) return;
        var talents = _talents!.GetAll(platform: "小红书");
        var visible = _talentGrid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Visible).Select(r => r.DataBoundItem).OfType<TalentRow>()
            .Select(r => r.Id).ToArray();
        var selected = _talentGrid.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(r => r.Index).Select(r => r.DataBoundItem).OfType<TalentRow>()
            .Select(r => r.Id).ToArray();
        using var scope = new Form
        {
            Text = "导出本地达人",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(Ui.Px(340), Ui.Px(220)),
            Font = Font
        };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(Ui.Px(20)), WrapContents = false };
        var all = new RadioButton { Text = $"全部小红书达人（{talents.Count}）", AutoSize = true };
        var filtered = new RadioButton { Text = $"当前筛选（{visible.Length}）", AutoSize = true, Checked = true };
        var picked = new RadioButton { Text = $"选中达人（{selected.Length}）", AutoSize = true };
        var ok = new Button { Text = "选择保存位置", DialogResult = DialogResult.OK, Margin = new Padding(0, Ui.Px(16), 0, 0) };
        Ui.StyleButton(ok, primary: true);
        panel.Controls.AddRange([all, filtered, picked, ok]);
        scope.Controls.Add(panel); scope.AcceptButton = ok;
        if (scope.ShowDialog(this) != DialogResult.OK || !HasSoftwareAccess) return;
        var exportScope = all.Checked ? TalentExportScope.AllResults
            : picked.Checked ? TalentExportScope.SelectedRows : TalentExportScope.CurrentFilter;
        // Picks from the talents loaded before the scope dialog, using the visible and selected
        // ids captured then.
        var exported = TalentExporter.Select(talents, visible, selected, exportScope);
        if (exported.Count == 0)
        {
            MessageBox.Show(this, "所选范围没有小红书达人。", "导出", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = $"导出 {exported.Count} 位达人",
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|CSV 文件 (*.csv)|*.csv",
            DefaultExt = "xlsx", AddExtension = true, OverwritePrompt = true,
            FileName = $"小红书达人_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK || !HasSoftwareAccess) return;
        try
        {
            // Filter index 2 is the CSV entry. Any other choice writes an Excel workbook.
            TalentExporter.Write(dialog.FileName, exported, dialog.FilterIndex == 2);
            MessageBox.Show(this, $"已导出 {exported.Count} 位达人。", "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Xml.XmlException)
        {
            MessageBox.Show(this, "导出未完成，请检查文件是否被占用、保存位置及字段内容。\n" + ex.Message,
                "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Display-only row bound to the grid columns by property name. Missing values become empty
    /// strings. Id is kept so menu actions can update the database row.
    /// </summary>
    private sealed class TalentRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string DarenId { get; set; } = "";
        public string Wechat { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Volume { get; set; } = "";
        public string Followers { get; set; } = "";
        public string Status { get; set; } = "";
        public string Note { get; set; } = "";
        public string Collected { get; set; } = "";
    }

    /// <summary>
    /// Round number and page where a continuous round starts reading.
    /// </summary>
    private sealed record ContinuousRound(int Number, int FirstPage);

    /// <summary>
    /// What a round reports to the continuous loop: its end kind, the buyers attempted, and the
    /// first and last page read.
    /// </summary>
    private sealed record CollectionRoundResult(XhsRoundEnd End, int Processed, int FirstPage, int LastPage, string Conclusion);

    private Button BuildScheduleButton()
    {
        // A missing, corrupt or invalid stored schedule falls back to the default. In preview with
        // no settings, "null" also yields the default.
        try { _dailySchedule = JsonSerializer.Deserialize<DailyCollectionSchedule>(_settings?.Get(ScheduleKey) ?? "null") ?? new(false, 9, 0, 100, true, false, 20); }
        catch { _dailySchedule = new(false, 9, 0, 100, true, false, 20); }
        if (!_dailySchedule.IsValid) _dailySchedule = new(false, 9, 0, 100, true, false, 20);
        _scheduleButton = ActionButton("每日定时", (_, _) => EditDailySchedule());
        UpdateScheduleLabel();
        // Checks every 10 seconds whether today's run is due. Any exception stops the timer and
        // asks the user to save the schedule again.
        _scheduleTimer = new WinFormsTimer { Interval = 10000 };
        _scheduleTimer.Tick += async (_, _) => { try { await RunDailyScheduleAsync(); } catch { _scheduleTimer.Stop(); _operationStatus.Text = "定时采集已暂停：设置读写异常，请重新保存定时设置"; } };
        if (!_safeSmoke) _scheduleTimer.Start();
        // The timer is stopped and disposed together with the form.
        Disposed += (_, _) => { _scheduleTimer.Stop(); _scheduleTimer.Dispose(); };
        return _scheduleButton;
    }

    private void UpdateScheduleLabel()
    {
        // For example, enabled at 09:05 with 100 people gives "定时 09:05 · 100位".
        if (_scheduleButton is not null) _scheduleButton.Text = _dailySchedule.Enabled
            ? $"定时 {_dailySchedule.Hour:00}:{_dailySchedule.Minute:00} · {_dailySchedule.MaximumPeople}位"
            : "每日定时（关）";
    }

    /// <summary>
    /// Edits and stores the daily schedule. The number fields are limited to 1–2000 people and
    /// 1–100 pages.
    /// </summary>
    private void EditDailySchedule()
    {
        using var dialog = new Form { Text = "每日定时采集", StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font, Padding = new Padding(Px(16)) };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        var enabled = new CheckBox { Text = "启用每日定时采集", Checked = _dailySchedule.Enabled, AutoSize = true };
        var time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Value = DateTime.Today.AddHours(_dailySchedule.Hour).AddMinutes(_dailySchedule.Minute), Width = Px(120) };
        var count = new NumericUpDown { Minimum = 1, Maximum = 2000, Value = _dailySchedule.MaximumPeople, Width = Px(120) };
        var low = new CheckBox { Text = "排除销售额低于5万（未知值保留）", Checked = _dailySchedule.ExcludeLowSales, AutoSize = true };
        var server = new CheckBox { Text = "服务器去重（否则本地去重）", Checked = _dailySchedule.ServerDedup, AutoSize = true };
        var pages = new NumericUpDown { Minimum = 1, Maximum = MaximumBuyerPages, Value = _dailySchedule.PageLimit, Width = Px(120) };
        panel.Controls.AddRange([enabled, new Label { Text = "每天开始时间（本机时间）", AutoSize = true }, time,
            new Label { Text = "最多查询人数（空结果和失败也计数）", AutoSize = true }, count, low, server,
            new Label { Text = "最多读取列表页数", AutoSize = true }, pages,
            new Label { Text = "需保持软件运行、使用权有效并登录千帆，沿用页面当前筛选。\n错过时间不补跑；忙碌或异常当日跳过。查询可能消耗平台配额。\n采集到的达人资料和千帆返回的有效联系方式，会关联当前 VeltaVel 账号自动上传。公开达人页不展示联系方式。", AutoSize = true, MaximumSize = new Size(Px(450), 0) }]);
        var save = new Button { Text = "保存", AutoSize = true };
        save.Click += (_, _) =>
        {
            var schedule = new DailyCollectionSchedule(enabled.Checked, time.Value.Hour, time.Value.Minute,
                (int)count.Value, low.Checked, server.Checked, (int)pages.Value);
            _settings!.Set(ScheduleKey, JsonSerializer.Serialize(schedule));
            _dailySchedule = schedule;
            // A saved time that already passed today would be due at once. Claiming today means
            // the next tick doesn't start a catch-up run.
            if (schedule.IsDue(DateTime.Now, _settings.Get(ScheduleClaimKey))) _settings.TryClaimDailyCollection(DateTime.Now);
            UpdateScheduleLabel();
            // Restarts the timer in case an earlier error stopped it.
            if (!_safeSmoke) _scheduleTimer?.Start();
            dialog.DialogResult = DialogResult.OK;
        };
        panel.Controls.Add(save);
        dialog.Controls.Add(panel);
        dialog.AcceptButton = save;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Starts one scheduled round per day. Today is claimed before the busy and access checks, so a
    /// skipped day is logged and not retried.
    /// </summary>
    private async Task RunDailyScheduleAsync()
    {
        if (_safeSmoke || IsDisposed || _closeRequested || _cloudDisposed) return;
        var now = DateTime.Now;
        if (!_dailySchedule.IsDue(now, _settings!.Get(ScheduleClaimKey))) return;
        // 先占用当天名额；忙碌或无使用权时当天跳过。
        if (!_settings.TryClaimDailyCollection(now)) return;
        if (_busy || ContinuousActive || _checkingUpdate || !HasSoftwareAccess || _collect is null)
        {
            _operationStatus.Text = "今日定时采集已跳过：任务忙碌或软件使用权不可用";
            Log("千帆采集", null, false, _operationStatus.Text);
            return;
        }
        // The round uses the schedule's limits and collects contacts, with the filters currently
        // set on the page.
        await CollectQianfanAsync(_dailySchedule);
    }
}
