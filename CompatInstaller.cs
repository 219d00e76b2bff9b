/*
 * A Windows Forms window that finds Photoshop installations, checks online for the latest plug-in
 * package and copies it into the chosen installation's Plug-ins folder. When the window is shown,
 * Scan fills the picker from CompatBackend.Detect, then Check fetches version data through
 * OnlinePackage.FetchAsync and keeps the resulting package in the shared CompatBackend.package.
 * Install reuses that package, or runs Check(true) when none is held, then copies and verifies.
 * The busy, scanning, valid and current flags coordinate the event handlers: scanning stops
 * programmatic selection changes from starting checks, busy blocks re-entry, and SetBusy
 * recomputes every button state from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyTitle("瞬境AI-Windows安装器-3.268.17.14")]
[assembly: System.Reflection.AssemblyVersion("3.268.17.14")]

public class CompatInstaller : Form
{
    VersionPicker versions = new VersionPicker();
    Label status = new Label(), version = new Label(), count = new Label();
    ThinProgress activity = new ThinProgress();
    Button install = new SoftButton(), refresh = new SoftButton(), browse = new SoftButton();
    /// <summary>
    /// busy is set only through SetBusy. scanning is true while the picker is rewritten in code.
    /// current means the installed plug-in matched the latest version at the last check. valid
    /// means the last Check finished without an exception. explicitTarget means the user chose the
    /// selection, so Scan keeps it.
    /// </summary>
    bool busy, scanning, current, valid, explicitTarget;
    /// <summary>
    /// Latest version string reported by the online fetch; it feeds the footer label and the
    /// post-install verification.
    /// </summary>
    string latest;
    /// <summary>
    /// One token shared by every Check; it is cancelled when the form closes outside an install.
    /// </summary>
    CancellationTokenSource cancel = new CancellationTokenSource();

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With --uninstall the plug-in is removed from every detected Photoshop, without the
            // window. A backup folder that could not be deleted is named in a message box.
            if (args.Contains("--uninstall"))
            {
                foreach (var target in CompatBackend.Detect())
                {
                    var kept = CompatBackend.UninstallFrom(Path.Combine(target.Path, "Plug-ins"), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                    if (kept != null) MessageBox.Show("瞬境AI 已卸载，旧文件保存在 " + kept + "。", "瞬境AI");
                }
                // Uninstall mode exits with 0 whatever UninstallFrom returns.
                return 0;
            }
            using (var form = new CompatInstaller())
            {
                // Smoke mode shows the window and closes it after 1.5 seconds without scanning or
                // checking.
                if (args.Contains("--smoke"))
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 1500 };
                    timer.Tick += delegate { timer.Stop(); form.Close(); };
                    form.Shown += delegate { timer.Start(); };
                }
                else form.Shown += async (s, e) => { form.Scan(); await form.Check(false); };
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception ex) { MessageBox.Show(ex.ToString(), "瞬境AI 启动错误"); return 1; }
    }

    /// <summary>
    /// Creates a label at unscaled coordinates. A label whose origin falls in the sidebar column (x
    /// 54 to 62, y 126 to 490) is moved into the first SoftPanel with panel-relative coordinates.
    /// For example, (62, 154) becomes (26, 35) inside the panel at (36, 119).
    /// </summary>
    Label TextAt(string text, int x, int y, int w, int h, float size)
    {
        var label = new Label
        {
            Text = text, Location = new Point(x, y), Size = new Size(w, h),
            Font = NativeStyle.Font(size), ForeColor = NativeStyle.Ink,
            BackColor = Color.Transparent
        };
        // The sidebar colour is applied even when no panel exists yet.
        if (x >= 54 && x <= 62 && y >= 126 && y < 491) label.BackColor = NativeStyle.Side;
        var left = Controls.OfType<SoftPanel>().FirstOrDefault();
        if (left != null && x >= 54 && x <= 62 && y >= 126 && y < 491)
        {
            label.Location = new Point(x - left.Left, y - left.Top);
            label.BackColor = NativeStyle.Side;
            left.Controls.Add(label);
        }
        else Controls.Add(label);
        label.BringToFront();
        return label;
    }

    /// <summary>
    /// Buttons get a fixed height of 40; callers may change it afterwards, as the quit and install
    /// buttons do.
    /// </summary>
    void ButtonAt(Button b, string text, int x, int y, int w)
    {
        b.Text = text; b.SetBounds(x, y, w, 40);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(207, 215, 229);
        b.BackColor = Color.White;
        Controls.Add(b);
    }

    public CompatInstaller()
    {
        SuspendLayout();
        // Scaling is off, so every coordinate below is in unscaled pixels; ApplyDpi at the end of
        // the constructor scales the finished layout.
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        Font = NativeStyle.Font(14F);
        Text = "瞬境AI·PS插件安装程序"; ClientSize = new Size(840, 590);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; BackColor = NativeStyle.Background;
        // A failure to read the executable's icon leaves the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        using (var logoStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        {
            var logo = new PictureBox { Location = new Point(36, 32), Size = new Size(46, 46), SizeMode = PictureBoxSizeMode.Zoom };
            // Image.FromStream needs its stream for the image's lifetime, so copying into a new
            // Bitmap lets both the stream and the source image be disposed.
            using (var source = Image.FromStream(logoStream)) logo.Image = new Bitmap(source);
            Controls.Add(logo);
        }
        TextAt("瞬境AI", 96, 30, 180, 40, 28F);
        TextAt("www.vendor.example", 96, 68, 220, 24, 14F);
        var visit = new SoftButton(); ButtonAt(visit, "在线使用瞬境AI", 668, 48, 136);
        visit.Click += (s, e) => OpenUrl("https://vendor.example/home");
        // The panel must exist before the sidebar labels below, because TextAt only reparents into
        // a panel it can find.
        var side = new SoftPanel { Location = new Point(36, 119), Size = new Size(225, 368) };
        Controls.Add(side); side.SendToBack();
        TextAt("让创作更简单", 62, 154, 185, 40, 28F);
        TextAt("将一百多个AI应用", 62, 208, 185, 24, 14F).ForeColor = NativeStyle.Muted;
        TextAt("安装到PS中", 62, 233, 185, 24, 14F).ForeColor = NativeStyle.Muted;
        foreach (var item in new[] { "PS断网也可以使用", "无需租赁云端显卡", "无需高配电脑主机", "不会占用电脑性能", "可多并发生成任务" }.Select((text, index) => new { text, index }))
        {
            // Rows sit at y = 330 + index × 29, so the five items fall at 330 to 446, all inside
            // the sidebar range that TextAt moves into the panel.
            var label = TextAt(item.text, 62, 330 + item.index * 29, 185, 24, 14F);
            label.BackColor = NativeStyle.Side; label.ForeColor = NativeStyle.Muted;
        }

        TextAt("选择安装位置", 294, 125, 420, 42, 26F);
        TextAt("选择一个 Photoshop 版本，即可开始安装。", 294, 170, 510, 28, 14F);
        TextAt("Photoshop 版本", 294, 218, 220, 26, 14F);
        // From here on, the count field refers to this label rather than to the one its
        // initializer created.
        count = TextAt("发现 0 个可用版本", 600, 218, 204, 26, 13F); count.TextAlign = ContentAlignment.TopRight; count.ForeColor = NativeStyle.Muted;
        activity.SetBounds(294, 369, 510, 4); activity.Visible = false; Controls.Add(activity);
        versions.SetBounds(294, 247, 510, 46); versions.DisplayMember = "Label"; Controls.Add(versions);
        // Only user selections should trigger a check; the guard skips changes made during Scan or
        // browsing and changes made while a check or install runs.
        versions.SelectedIndexChanged += async (s, e) =>
        {
            if (scanning || busy) return;
            explicitTarget = true;
            await Check(false);
        };
        ButtonAt(browse, "手动选择目录", 294, 307, 112); ButtonAt(refresh, "重新检测", 418, 307, 90);
        browse.Click += async (s, e) =>
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择包含 Photoshop.exe 的目录";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var selectedTarget = CompatBackend.ReadTarget(dialog.SelectedPath);
                // ReadTarget returns null for a folder it does not accept as a supported
                // installation.
                if (selectedTarget == null) { MessageBox.Show(this, "请选择 Photoshop 23.3 或更高版本。"); return; }
                // Raising scanning keeps the SelectedItem change from starting a second Check;
                // Check is called explicitly below.
                scanning = true;
                // Paths are compared case-insensitively, so picking an already listed folder
                // selects it instead of adding a duplicate.
                var found = versions.Items.Cast<PhotoshopTarget>().FirstOrDefault(x => string.Equals(x.Path, selectedTarget.Path, StringComparison.OrdinalIgnoreCase));
                if (found == null) versions.Items.Add(selectedTarget);
                versions.SelectedItem = found ?? selectedTarget;
                explicitTarget = true; scanning = false;
                await Check(false);
            }
        };
        refresh.Click += async (s, e) => { Scan(); await Check(false); };
        status.SetBounds(294, 378, 510, 110); status.ForeColor = Color.FromArgb(70, 91, 121); Controls.Add(status);
        TextAt("安装完成后，重启 Photoshop 即可使用。", 36, 521, 430, 22, 13F);
        version = TextAt("在线安装 / Windows", 36, 548, 420, 22, 12F);
        var quit = new SoftButton(); ButtonAt(quit, "退出", 536, 515, 88); quit.Click += (s, e) => Close();
        ButtonAt(install, "安装或更新瞬境AI", 636, 515, 168);
        quit.Height = 48; install.Height = 48;
        install.BackColor = NativeStyle.Blue; install.ForeColor = Color.White;
        // The button stays off until a completed Check re-enables it through SetBusy.
        install.Enabled = false;
        install.Click += async (s, e) => await Install();
        // Closing is refused while an install runs, which is the only busy state after a valid
        // check. Otherwise a pending online fetch is cancelled.
        FormClosing += (s, e) => { if (busy && valid) e.Cancel = true; else cancel.Cancel(); };
        ResumeLayout(false); NativeStyle.ApplyDpi(this);
    }

    void ShowSuccess(PhotoshopTarget target)
    {
        using (var dialog = new Form())
        {
            dialog.SuspendLayout();
            dialog.AutoScaleMode = AutoScaleMode.None;
            dialog.Font = NativeStyle.Font(14F);
            dialog.ClientSize = new Size(440, 205); dialog.BackColor = Color.White;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false; dialog.StartPosition = FormStartPosition.CenterParent; dialog.Text = "瞬境AI";
            var title = new Label { Text = "安装成功！", Font = NativeStyle.Font(26F), ForeColor = NativeStyle.Ink, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 28, 400, 44) };
            var body = new Label { Text = "请重启 " + target.Label + "，在【增效工具】中打开瞬境AI-V3。", Font = NativeStyle.Font(15F), ForeColor = NativeStyle.Muted, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(25, 75, 390, 47) };
            var okay = new SoftButton { Text = "确定", BackColor = NativeStyle.Blue, ForeColor = Color.White, Bounds = new Rectangle(144, 136, 152, 44), DialogResult = DialogResult.OK };
            // One button serves as both accept and cancel, so Enter and Escape both close the
            // dialog.
            dialog.Controls.AddRange(new Control[] { title, body, okay }); dialog.AcceptButton = okay; dialog.CancelButton = okay;
            dialog.ResumeLayout(false); NativeStyle.ApplyDpi(dialog);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Rebuilds the picker from detection. An explicitly chosen target is kept; if detection no
    /// longer lists it but ReadTarget still accepts its path, it is appended. Otherwise
    /// DefaultTarget picks the selection, which may be none.
    /// </summary>
    void Scan()
    {
        var old = explicitTarget ? versions.SelectedItem as PhotoshopTarget : null;
        var found = CompatBackend.Detect();
        var selected = old == null ? null : found.FirstOrDefault(t => string.Equals(t.Path, old.Path, StringComparison.OrdinalIgnoreCase));
        if (selected == null && old != null) { selected = CompatBackend.ReadTarget(old.Path); if (selected != null) found.Add(selected); }
        scanning = true;
        // Selection is cleared before the items so that no stale item stays selected while the
        // list is rebuilt.
        versions.SelectedItem = null;
        versions.Items.Clear(); foreach (var target in found) versions.Items.Add(target);
        explicitTarget = selected != null;
        versions.SelectedItem = selected ?? CompatBackend.DefaultTarget(found);
        scanning = false;
    }

    void SetBusy(bool value)
    {
        busy = value; activity.Running = value;
        count.Text = "发现 " + versions.Items.Count + " 个可用版本";
        versions.Enabled = browse.Enabled = refresh.Enabled = !value;
        // Install is offered only when idle, after a valid check, with a target selected, and
        // either to reinstall a current copy or with a package in hand.
        install.Enabled = !value && valid && versions.SelectedItem != null && (current || CompatBackend.package != null);
        install.Text = current ? "重新安装瞬境AI" : "安装或更新瞬境AI";
        // Forces an immediate repaint so that the state change shows before awaited work begins.
        Invalidate(true); Update();
    }

    /// <summary>
    /// force asks for a package even when the installed copy is current; Install passes true when
    /// no package is held.
    /// </summary>
    async Task Check(bool force)
    {
        // Created on the UI thread so progress messages are posted back to it; the IsDisposed
        // check covers reports that arrive after the window is gone.
        var progress = new Progress<string>(message => { if (!IsDisposed) status.Text = message; });
        if (busy) return;
        // valid stays false on every path except success, so a failure or an empty selection
        // leaves Install disabled.
        SetBusy(true); valid = false;
        try
        {
            var selected = versions.SelectedItem as PhotoshopTarget;
            if (selected == null)
            {
                current = false;
                status.Text = versions.Items.Count == 0 ? "未发现可用版本，请手动选择 Photoshop 目录。" : "检测到多套 Photoshop，请选择平时使用的版本。";
                return;
            }
            var verifyAfterDownload = false;
            // The callback receives the latest version, archive hash and ledger hash. It returns
            // true only when the installed copy is not current, or force is set, and no matching
            // package is held.
            var p = await OnlinePackage.FetchAsync(progress, cancel.Token,
                async (latestVersion, hash, ledger) =>
                {
                    latest = latestVersion;
                    var cached = CompatBackend.package;
                    // A held package is dropped when its version or archive hash differs from the
                    // online one.
                    if (cached != null && (cached.Version != latestVersion || cached.ArchiveHash != hash))
                        CompatBackend.package = cached = null;
                    // Prefers the online ledger hash and falls back to the held package's. When
                    // both are null, current is decided after download; for example, ledger null
                    // and nothing held gives current false, a deferred verification and a callback
                    // result of true.
                    var expected = ledger ?? (cached == null ? null : cached.LedgerHash);
                    verifyAfterDownload = expected == null;
                    current = expected == null ? false : await Task.Run(() => CompatBackend.IsInstalledCurrent(selected.Path, latestVersion, expected));
                    return (!current || force) && cached == null;
                });
            // A null result keeps any package already held.
            if (p != null)
            {
                CompatBackend.package = p;
                if (verifyAfterDownload)
                    current = await Task.Run(() => CompatBackend.IsInstalledCurrent(selected.Path, p.Version, p.LedgerHash));
            }
            valid = true;
            version.Text = latest + " / Windows";
            status.Text = current && !force ? "当前插件已是最新版，如需修复可点击重新安装。" : "最新版已就绪，可直接安装。";
        }
        catch (Exception ex) { status.Text = "获取最新版失败：" + ex.Message; }
        finally { SetBusy(false); }
    }

    void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    /// <summary>
    /// Revalidates the target, obtains a package if none is held, and enforces the package's
    /// minimum host version before copying.
    /// </summary>
    async Task Install()
    {
        var t = versions.SelectedItem as PhotoshopTarget; if (t == null || busy) return;
        if (CompatBackend.ReadTarget(t.Path) == null) { MessageBox.Show(this, "Photoshop 目录已失效，请重新检测。"); return; }
        if (CompatBackend.package == null)
        {
            await Check(true);
            // When the forced Check fails, its error message is already in the status label.
            if (!valid || CompatBackend.package == null) return;
        }
        // This local shadows the version label field. Only major, minor and build are compared, so
        // file version 23.2.1 is rejected when MinimumHost is 23.3.0.
        var version = FileVersionInfo.GetVersionInfo(Path.Combine(t.Path, "Photoshop.exe"));
        if (new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart) < CompatBackend.package.MinimumHost) { MessageBox.Show(this, "此 Photoshop 版本不满足新版插件要求。"); return; }
        SetBusy(true);
        try
        {
            status.Text = "正在校验安装包并准备安装。如有传输任务，安装程序会等待任务完成，再关闭联网助手。";
            // CopyPlugin returns null, or a value meaning old files were backed up, which selects
            // the completion message.
            string migrated = await Task.Run(() => CompatBackend.CopyPlugin(Path.Combine(t.Path, "Plug-ins")));
            current = await Task.Run(() => CompatBackend.IsInstalledCurrent(t.Path, latest, CompatBackend.package.LedgerHash));
            // Thrown as an IOException so that the general handler below reports it.
            if (!current) throw new IOException("已写入文件，但未能确认安装版本，请重新检测。");
            status.Text = migrated == null ? "安装完成，请保存作品并重启 Photoshop。" : "安装完成，旧文件已备份。请保存作品并重启 Photoshop。";
            ShowSuccess(t);
        }
        catch (UnauthorizedAccessException ex)
        {
            // A message that already carries the administrator-consent text is shown unchanged;
            // any other access denial gets a generic message.
            status.Text = ex.Message.StartsWith("Windows 需要管理员授权", StringComparison.Ordinal)
                ? ex.Message : "Windows 拒绝修改所选的 Photoshop 安装目录。";
            MessageBox.Show(this, status.Text + " 请让这台电脑的管理员协助安装。", "瞬境AI");
        }
        catch (Exception ex)
        {
            var io = ex as IOException;
            // Sharing violations get advice to close the programs holding the old plug-in files.
            status.Text = io != null && CompatBackend.IsSharingError(io)
                ? "安装未完成。请关闭正在使用旧插件文件的程序后重试。" : "安装未完成：" + ex.Message;
            MessageBox.Show(this, status.Text, "瞬境AI");
        }
        finally { SetBusy(false); }
    }
}
