/*
 * A WinForms dialog that turns a CSV or .xlsx contact list into an import result. The user picks a
 * file and a source platform, and the file is parsed on a background thread into a preview. The
 * preview shows the accepted rows and the reasons rows were skipped. Only on confirmation is that
 * preview exposed as Result, with DialogResult.OK. Any change to the path, the platform or the
 * platform-column checkbox calls InvalidatePreview, which bumps a revision counter so a parse
 * still running discards its output. A SHA-256 of the file, taken around parsing and again at
 * confirm time, ties the confirmed result to the same file bytes.
 */
using System.Windows.Forms;
using DarenAssist.Core.Domain;
using DarenAssist.Core.Import;

namespace DarenAssist.App;

public sealed class ImportListForm : Form
{
    private readonly TextBox _path;
    private readonly ComboBox _platform;
    private readonly CheckBox _usePlatformColumn;
    private readonly Button _previewButton, _confirm;
    private readonly Label _summary;
    private readonly DataGridView _grid;
    private readonly TextBox _issues;
    private readonly TabPage _listPage, _issuesPage;
    private readonly Label _empty;
    /// <summary>
    /// Output of the last preview that completed and is still current. It is null after every
    /// invalidation, and ConfirmImport does nothing while it is null.
    /// </summary>
    private ImportResult? _preview;
    /// <summary>
    /// Hex SHA-256 of the file as read before parsing; ConfirmImport compares it with a fresh hash.
    /// </summary>
    private string? _previewHash;
    /// <summary>
    /// Incremented by each InvalidatePreview. PreviewAsync captures it before awaiting and drops
    /// its result if the value has moved on.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Set only by ConfirmImport after the hash matches, so callers should read it only when the
    /// dialog returns OK.
    /// </summary>
    public ImportResult? Result { get; private set; }
    public string SourcePath => _path.Text;

