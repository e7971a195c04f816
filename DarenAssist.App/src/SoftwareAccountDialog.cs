/*
 * Presents a modal window for signing in to a cloud account, registering one, and reviewing or
 * refreshing the account's usage rights, using the host form for every network call and for the
 * current session and status. The constructor builds the controls and wires their events.
 * RefreshControls derives text, visibility, enabled state and the status message from the host's
 * session, the register-mode and busy flags, then calls PlaceControls to stack the visible
 * controls in one centred column. Network actions go through ExecuteAsync or RefreshCaptchaAsync,
 * which set the shared busy flag and pass the lifetime token. Closing or disposing cancels that
 * token, so handlers recheck closing and IsDisposed after each await before touching controls.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net;
using DarenAssist.Core.Cloud;

namespace DarenAssist.App;

internal sealed class SoftwareAccountDialog : Form
{
    private static readonly Color AccountGreen = Color.FromArgb(0x27, 0x66, 0x42);
    private readonly MainForm host;
    /// <summary>
    /// When true the dialog acts as an access gate: it stands alone in the taskbar, relabels the
    /// close button while access is missing, and closes with OK once an action leaves the host with
    /// access.
    /// </summary>
    private readonly bool requireAccess;
    /// <summary>
    /// Cancelled on FormClosing or Dispose; every request started from this dialog receives its
    /// token, so closing the window stops pending work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Panel body;
    private readonly PictureBox brand;
    private readonly Label subtitle;
    private readonly TextBox account, email, password, captchaInput;
    private readonly Label accountLabel;
    private readonly Label emailLabel, passwordLabel, captchaLabel;
    private readonly InputFrame accountFrame, emailFrame, passwordFrame, captchaFrame;
    private readonly Button passwordToggle;
    private readonly PictureBox captchaImage;
    private readonly CheckBox agreement;
    private readonly LinkLabel terms, privacy, captchaRefresh;
    private readonly LinkLabel forgot, mode, legacyHelp;
    private readonly Label status;
    private readonly Button submit, trial, refresh, website, signOut, close;
    private readonly Label legacyHint;
    /// <summary>
    /// The loaded captcha challenge; its Token is sent with the registration, and a null value
    /// blocks submitting in register mode.
    /// </summary>
    private SoftwareCaptcha? captcha;
    /// <summary>
    /// Trial length offered by the trial button, captured by RefreshControls so the click claims
    /// exactly the days that were shown.
    /// </summary>
    private int? displayedTrialDays;
    private bool registerMode;
    /// <summary>
    /// Set while a request runs; every entry point returns early when it is set, so only one
    /// request is in flight at a time.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once the window starts closing, so code resuming after an await skips UI updates.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Re-entry guard for PlaceControls, since setting bounds inside the scrolling panel can raise
    /// body.Resize again.
    /// </summary>
    private bool placing;
    private readonly Font bodyFont;
    private readonly Font labelFont;
    private readonly Font inputFont;
    private readonly Font actionFont;

    internal SoftwareAccountDialog(MainForm host, bool requireAccess = false)
    {
        this.host = host;
        this.requireAccess = requireAccess;
        Text = "小红书达人BD助手 · VeltaVel 账号";
        Font = bodyFont = new Font("Microsoft YaHei UI", 11.5f);
        labelFont = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
        inputFont = new Font("Microsoft YaHei UI", 12.5f);
        actionFont = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold);
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.White;
        ForeColor = Ui.Ink;
        MaximizeBox = false;
        // A gating dialog behaves as a top-level window (minimisable, in the taskbar, centred on
        // screen); otherwise it is centred over its parent.
        MinimizeBox = requireAccess;
        ShowInTaskbar = requireAccess;
        StartPosition = requireAccess ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        WeChatAdd.Shared.AppBranding.Apply(this);

        body = new Panel { Name = "accountBody", Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        brand = new PictureBox
        {
            Name = "accountBrandLogo",
            AccessibleName = "VeltaVel",
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadBrandLogo()
        };
        subtitle = new Label { Name = "accountSubtitle", TextAlign = ContentAlignment.MiddleCenter };
        // These maximum lengths are initial values only; RefreshControls resets the account limit
        // to 11 in register mode and 254 otherwise.
        account = Input("accountInput", "手机号 / 邮箱", 254);
        email = Input("emailInput", "邮箱", 120);
        password = Input("passwordInput", "密码", 256);
        captchaInput = Input("captchaInput", "请人工填写 4 位验证码", 4);
        accountLabel = new Label();
        emailLabel = new Label { Text = "邮箱" };
        passwordLabel = new Label { Text = "密码" };
        captchaLabel = new Label { Text = "图形验证码" };
        accountFrame = new InputFrame { Name = "accountFrame" };
        emailFrame = new InputFrame { Name = "emailFrame" };
        passwordFrame = new InputFrame { Name = "passwordFrame" };
        captchaFrame = new InputFrame { Name = "captchaFrame" };
        passwordToggle = new Button { Name = "passwordToggle", Text = "显示", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = AccountGreen, UseVisualStyleBackColor = false, Cursor = Cursors.Hand, AccessibleName = "显示或隐藏密码" };
        captchaImage = new PictureBox { Name = "captchaImage", SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(238, 241, 246), AccessibleName = "图形验证码，请人工填写" };
        agreement = new CheckBox { Name = "agreement", Text = "我已阅读并同意", AccessibleName = "同意用户协议和隐私政策", Checked = false };
        terms = Link("termsLink", "用户协议");
        privacy = Link("privacyLink", "隐私政策");
        captchaRefresh = Link("captchaRefresh", "换一张");
        forgot = Link("forgotLink", "忘记密码？");
        mode = Link("modeLink", "还没有账号？立即注册");
        legacyHelp = Link("legacyHelp", "旧激活版说明");
        status = new Label { Name = "statusMessage", ForeColor = Color.FromArgb(0x96, 0x20, 0x20) };
        submit = new Button { Name = "submitButton" };
        trial = new Button { Name = "trialButton" };
        refresh = new Button { Name = "refreshButton", Text = "重新检查使用权" };
        website = new Button { Name = "websiteButton", Text = "前往本产品官网开通 / 续费" };
        signOut = new Button { Name = "signOutButton", Text = "退出账号" };
        close = new Button { Name = "closeButton", Text = "关闭" };
        legacyHint = new Label { ForeColor = Ui.Muted, Text = "千帆商家账号在工作台单独登录。旧激活版、旧权益及旧数据保持原样；归属确认前可退出并启动原版。" };
        Controls.Add(body);
        // All controls sit directly in the scrolling body panel and are positioned by hand in
        // PlaceControls, not by docking or flow layout.
        body.Controls.AddRange(new Control[] { brand, subtitle, accountLabel, accountFrame, emailLabel, emailFrame,
            passwordLabel, passwordFrame, captchaLabel, captchaFrame, captchaImage, captchaRefresh, agreement, terms, privacy, forgot,
            status, submit, mode, legacyHelp, trial, refresh, website, signOut, close, legacyHint });
        foreach (var labelControl in new[] { accountLabel, emailLabel, passwordLabel, captchaLabel })
        {
            labelControl.Font = labelFont;
        }
        foreach (var input in new[] { account, email, password, captchaInput })
        {
            input.Font = inputFont;
        }
        password.UseSystemPasswordChar = true;
        // Each text box sits borderless inside an InputFrame, which draws the rounded border and
        // centres the box vertically in PlaceControls.
        accountFrame.Controls.Add(account);
        emailFrame.Controls.Add(email);
        passwordFrame.Controls.AddRange(new Control[] { password, passwordToggle });
        captchaFrame.Controls.Add(captchaInput);
        foreach (var button in new[] { submit, trial, refresh, website, signOut, close })
        {
            // Only submit and trial receive the primary style; the size settings below are cleared
            // so the bounds set by PlaceControls decide each button's size.
            Ui.StyleButton(button, button == submit || button == trial, AccountGreen);
            button.AutoSize = false;
            button.MinimumSize = Size.Empty;
            button.Padding = Padding.Empty;
        }
        submit.Font = trial.Font = actionFont;
        passwordToggle.FlatAppearance.BorderSize = 0;
        // Toggling flips the masking and swaps the button caption, then returns focus to the
        // password box so typing can continue.
        passwordToggle.Click += (_, _) => { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; passwordToggle.Text = password.UseSystemPasswordChar ? "显示" : "隐藏"; password.Select(); };
        submit.Click += async (_, _) => await SubmitAsync();
        mode.LinkClicked += async (_, _) => await ToggleModeAsync();
        captchaRefresh.LinkClicked += async (_, _) => await RefreshCaptchaAsync();
        forgot.LinkClicked += (_, _) => OpenWebsite("/forgot");
        terms.LinkClicked += (_, _) => OpenWebsite("/terms");
        privacy.LinkClicked += (_, _) => OpenWebsite("/privacy");
        legacyHelp.TextAlign = ContentAlignment.MiddleCenter; legacyHelp.ActiveLinkColor = legacyHelp.VisitedLinkColor = legacyHelp.LinkColor = Ui.Muted;
        legacyHelp.LinkClicked += (_, _) => MessageBox.Show(this, legacyHint.Text, "旧激活版说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        website.Click += (_, _) => OpenWebsite("/software/elnotix");
        trial.Click += async (_, _) => await ClaimDisplayedTrialAsync();
        // The host's refresh method is passed straight in as the action, so it receives the
        // lifetime token and shares ExecuteAsync's error handling.
        refresh.Click += async (_, _) => await ExecuteAsync(host.RefreshAccountAsync);
        signOut.Click += async (_, _) =>
        {
            // Ignored while a request runs or while the host is in preview mode, so no
            // confirmation box appears in either case.
            if (busy || host.AccountPreview)
            {
                return;
            }
            if (MessageBox.Show(this, "退出将停止当前任务并关闭软件，已保存数据保留。", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                await ExecuteAsync(host.SignOutAccountAsync);
            }
        };
        close.Click += (_, _) => Close();
        // Pressing Escape triggers the close button; see ProcessDialogKey for the case where that
        // button is hidden.
        CancelButton = close;
        body.Resize += (_, _) => PlaceControls();
        // After a DPI change the current width is kept (resetWidth false) while the height is
        // recomputed for the new scale.
        this.DpiChanged += (_, _) => { FitWindow(false); PlaceControls(); };
        Shown += (_, _) =>
        {
            // Fitting again here uses the monitor that actually holds the window, because the
            // constructor's call ran before a handle existed and used the cursor's screen.
            FitWindow(true);
            RefreshControls();
            account.Select();
        };
        FormClosing += (_, _) =>
        {
            // Marking closing before cancelling means requests that end with cancellation find
            // closing set and leave the controls alone; the typed password and captcha are dropped
            // as well.
            closing = true;
            lifetime.Cancel();
            password.Clear();
            captcha = null;
        };
        FitWindow(true);
        RefreshControls();
    }

    /// <summary>
    /// The bitmap is copied so the returned image does not depend on the resource stream, which
    /// GDI+ would otherwise need to keep open for the image's whole lifetime.
    /// </summary>
    private static Image LoadBrandLogo()
    {
        using var stream = typeof(SoftwareAccountDialog).Assembly
            .GetManifestResourceStream("ElnoTixAssistant.VeltaVelLogo.png")
            ?? throw new InvalidOperationException("Missing VeltaVel account logo.");
        using var original = Image.FromStream(stream);
        return new Bitmap(original);
    }

    /// <summary>
    /// Creates a borderless text box whose placeholder also serves as its accessible name.
    /// </summary>
    private static TextBox Input(string name, string placeholder, int max) => new()
    {
        Name = name,
        PlaceholderText = placeholder,
        AccessibleName = placeholder,
        MaxLength = max,
        BorderStyle = BorderStyle.None
    };

    private static LinkLabel Link(string name, string text) => new()
    {
        Name = name,
        Text = text,
        LinkColor = AccountGreen,
        ActiveLinkColor = AccountGreen,
        VisitedLinkColor = AccountGreen,
        LinkBehavior = LinkBehavior.HoverUnderline
    };

    /// <summary>
    /// Scales a 96-DPI design value to the current DPI, rounding to the nearest pixel. Example at
    /// 144 DPI: Px(22) = (3168 + 48) / 96 = 33; at 96 DPI the added 48 truncates away, so the value
    /// is unchanged.
    /// </summary>
    private int Px(int value) => (value * this.DeviceDpi + 48) / 96;

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // The close button is hidden while signed out, so Escape is handled here to close the
        // dialog in that state too.
        if (keyData == Keys.Escape && !close.Visible)
        {
            Close();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Sizes the client area for the current mode and keeps the window on its monitor. The heights
    /// are 785 for registration, 518 when signed out and 620 when signed in, each capped at the
    /// working area minus the window frame and a 24-pixel margin.
    /// </summary>
    private void FitWindow(bool resetWidth)
    {
        var monitor = (IsHandleCreated ? Screen.FromControl(this) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        var chrome = SizeFromClientSize(Size.Empty);
        // The minimum size is cleared first so ClientSize can shrink below the previous minimum
        // before a new minimum is applied.
        MinimumSize = Size.Empty;
        ClientSize = new Size(
            Math.Min(monitor.Width - chrome.Width - Px(24), resetWidth ? Px(390) : ClientSize.Width),
            Math.Min(monitor.Height - chrome.Height - Px(24), Px(registerMode ? 785 : (host.SignedInAccount is null ? 518 : 620))));
        MinimumSize = new Size(Math.Min(monitor.Width, Px(330)), Math.Min(monitor.Height, Px(360)));
        if (Visible)
        {
            // Math.Max keeps the clamp range valid when the window is wider or taller than the
            // monitor, pinning it to the left or top edge.
            Left = Math.Clamp(Left, monitor.Left, Math.Max(monitor.Left, monitor.Right - Width));
            Top = Math.Clamp(Top, monitor.Top, Math.Max(monitor.Top, monitor.Bottom - Height));
        }
    }

    /// <summary>
    /// Stacks the visible controls top to bottom in a column of up to 350 scaled pixels, advancing
    /// y by each height plus gap, and sets AutoScrollMinSize to the final y so the panel scrolls.
    /// </summary>
    private void PlaceControls()
    {
        if (placing || IsDisposed)
        {
            return;
        }
        placing = true;
        body.SuspendLayout();
        try
        {
            // Room is kept for a vertical scrollbar and a 20-pixel side margin. Example at 96 DPI
            // with a 390-wide body and 17-pixel scrollbar: width = min(350, 390 - 17 - 40) = 333
            // and x = (390 - 333) / 2 = 28.
            var width = Math.Max(0, Math.Min(Px(350), body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Px(40)));
            var x = (body.ClientSize.Width - width) / 2;
            var y = Px(22);
            // AutoScrollPosition.Y is zero or negative once scrolled, so adding it to y turns a
            // content position into a position in the scrolled view.
            var scroll = body.AutoScrollPosition.Y;
            var signedIn = host.SignedInAccount is not null;
            var brandWidth = Math.Min(width, Px(144));
            brand.SetBounds(x + (width - brandWidth) / 2, y + scroll, brandWidth, Px(44));
            y += Px(56);
            place(subtitle, 30, 14);
            placeField(accountLabel, accountFrame, account, height: 52);
            placeField(emailLabel, emailFrame, email, height: 52);
            placeField(passwordLabel, passwordFrame, password, passwordToggle, 52);
            // The captcha row, captcha image, refresh link, agreement and the two legal links are
            // positioned only in this branch; in login mode they keep their old bounds and are
            // hidden by RefreshControls.
            if (registerMode && !signedIn)
            {
                placeField(captchaLabel, captchaFrame, captchaInput, height: 60);
                captchaImage.SetBounds(x, y + scroll, Px(144), Px(53));
                captchaRefresh.SetBounds(x + Px(160), y + scroll + Px(10), Math.Max(Px(60), width - Px(160)), Px(34));
                y += Px(68);
                placeRow(agreement, Px(34), 3);
                terms.SetBounds(x + Px(20), y + scroll, Px(112), Px(34));
                privacy.SetBounds(x + Px(140), y + scroll, Math.Max(Px(80), width - Px(140)), Px(34));
                y += Px(43);
            }
            placeRow(forgot, Px(35), 3);
            place(status, 0, 12);
            placeRow(submit, Px(56), 9);
            placeRow(mode, Px(36), 8);
            placeRow(legacyHelp, Px(30), 8);
            placeRow(trial, Px(48));
            placeRow(refresh, Px(44));
            placeRow(website, Px(44));
            placeRow(signOut, Px(40));
            placeRow(close, Px(38), 14);
            place(legacyHint, minimum: 20, gap: 12);
            body.AutoScrollMinSize = new Size(0, y);

            // Mirrors the visibility rules in RefreshControls so hidden controls take up no
            // vertical space; it reads the host state directly because PlaceControls can run
            // before RefreshControls has updated Visible. Controls not listed count as visible.
            bool visible(Control control) => control == accountFrame || control == accountLabel || control == passwordFrame || control == passwordLabel || control == submit || control == mode
                ? !signedIn
                : control == emailFrame || control == emailLabel || control == captchaFrame || control == captchaLabel
                ? !signedIn && registerMode
                : control == forgot || control == legacyHelp
                ? !signedIn && !registerMode
                : control == status
                ? status.Text.Length > 0
                : control == trial
                ? signedIn && host.CurrentAccountStatus?.CanClaimTrial == true
                : control == refresh || control == website || control == signOut || control == close || control == legacyHint
                ? signedIn
                : true;

            // Gives a visible control the full column width at the running y, then moves y down by
            // the height plus the scaled gap; hidden controls leave y unchanged.
            void placeRow(Control control, int height, int gap = 10)
            {
                if (!visible(control))
                {
                    return;
                }
                control.SetBounds(x, y + scroll, width, height);
                y += height + Px(gap);
            }

            // Measures the label's wrapped text at the column width and uses that height plus 4
            // pixels, but never less than the scaled minimum; an empty status label therefore
            // takes 4 pixels plus its gap.
            void place(Label label, int minimum = 0, int gap = 10)
            {
                var measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                placeRow(label, Math.Max(Px(minimum), measured + Px(4)), gap);
            }

            // Places the caption and the frame as two rows, then positions the text box inside the
            // frame with a 15-pixel inset, vertically centred, leaving room for the 74-pixel
            // toggle button when one is given.
            void placeField(Label label, InputFrame frame, TextBox input, Button? toggle = null, int height = 52)
            {
                if (!visible(frame))
                {
                    return;
                }
                placeRow(label, Px(29), 3);
                placeRow(frame, Px(height));
                var toggleWidth = toggle is null ? 0 : Px(74);
                var inset = Px(15);
                input.SetBounds(inset, Math.Max(0, (frame.Height - input.PreferredHeight) / 2),
                    Math.Max(0, frame.Width - inset * 2 - toggleWidth), input.PreferredHeight);
                toggle?.SetBounds(frame.Width - toggleWidth - Px(6), Px(6), toggleWidth, frame.Height - Px(12));
            }
        }
        finally
        {
            body.ResumeLayout();
            // Layout runs again after resuming so the panel recomputes its scroll range from the
            // new AutoScrollMinSize.
            body.PerformLayout();
            placing = false;
        }
    }

    /// <summary>
    /// Switching mode discards the password and any captcha because the two forms share those
    /// fields; passing an empty message clears the status text instead of showing the account
    /// description.
    /// </summary>
    private async Task ToggleModeAsync()
    {
        if (busy || closing || host.SignedInAccount is not null) return;
        registerMode = !registerMode;
        password.Clear();
        captchaInput.Clear();
        captcha = null;
        captchaImage.Image?.Dispose();
        captchaImage.Image = null;
        RefreshControls("");
        FitWindow(false);
        // Scrolling back to the top before PlaceControls makes the new layout start from an
        // unscrolled origin.
        body.AutoScrollPosition = Point.Empty;
        PlaceControls();
        account.Focus();
        // Entering register mode loads a captcha at once, since SubmitAsync refuses a registration
        // without one.
        if (registerMode) await RefreshCaptchaAsync();
    }

    private async Task RefreshCaptchaAsync()
    {
        // Only meaningful in register mode; it also uses the busy flag, so it cannot overlap
        // ExecuteAsync.
        if (busy || closing || host.AccountPreview || !registerMode) return;
        busy = true;
        // The previous challenge is dropped before the request, so a failed load leaves captcha
        // null and blocks registration until a reload succeeds.
        captcha = null;
        captchaInput.Clear();
        RefreshControls("正在加载验证码……");
        string? error = null;
        try
        {
            var challenge = await host.GetAccountCaptchaAsync(lifetime.Token);
            if (closing || IsDisposed) return;
            var image = CaptchaRenderer.Render(challenge.Svg);
            // The previous image is disposed before being replaced so its GDI resources are
            // released; the challenge is stored only after rendering succeeds.
            captchaImage.Image?.Dispose();
            captchaImage.Image = image;
            captcha = challenge;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            error = "验证码加载失败，请点击「换一张」重试。";
        }
        finally
        {
            busy = false;
            // The finally block always clears busy, but updates the controls only when the window
            // is still open.
            if (!closing && !IsDisposed)
            {
                RefreshControls(error);
                captchaInput.Select();
            }
        }
    }

    private async Task SubmitAsync()
    {
        if (busy || closing || host.AccountPreview)
        {
            return;
        }
        // The login is trimmed but the password is used exactly as typed; both are captured before
        // the await so later edits do not change what is sent.
        var login = account.Text.Trim();
        var typedPassword = password.Text;
        if (login.Length == 0 || typedPassword.Length == 0)
        {
            RefreshControls("请填写手机号 / 邮箱和密码。");
            return;
        }
        if (registerMode && captcha is null)
        {
            RefreshControls("请先加载验证码，再人工填写。");
            return;
        }
        var created = false;
        var submittedRegistration = false;
        // In register mode the account is created first and then signed in with the same
        // credentials; in login mode only the sign-in runs.
        await ExecuteAsync(async ct =>
        {
            if (registerMode)
            {
                submittedRegistration = true;
                await host.RegisterAccountAsync(login, email.Text, typedPassword, captcha!.Token, captchaInput.Text, agreement.Checked, ct);
                created = true;
                // Leaving register mode here means ExecuteAsync's final RefreshControls already
                // shows the signed-in or login view, even if the sign-in step then fails.
                registerMode = false;
                password.Clear();
                captchaInput.Clear();
                captcha = null;
            }
            try
            {
                await host.SignInAccountAsync(login, typedPassword, ct);
                password.Clear();
            }
            catch (Exception) when (created && !lifetime.IsCancellationRequested)
            {
                throw new SoftwareRegistrationException("CREATED_LOGIN_PENDING", host.SignedInAccount is null
                    ? "账号已创建，请使用刚才的账号登录。后续登录未完成，请检查网络后重试。"
                    : "账号已创建并登录，使用权校验未完成，请重新检查使用权。");
            }
        });
        if (closing || IsDisposed) return;
        // After a successful creation the mode has changed, so the window height is refitted and
        // the login is put back into the account field for a retry.
        if (created)
        {
            FitWindow(false);
            account.Text = login;
        }
        else if (submittedRegistration && registerMode)
        {
            var error = status.Text;
            await RefreshCaptchaAsync();
            if (!closing && !IsDisposed) RefreshControls(error);
        }
    }

    private async Task ClaimDisplayedTrialAsync()
    {
        // Nothing happens unless RefreshControls last offered a trial; the shown day count is what
        // gets claimed.
        if (displayedTrialDays is { } days)
        {
            await ExecuteAsync(ct => host.ClaimAccountTrialAsync(days, ct), trialRequest: true);
        }
    }

    /// <summary>
    /// Runs a host action with the lifetime token while busy is set, turns failures into a status
    /// message, and closes the gating dialog with OK when the action succeeds and the host then
    /// reports access.
    /// </summary>
    private async Task ExecuteAsync(Func<CancellationToken, Task> action, bool trialRequest = false)
    {
        if (busy || closing || host.AccountPreview)
        {
            return;
        }
        busy = true;
        RefreshControls("正在连接 VeltaVel……");
        string? error = null;
        try
        {
            await action(lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation not caused by closing is treated as a timeout; one caused by closing
            // leaves error null and the UI untouched.
            if (!lifetime.IsCancellationRequested)
            {
                error = "请求超时，请检查网络后重试。";
            }
        }
        catch (SoftwareRegistrationException ex)
        {
            error = ex.Message;
        }
        catch (SoftwareAccountException ex)
        {
            error = ex.Message;
            // A conflict on a trial claim triggers an account refresh so the trial state is
            // re-read. The returns still run the finally block, which shows the conflict message
            // already stored in error and does not close the dialog.
            if (trialRequest && ex.StatusCode == HttpStatusCode.Conflict)
            {
                try
                {
                    await host.RefreshAccountAsync(lifetime.Token);
                    return;
                }
                catch
                {
                    return;
                }
            }
        }
        catch
        {
            error = "暂时无法核对账号与软件使用权，请检查网络后重试。";
        }
        finally
        {
            busy = false;
            if (!closing && !IsDisposed)
            {
                RefreshControls(error);
                // Only a success with no error message can close the gate, and only when the host
                // now reports access.
                if (error is null && requireAccess && host.HasAccountAccess)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }
    }

    private void RefreshControls(string? message = null)
    {
        var signedIn = host.SignedInAccount is not null;
        var idle = !busy;
        // Inputs depend only on the busy flag, while network actions and links are also disabled
        // in preview mode.
        var actionsEnabled = idle && !host.AccountPreview;
        subtitle.Text = signedIn ? "小红书达人BD助手 · 账号管理" : registerMode ? "欢迎注册leeeai.com账号" : "欢迎登录leeeai.com账号";
        accountLabel.Text = registerMode ? "手机号" : "手机号 / 邮箱";
        account.PlaceholderText = registerMode ? "请输入 11 位手机号" : "请输入手机号或邮箱";
        password.PlaceholderText = registerMode ? "6 位英文字母或数字" : "请输入密码";
        account.MaxLength = registerMode ? 11 : 254;
        // Sign-in fields, submit and the mode link show only when signed out; register-only fields
        // also need register mode; the signed-in section shows only with a session.
        accountLabel.Visible = accountFrame.Visible = passwordLabel.Visible = passwordFrame.Visible = submit.Visible = mode.Visible = !signedIn;
        emailLabel.Visible = emailFrame.Visible = captchaLabel.Visible = captchaFrame.Visible = captchaImage.Visible = captchaRefresh.Visible = agreement.Visible = registerMode && !signedIn;
        terms.Visible = privacy.Visible = registerMode && !signedIn;
        forgot.Visible = legacyHelp.Visible = !signedIn && !registerMode;
        foreach (var input in new Control[] { account, email, password, captchaInput, agreement,
            passwordToggle, mode, legacyHelp })
        {
            input.Enabled = idle;
        }
        foreach (var action in new Control[] { submit, trial, refresh, website, signOut, forgot,
            captchaRefresh, terms, privacy })
        {
            action.Enabled = actionsEnabled;
        }
        submit.Text = busy ? "请稍候……" : registerMode ? "创建账号" : "登录";
        mode.Text = registerMode ? "已有账号？返回登录" : "还没有账号？立即注册";
        mode.TextAlign = ContentAlignment.MiddleCenter;
        forgot.TextAlign = ContentAlignment.MiddleRight;
        // A trial is offered only when signed in and the status allows a claim; the day count is
        // stored for ClaimDisplayedTrialAsync.
        displayedTrialDays = signedIn && host.CurrentAccountStatus is { CanClaimTrial: true, TrialDays: var days } ? days : null;
        trial.Visible = displayedTrialDays is not null;
        trial.Text = displayedTrialDays is int trialDays ? $"申请 {FormatTrialDuration(trialDays)}试用并进入" : "核对试用资格";
        refresh.Visible = signOut.Visible = website.Visible = close.Visible = legacyHint.Visible = signedIn;
        // While gating without access, the close button is labelled as exiting the application.
        close.Text = requireAccess && !host.HasAccountAccess ? "退出软件" : "关闭";
        // Enter triggers the trial button when a trial is offered, otherwise refresh when signed
        // in, and submit when signed out.
        AcceptButton = signedIn
            ? trial.Visible ? trial : refresh
            : submit;
        // A null message falls back to the account description, while an empty string explicitly
        // clears the status.
        status.Text = message ?? DescribeStatus();
        status.Visible = status.Text.Length > 0;
        // Messages given while idle are shown in the error colour; progress messages and the
        // account description use the muted colour.
        status.ForeColor = !busy && message is { Length: > 0 } ? Color.FromArgb(0x96, 0x20, 0x20) : Ui.Muted;
        PlaceControls();
        // Non-empty messages are scrolled into view so feedback stays visible in a scrolled form.
        if (Visible && message is { Length: > 0 })
        {
            body.ScrollControlIntoView(status);
        }
    }

    /// <summary>
    /// One day is spelled out with its hours; any other count shows only the number of days.
    /// </summary>
    private static string FormatTrialDuration(int days) =>
        days == 1 ? "1 天（24 小时）" : $"{days} 天";

    /// <summary>
    /// Builds the signed-in summary: account id and points, one line on usage rights, and the
    /// monthly allowance. The usage line reports an expiry when access is active with a known
    /// expiry, else a claimable trial, else that access is not open.
    /// </summary>
    private string DescribeStatus()
    {
        var session = host.SignedInAccount;
        if (session is null)
        {
            return "";
        }
        var status = host.CurrentAccountStatus;
        // A session without a fetched status yields a prompt to re-check instead of the full
        // summary.
        if (status is null)
        {
            return $"账号 #{session.UserId} 已登录，使用权尚未核对，请重新检查。";
        }
        var applicability = status is { Active: true, ExpiresAt: { } expiresAt } ? $"使用权有效至 {expiresAt.ToLocalTime():yyyy-MM-dd HH:mm}"
            : status is { CanClaimTrial: true, TrialDays: { } trialDays } ? $"本账号可申请一次 {FormatTrialDuration(trialDays)}试用，有效期从领取成功时算起。"
            : "当前使用权未开通或已到期，可前往本产品官网开通。";
        return $"账号 #{session.UserId} · 可用积分 {status.Points:N0}\n{applicability}\n" +
               $"{status.MonthlyPoints:N0} 积分 / 1 个自然月 · 适用于小红书千帆版。\n官网开通后请返回重新检查。付款与到账以原订单及服务端权益为准。";
    }

    /// <summary>
    /// Opens the product website path in the default browser through the shell; it does nothing
    /// while busy or in preview, and a launch failure is shown as a status message.
    /// </summary>
    private void OpenWebsite(string path)
    {
        if (busy || host.AccountPreview)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("https://www.veltavel.com" + path) { UseShellExecute = true });
        }
        catch
        {
            RefreshControls("无法打开浏览器，请访问 www.veltavel.com 对应页面。");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Dispose can run without FormClosing, so the token is cancelled here if closing did
            // not already do it.
            if (!closing)
            {
                closing = true;
                lifetime.Cancel();
            }
            captchaImage.Image?.Dispose();
            captchaImage.Image = null;
            brand.Image?.Dispose();
            brand.Image = null;
            // The token source is disposed only when no request is running at this point.
            if (!busy)
            {
                lifetime.Dispose();
            }
            // These fonts are created by the constructor and owned by the dialog, so they are
            // released with it.
            bodyFont.Dispose();
            labelFont.Dispose();
            inputFont.Dispose();
            actionFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Panel that draws a rounded border around its child input and redraws it when focus moves in
    /// or out.
    /// </summary>
    private sealed class InputFrame : Panel
    {
        internal InputFrame()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>
        /// Each added child's focus events trigger a repaint, because ContainsFocus changes without
        /// the panel repainting on its own.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            var control = e.Control;
            if (control is null)
            {
                return;
            }
            control.GotFocus += RedrawBorder;
            control.LostFocus += RedrawBorder;
        }

        /// <summary>
        /// Handlers are removed when a child leaves, so the panel no longer repaints for controls
        /// it does not contain.
        /// </summary>
        protected override void OnControlRemoved(ControlEventArgs e)
        {
            var control = e.Control;
            if (control is not null)
            {
                control.GotFocus -= RedrawBorder;
                control.LostFocus -= RedrawBorder;
            }
            base.OnControlRemoved(e);
        }
        private void RedrawBorder(object? sender, EventArgs e) => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Very small frames are skipped, since the inset and radius calculations below need a
            // few pixels to work with.
            if (Width < 4 || Height < 4)
            {
                return;
            }
            var scale = this.DeviceDpi / 96f;
            // The border is 2 scaled pixels when focused and 1 otherwise, inset by half its
            // thickness so the stroke stays inside the panel. Example at 144 DPI, focused:
            // thickness 3, inset 1.5, radius min(18, smaller side - 3).
            var thickness = (ContainsFocus ? 2f : 1f) * scale;
            var inset = thickness / 2;
            var radius = Math.Min(12f * scale, Math.Min(Width, Height) - thickness);
            using var path = new GraphicsPath();
            path.AddRoundedRectangle(new RectangleF(inset, inset, Width - thickness, Height - thickness), new SizeF(radius, radius));
            using var pen = new Pen(ContainsFocus ? AccountGreen : Color.FromArgb(0x8B, 0x9F, 0x96), thickness);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawPath(pen, path);
        }
    }
}