    public ImportListForm(IEnumerable<string>? existingPlatforms = null)
    {
        _path = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, PlaceholderText = "尚未选择文件 · 支持 CSV / Excel (.xlsx)" };
        _platform = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = Ui.Px(170) };
        _usePlatformColumn = new() { AutoSize = true, Text = "按文件中的平台列分别导入（空值用左侧平台）" };
        _previewButton = new() { AutoSize = true, Text = "重新预览" };
        _confirm = new() { AutoSize = true, Text = "确认导入", Enabled = false };
        _summary = new() { Dock = DockStyle.Fill, AutoSize = true, Text = "选择文件与平台后预览，确认前不会写入名单。", Padding = new(0, Ui.Px(5), 0, Ui.Px(5)) };
        _grid = CreateGrid();
        _issues = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        _listPage = new("待导入名单"); _issuesPage = new("检查提示");
        _empty = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Muted, Text = "选择文件后，名单会显示在这里。\r\n预览不会写入联系人库。" };
        Text = "导入名单 — 选择平台 · 核对数据"; Ui.StyleForm(this, 1120, 780);
        // Each minimum is capped by the size StyleForm gave the window, so the minimum never
        // exceeds the starting size.
        MinimumSize = new(Math.Min(Ui.Px(860), Width), Math.Min(Ui.Px(610), Height));
        // Catalog names come first, then caller-supplied ones; blanks are dropped. Deduplication
        // ignores case and keeps the first spelling, so "ABC" followed by "abc" leaves only "ABC".
        foreach (var platform in PlatformCatalog.Names.Concat(existingPlatforms ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            _platform.Items.Add(platform);
        // Set before the TextChanged handler is attached below, so this default does not run
        // InvalidatePreview.
        _platform.Text = "小红书";

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new(Ui.Px(20)) };
        // Eight rows: header, section label, file picker (fixed 44), options, hint text (fixed
        // 58), summary, tabs taking all remaining height, and footer (fixed 54).
        root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Absolute, Ui.Px(44))); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Absolute, Ui.Px(58))); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, Ui.Px(54)));
        root.Controls.Add(Ui.PageHeader("导入名单", "先选择文件与来源平台，再核对预览；确认后才会添加到联系人库。"), 0, 0); root.Controls.Add(Ui.SectionLabel("1  选择文件与来源平台"), 0, 1);
        var picker = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 }; picker.ColumnStyles.Add(new(SizeType.Percent, 100)); picker.ColumnStyles.Add(new(SizeType.AutoSize)); picker.ColumnStyles.Add(new(SizeType.AutoSize));
        // Assigning _path.Text fires TextChanged, which invalidates first; PreviewAsync then
        // parses the newly chosen file. Cancelling the dialog leaves everything unchanged.
        var browse = new Button { Text = "选择名单文件…", AutoSize = true }; browse.Click += async (_, _) => { using var dlg = new OpenFileDialog { Filter = "支持的名单 (*.csv;*.xlsx)|*.csv;*.xlsx|Excel 工作簿 (*.xlsx)|*.xlsx|CSV 文本 (*.csv)|*.csv", Title = "选择添加名单" }; if (dlg.ShowDialog(this) != DialogResult.OK) return; _path.Text = dlg.FileName; await PreviewAsync(); };
        var template = new Button { Text = "保存导入模板…", AutoSize = true }; template.Click += (_, _) => SaveTemplate(); picker.Controls.Add(_path, 0, 0); picker.Controls.Add(browse, 1, 0); picker.Controls.Add(template, 2, 0); _path.Margin = new(0, Ui.Px(3), Ui.Px(10), 0); root.Controls.Add(picker, 0, 2);
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new(0, Ui.Px(5), 0, Ui.Px(5)) };
        options.Controls.Add(new Label { Text = "来源平台", AutoSize = true, Padding = new(0, Ui.Px(6), Ui.Px(3), 0) });
        _platform.Margin = new(0, Ui.Px(2), Ui.Px(16), 0); _usePlatformColumn.Margin = new(0, Ui.Px(6), Ui.Px(16), Ui.Px(6));
        options.Controls.Add(_platform); options.Controls.Add(_usePlatformColumn); options.Controls.Add(_previewButton);
        // Every input edit throws away the current preview, so Confirm can never apply a preview
        // built from different settings.
        _previewButton.Click += async (_, _) => await PreviewAsync(); _platform.TextChanged += (_, _) => InvalidatePreview(); _usePlatformColumn.CheckedChanged += (_, _) => InvalidatePreview(); _path.TextChanged += (_, _) => InvalidatePreview();
        root.Controls.Add(options, 0, 3);
        root.Controls.Add(new Label { Text = "7 列模板：达人ID、昵称、微信号、手机、带货销售额、粉丝数、联系方式采集时间。\r\n平台可直接输入新名称；无微信号和手机号的行会跳过。未注明时区的时间按北京时间解析。", Dock = DockStyle.Fill, ForeColor = Ui.Muted, Padding = new(0, Ui.Px(3), 0, 0) }, 0, 4);

        _summary.BackColor = Ui.Canvas; _summary.ForeColor = Ui.Ink; _summary.Padding = new(Ui.Px(10), Ui.Px(9), Ui.Px(10), Ui.Px(9));
        _summary.Text = "2  核对预览 · 请先选择文件";
        root.Controls.Add(_summary, 0, 5);
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new(Ui.Px(16), Ui.Px(6)) };
        // _empty sits over the grid and is brought to the front; toggling its Visible switches
        // between the placeholder and the grid.
        _listPage.Padding = new(Ui.Px(1)); _listPage.BackColor = Ui.Surface; _listPage.Controls.Add(_grid); _listPage.Controls.Add(_empty); _empty.BringToFront();
        _issuesPage.Padding = new(Ui.Px(10)); _issuesPage.BackColor = Ui.Surface; _issues.BorderStyle = BorderStyle.None; _issues.Text = "预览后，这里会列出跳过的行及原因。"; _issuesPage.Controls.Add(_issues);
        tabs.TabPages.AddRange([_listPage, _issuesPage]); root.Controls.Add(tabs, 0, 6);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty, Padding = new(0, Ui.Px(10), 0, 0) };
        // Cancel carries DialogResult.Cancel and closes without touching Result. Confirm has no
        // DialogResult, so the form stays open until ConfirmImport sets one.
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true }; _confirm.Click += (_, _) => ConfirmImport(); actions.Controls.Add(_confirm); actions.Controls.Add(cancel);
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty }; footer.ColumnStyles.Add(new(SizeType.Percent, 100)); footer.ColumnStyles.Add(new(SizeType.Absolute, Ui.Px(280)));
        footer.Controls.Add(new Label { Text = "库内重复联系人会跳过，原资料与状态不变。", Dock = DockStyle.Fill, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleLeft }, 0, 0); actions.WrapContents = false; footer.Controls.Add(actions, 1, 0); root.Controls.Add(footer, 0, 7);
        // The second argument marks the confirm button as the primary style. The fixed sizes set
        // afterwards override the AutoSize used during styling.
        foreach (var b in (Button[])[browse, template, _previewButton, _confirm, cancel]) Ui.StyleButton(b, b == _confirm); _confirm.AutoSize = false; _confirm.Size = new(Ui.Px(180), Ui.Px(36)); cancel.AutoSize = false; cancel.Size = new(Ui.Px(76), Ui.Px(36));
        Controls.Add(root);
        // Lets Esc close the dialog as a cancel.
        CancelButton = cancel;
    }

    private void InvalidatePreview()
    {
        // Bumping the revision is what makes an in-flight PreviewAsync ignore its result or error.
        _revision++;
        _preview = null;
        _previewHash = null;
        Result = null;
        _confirm.Enabled = false;
        _confirm.Text = "确认导入";
        _grid.DataSource = null;
        _empty.Visible = true;
        _empty.Text = "文件或平台已改变，请重新预览。\r\n确认前不会写入联系人库。";
        _listPage.Text = "待导入名单";
        _issuesPage.Text = "检查提示";
        _issues.Clear();
        _summary.Text = "2  核对预览 · 文件或平台已改变，请重新预览";
    }

    private async Task PreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(_path.Text))
        {
            MessageBox.Show(this, "请先选择 CSV 或 Excel (.xlsx) 名单。", "导入名单");
            return;
        }
        if (string.IsNullOrWhiteSpace(_platform.Text))
        {
            MessageBox.Show(this, "请选择或输入来源平台。", "导入名单");
            _platform.Focus();
            return;
        }

        // Invalidating first discards any older preview still running and keeps Confirm disabled
        // while this parse runs.
        InvalidatePreview();
        // Revision, path and options are captured on the UI thread, because the background task
        // must not read controls.
        var revision = _revision;
        var path = _path.Text;
        var options = new ImportOptions(_platform.Text.Trim(), _usePlatformColumn.Checked, true);
        // Re-enabled in finally. The browse button stays active, so a second preview can start,
        // and the revision check settles which one wins.
        _previewButton.Enabled = false;
        _summary.Text = "2  核对预览 · 正在解析名单…";
        _empty.Text = "正在读取名单，请稍候…";
        try
        {
            // Hashing and parsing run on the thread pool. The continuation resumes on the UI
            // thread through the WinForms synchronization context.
            var (preview, hash) = await Task.Run(() =>
            {
                var before = FileHash(path);
                var result = new TalentFileImporter().ImportFile(path, DateTime.UtcNow, options);
                var after = FileHash(path);
                // Differing hashes mean the file was rewritten mid-parse. The IOException goes to
                // the catch below, and the pre-parse hash is the one kept.
                if (after != before)
                    throw new IOException("名单文件在解析期间发生变化，请保存文件后重新预览。");
                return (result, before);
            });
            // The form may have closed, or inputs may have changed, while parsing; in either case
            // this stale result is dropped.
            if (IsDisposed || revision != _revision) return;
            _preview = preview;
            _previewHash = hash;
            // AutoGenerateColumns turns the anonymous type's property names into column headers.
            // Followers prefers the original text and falls back to the number. A missing
            // collection time shows as an empty string, and other times are shown in local time.
            _grid.DataSource = _preview.Talents.Select(t => new
            {
                昵称 = t.Name,
                平台 = t.Platform,
                达人ID = t.DarenId,
                微信号 = t.WechatId,
                手机号 = t.Phone,
                带货销售额 = t.SalesVolume,
                粉丝数 = t.FollowersText ?? t.Followers?.ToString(),
                采集时间 = t.CollectedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? ""
            }).ToList();
            _summary.Text = $"2  核对预览   ·   共 {_preview.TotalRows} 行   ·   可导入 {_preview.Talents.Count} 位   ·   跳过 {_preview.Skipped.Count} 行（无联系方式 {_preview.NoContactCount} / 文件内重复 {_preview.DuplicateCount}）";
            // File-level warnings are listed first, then one line per skipped row with its line
            // number.
            var lines = _preview.Warnings.Concat(_preview.Skipped.Select(s => $"第 {s.LineNumber} 行：{s.Reason}"));
            _issues.Text = string.Join(Environment.NewLine, lines);
            _listPage.Text = $"待导入名单（{_preview.Talents.Count}）";
            _issuesPage.Text = $"检查提示（{_preview.Warnings.Count + _preview.Skipped.Count}）";
            // The overlay shows only when nothing is importable; its text is updated either way so
            // it is correct if later shown.
            _empty.Visible = _preview.Talents.Count == 0;
            _empty.Text = "没有可导入的联系人。\r\n请查看「检查提示」，补充联系方式后重新预览。";
            // The reassurance text appears only when there are neither warnings nor skipped rows.
            if (_issues.Text.Length == 0)
                _issues.Text = "字段读取完整，可以确认导入。至少有微信号或手机号才会入库；同平台达人ID重复不会覆盖已有记录。";
            _confirm.Enabled = _preview.Talents.Count > 0;
            _confirm.Text = $"确认导入 {_preview.Talents.Count} 位";
        }
        catch (Exception ex)
        {
            // Errors from a preview that is no longer current, or that finished after the form
            // closed, are dropped silently.
            if (!IsDisposed && revision == _revision)
            {
                _summary.Text = "2  核对预览 · 解析失败，未写入任何名单";
                _issues.Text = ex.Message;
                _issuesPage.Text = "检查提示（解析失败）";
                _empty.Text = "无法读取名单。\r\n请查看「检查提示」中的原因后重新选择文件。";
            }
        }
        finally
        {
            // Runs on success, failure and stale results alike, so the button never stays disabled
            // while the form lives.
            if (!IsDisposed) _previewButton.Enabled = true;
        }
    }

    private void ConfirmImport()
    {
        // Returns silently when there is no current preview or no importable rows.
        if (_preview is null || _preview.Talents.Count == 0 || string.IsNullOrWhiteSpace(_platform.Text))
            return;
        try
        {
            // The file is rehashed right before accepting. If it changed since the preview, the
            // preview is thrown away instead of importing rows that no longer match the file.
            if (_previewHash != FileHash(_path.Text))
            {
                InvalidatePreview();
                MessageBox.Show(this, "名单文件在预览后发生了变化，请重新预览再导入。", "文件已改变");
                return;
            }
            // The exact preview object is handed back without reparsing; setting DialogResult
            // closes the modal dialog.
            Result = _preview;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // Reached when the file can no longer be opened for hashing, for example because it
            // was moved. The preview is invalidated in that case as well.
            InvalidatePreview();
            MessageBox.Show(this, $"无法确认名单文件：{ex.Message}", "导入名单");
        }
    }

    private void SaveTemplate()
    {
        // AddExtension appends the selected filter's extension if the user types a name without
        // one.
        using var dialog = new SaveFileDialog
        {
            FileName = "微信添加名单模板.xlsx",
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|CSV 文本 (*.csv)|*.csv",
            Title = "保存空白导入模板",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The importer writes the blank template to the chosen path; any failure is reported
            // in the message box below.
            TalentFileImporter.SaveTemplate(dialog.FileName);
            MessageBox.Show(this, "模板已保存，字段与提供的联系人表一致。请保留表头，每行填写一位联系人；至少填写微信号或手机。导入时选择来源平台。", "导入模板");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"保存模板失败：{ex.Message}", "导入模板");
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns uppercase hex. Open or read errors
    /// propagate to the caller, and both callers catch them.
    /// </summary>
    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static DataGridView CreateGrid()
    {
        // Read-only grid whose columns come from the bound data and stretch to fill the width;
        // Ui.StyleGrid then applies the shared look.
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Color.FromArgb(231, 237, 233), EnableHeadersVisualStyles = false, ColumnHeadersHeight = Ui.Px(38), ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing };
        Ui.StyleGrid(grid);
        return grid;
    }
}
