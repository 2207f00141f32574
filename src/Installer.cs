/*
 * Runs a borderless Windows Forms window that lists Discord installs found by Core, one card each,
 * and installs or removes Larpcord on the one the user picks. Main first checks for command-line
 * test modes, which call Core directly and report through exit codes or written files without
 * showing any UI. Otherwise it sets DPI awareness and the global Ui.Scale, can render a
 * screenshot, and launches any path SelfUpdate returns instead of opening the window. In
 * InstallerForm, Reload rebuilds the card list whenever state may have changed, and Fit restacks
 * the controls below it. Run does its work on a background thread guarded by the busy flag and
 * hands every result back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Version is shown in the update banner as the version this installer carries.
/// </summary>
static class BuildInfo {
    public const string Version = "0.1.0";
    public const string UpdateUrl = "https://updates.example/update/";
}

static class Program {
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);

    [STAThread]
    static int Main(string[] args) {
        // Test mode: args[1] is the resources folder and args[2] a scratch folder for the payload
        // and results. Exit code 0 means success, 1 an exception (written to error.txt), 2 a
        // failed first install and 3 a failed repeat install.
        if (args.Length == 3 && args[0] == "--test") {
            try {
                var inst = new DiscordInstall { Label = "Test", Resources = args[1] };
                Core.WritePayload(args[2]);
                Core.Install(inst, Path.Combine(args[2], "main.js"));
                if (Core.State(inst) != InstallState.Larpcord) return 2;
                File.WriteAllText(Path.Combine(args[2], "installed-version.txt"), Core.InstalledVersion(inst, args[2]) ?? "unknown");
                // Installs a second time over the existing install, checking that a repeat install
                // still leaves the Larpcord state.
                Core.Install(inst, Path.Combine(args[2], "main.js"));
                return Core.State(inst) == InstallState.Larpcord ? 0 : 3;
            } catch (Exception error) {
                File.WriteAllText(Path.Combine(args[2], "error.txt"), error.ToString());
                return 1;
            }
        }

        if (args.Length == 2 && args[0] == "--test-selfupdate") {
            string updated = Core.SelfUpdate(Application.ExecutablePath);
            File.WriteAllText(args[1], updated == null ? "current" : "updated");
            return 0;
        }

        if (args.Length == 2 && args[0] == "--test-latest") {
            var latest = Core.FetchLatest();
            File.WriteAllText(args[1], latest == null ? "none" : latest.Value.Key + " " + latest.Value.Value);
            return 0;
        }

        // Exit code 4 means the install was not back to the Clean state after uninstalling.
        if (args.Length == 2 && args[0] == "--test-uninstall") {
            var inst = new DiscordInstall { Label = "Test", Resources = args[1] };
            Core.Uninstall(inst);
            return Core.State(inst) == InstallState.Clean ? 0 : 4;
        }

        // The test modes above return before this point, so they skip DPI setup and visual styles.
        try {
            // If the newer call returns false or throws, for example because the entry point is
            // missing on an older Windows, the older SetProcessDPIAware is tried instead.
            if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware();
        } catch {
            try { SetProcessDPIAware(); } catch {}
        }
        IntPtr screen = GetDC(IntPtr.Zero);
        int dpi = GetDeviceCaps(screen, 88);
        ReleaseDC(IntPtr.Zero, screen);
        // Every Ui.S/Ui.P/Ui.Z size in the form is multiplied by this. A reading of 144 gives a
        // scale of 1.5; a zero or negative reading falls back to 1.
        Ui.Scale = dpi > 0 ? dpi / 96f : 1f;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The form is shown far off-screen, and DoEvents lets it lay out and paint before
        // DrawToBitmap captures it. This mode returns before any self-update check.
        if (args.Length == 2 && args[0] == "--screenshot") {
            using (var form = new InstallerForm()) {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-32000, -32000);
                form.Show();
                Application.DoEvents();
                using (var image = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
                    image.Save(args[1], ImageFormat.Png);
                }
            }
            return 0;
        }

        // A non-null result is an executable path to run instead of this one. If starting it
        // throws, execution falls through and this copy's window opens.
        string fresh = Core.SelfUpdate(Application.ExecutablePath);
        if (fresh != null) {
            try {
                Process.Start(new ProcessStartInfo(fresh) { UseShellExecute = false });
                return 0;
            } catch {}
        }

        Application.Run(new InstallerForm());
        return 0;
    }
}

/// <summary>
/// Other disables the Install button, so Larpcord is never installed over another client mod.
/// </summary>
enum InstallState {
    Clean,
    Larpcord,
    Other
}

class InstallerForm : Form {
    const int WindowWidth = 620;
    const int ListWidth = 572;
    const int HeroHeight = 256;

    /// <summary>
    /// The style bits are ORed into the parameters the window handle is created with, so they only
    /// take effect at creation.
    /// </summary>
    protected override CreateParams CreateParams {
        get {
            var value = base.CreateParams;
            value.ClassStyle |= 0x00020000;
            value.Style |= 0x00020000;
            return value;
        }
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    readonly FlowLayoutPanel list = new FlowLayoutPanel();
    readonly Label status = new Label();
    readonly Progress progress = new Progress();

    readonly Label footer;
    /// <summary>
    /// True while Run's worker is active. It blocks a second Run and stops the latest-version
    /// callback from rebuilding the list midway.
    /// </summary>
    bool busy;
    /// <summary>
    /// Filled in from a background fetch. When set, Reload puts a download banner at the top of the
    /// list.
    /// </summary>
    KeyValuePair<string, string>? latest;

    public InstallerForm() {
        Text = "Larpcord";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Ui.Background;
        ForeColor = Ui.Strong;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Ui.Font(10, false);
        DoubleBuffered = true;
        ClientSize = Ui.Z(WindowWidth, 580);

        // With no border, the hero doubles as the drag area: a left press on it hands the move to
        // the system.
        var hero = new Hero { Location = Point.Empty, Size = Ui.Z(WindowWidth, HeroHeight) };
        hero.MouseDown += delegate(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, 0);
            }
        };
        var close = new WindowButton { Close = true, Location = Ui.P(ListWidth, 8) };
        close.Click += delegate { Close(); };
        var minimize = new WindowButton { Location = Ui.P(530, 8) };
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        hero.Controls.Add(close);
        hero.Controls.Add(minimize);
        Controls.Add(hero);

        var heading = new Label { Text = "DISCORD ON THIS PC", AutoSize = true, ForeColor = Ui.Faint,
            BackColor = Ui.Background, Font = Ui.Font(8.25f, true), Location = Ui.P(24, HeroHeight + 4) };
        Controls.Add(heading);

        list.Location = Ui.P(24, HeroHeight + 30);
        list.Size = Ui.Z(578, 262);
        list.FlowDirection = FlowDirection.TopDown;
        list.WrapContents = false;
        list.AutoScroll = true;
        list.BackColor = Ui.Background;
        list.Padding = Padding.Empty;
        Controls.Add(list);

        // Only the horizontal position holds; Fit recomputes progress, status and footer tops from
        // the list height.
        progress.Location = Ui.P(24, 500);
        progress.Width = Ui.S(ListWidth);
        Controls.Add(progress);

        status.Location = Ui.P(24, 514);
        status.Size = Ui.Z(ListWidth, 40);
        status.Font = Ui.Font(9.5f, false);
        status.ForeColor = Ui.Muted;
        status.BackColor = Ui.Background;
        Controls.Add(status);

        // The version in this text is written out literally, separate from BuildInfo.Version.
        footer = new Label {
            Text = "Larpcord 0.1.0  ·  Unofficial, not affiliated with Discord",
            AutoSize = true,
            ForeColor = Color.FromArgb(78, 83, 92),
            BackColor = Ui.Background,
            Font = Ui.Font(8, false),
            Location = Ui.P(24, 556)
        };
        Controls.Add(footer);

        Reload();

        // The version check runs off the UI thread. If BeginInvoke throws, for example because the
        // window is gone, the result is dropped.
        new Thread(delegate() {
            var found = Core.FetchLatest();
            if (found == null) return;
            try {
                BeginInvoke((Action)delegate {
                    latest = found;
                    // The current message and colour are passed back in so the rebuild keeps them.
                    // While busy, the Reload at the end of Run will show the banner instead.
                    if (!busy) Reload(status.Text, status.ForeColor);
                });
            } catch {}
        }) { IsBackground = true }.Start();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            int preference = 2; // round corners, Windows 11
            DwmSetWindowAttribute(Handle, 33, ref preference, 4);
        } catch {}
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // The 1-pixel translucent outline marks the edge of the borderless window. The -1 keeps
        // the right and bottom edges inside the client area.
        using (var pen = new Pen(Color.FromArgb(40, 255, 255, 255))) {
            e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }

    /// <summary>
    /// Rebuilding also re-enables everything Run disabled, because each card and button is created
    /// anew. An explicit message wins over the restart notice. Reload() with one outdated Larpcord
    /// install shows the notice in yellow; Reload("Done!", Green) shows green text.
    /// </summary>
    void Reload(string message = null, Color? color = null) {
        list.SuspendLayout();
        list.Controls.Clear();
        if (latest != null) list.Controls.Add(BuildUpdateBanner(latest.Value));
        var found = Core.FindInstalls();

        if (found.Count == 0) {
            list.Controls.Add(new Card {
                Size = Ui.Z(ListWidth, 84), Margin = new Padding(0, 0, 0, Ui.S(10)),
                Title = "Discord isn't installed",
                Status = "Install Discord, then open this again",
                StatusColor = Ui.Yellow,
            });
        }

        foreach (var inst in found) list.Controls.Add(BuildCard(inst));

        list.ResumeLayout();
        Fit();

        // Only installs already in the Larpcord state count toward the restart notice.
        bool updating = found.Any(inst => Core.State(inst) == InstallState.Larpcord && NeedsUpdate(inst));
        string restart = updating ? "Discord restarts by itself while it updates." : "";
        // With no message and no pending update, the status becomes empty, and SetStatus/Fit
        // collapse the status area.
        SetStatus(message ?? restart, color ?? (updating && message == null ? Ui.Yellow : Ui.Muted));
    }

    /// <summary>
    /// The list is sized to the first three children, and anything beyond scrolls. At scale 1,
    /// three cards of 84 with a bottom margin of 10 give 282. An empty list still gets at least 94.
    /// </summary>
    void Fit() {
        int shown = 0, height = 0;
        foreach (Control card in list.Controls) {
            if (shown++ == 3) break;
            height += card.Height + card.Margin.Vertical;
        }
        list.Height = Math.Max(height, Ui.S(94));
        progress.Top = list.Bottom + Ui.S(6);
        status.Top = progress.Bottom + Ui.S(10);
        // An empty status takes no height, so the footer moves up and the window gets shorter.
        // ClientSize is recomputed from the footer; only the width stays fixed.
        status.Height = status.Text.Length > 0 ? Ui.S(40) : 0;
        footer.Top = status.Bottom + Ui.S(status.Text.Length > 0 ? 8 : 4);
        ClientSize = new Size(ClientSize.Width, footer.Bottom + Ui.S(18));
        Invalidate();
    }

    /// <summary>
    /// A missing installed version counts as needing an update; otherwise the installed build is
    /// compared with the target build.
    /// </summary>
    static bool NeedsUpdate(DiscordInstall inst) {
        if (Core.InstalledVersion(inst, null) == null) return true;
        return Core.InstalledBuild(null) != Core.TargetBuild();
    }

    Card BuildUpdateBanner(KeyValuePair<string, string> update) {
        var card = new Card {
            Size = Ui.Z(ListWidth, 84), Margin = new Padding(0, 0, 0, Ui.S(10)),
            Fill = Color.FromArgb(34, 37, 70), Icon = "logo.png",
            Title = "Larpcord " + update.Key + " is out",
            Status = "This installer has " + BuildInfo.Version,
            StatusColor = Color.FromArgb(170, 180, 255),
        };
        card.BackColor = card.Fill;
        var get = new FlatButton { Text = "Download", Width = Ui.S(120),
            Location = new Point(Ui.S(434), (Ui.S(84) - Ui.S(36)) / 2) };
        string link = update.Value;
        // Shell execution hands the link to its default handler. Failures are ignored.
        get.Click += delegate { try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); } catch {} };
        card.Controls.Add(get);
        return card;
    }

    Card BuildCard(DiscordInstall inst) {
        var state = Core.State(inst);

        var card = new Card {
            Size = Ui.Z(ListWidth, 84), Margin = new Padding(0, 0, 0, Ui.S(10)),
            Title = inst.Label, Subtitle = inst.Version, Icon = "discord.png",
        };
        card.Status = state == InstallState.Other ? "Another client mod is installed" : "Not installed";
        card.StatusColor = state == InstallState.Other ? Ui.Yellow : Ui.Muted;

        bool update = false;
        if (state == InstallState.Larpcord) {
            string installed = Core.InstalledVersion(inst, null);
            update = NeedsUpdate(inst);
            // A missing version also makes NeedsUpdate true, so both branches show "Update ready"
            // with the yellow colour.
            if (installed == null) card.Status = "Update ready";
            else if (update) card.Status = "Update ready";
            else card.Status = "Up to date";
            card.StatusColor = update ? Ui.Yellow : Ui.Green;
        }

        int y = (Ui.S(84) - Ui.S(36)) / 2;

        // A Larpcord install gets Update or Reinstall plus Uninstall. Other installs get a single
        // Install button, enabled only when Clean.
        if (state == InstallState.Larpcord) {
            var remove = new FlatButton { Text = "Uninstall", Primary = false, Danger = true, Width = Ui.S(100), Location = new Point(Ui.S(454), y) };
            remove.Click += delegate { Run(inst, false); };
            var reinstall = new FlatButton { Text = update ? "Update" : "Reinstall", Primary = update, Width = Ui.S(100), Location = new Point(Ui.S(346), y) };
            reinstall.Click += delegate { Run(inst, true); };
            card.Controls.Add(reinstall);
            card.Controls.Add(remove);
        } else {
            var install = new FlatButton { Text = "Install", Width = Ui.S(120), Location = new Point(Ui.S(434), y), Enabled = state == InstallState.Clean };
            install.Click += delegate { Run(inst, true); };
            card.Controls.Add(install);
        }

        return card;
    }

    void SetStatus(string text, Color color) {
        // Fit only needs to run when the status switches between empty and non-empty, because that
        // is what changes its height.
        bool changed = status.Text.Length > 0 != text.Length > 0;
        status.Text = text;
        status.ForeColor = color;
        if (changed) Fit();
    }

    void Run(DiscordInstall inst, bool install) {
        // Clicks arriving while a job runs are ignored. Controls deriving from Button inside each
        // card are disabled until Reload replaces them.
        if (busy) return;
        busy = true;
        progress.Running = true;
        foreach (Control card in list.Controls) {
            foreach (Control control in card.Controls) {
                if (control is Button) control.Enabled = false;
            }
        }

        new Thread(delegate() {
            string done;
            Color color = Ui.Green;
            bool closed = false;
            try {
                Report("Closing " + inst.Label + "…");
                // The result records whether Discord was closed, so it can be restarted after an
                // uninstall. If an exception comes first, closed stays false.
                closed = Core.CloseDiscord(inst);
                if (install) {
                    Report("Installing Larpcord…");
                    Core.WritePayload(Core.AppDir);
                    Core.Install(inst, Core.MainJs);
                    done = "Done! " + inst.Label + " is starting with Larpcord. Open User Settings → Larpcord.";
                } else {
                    Report("Removing Larpcord…");
                    Core.Uninstall(inst);
                    done = "Larpcord was removed. Your Larpcord settings are kept in case you come back.";
                }
            } catch (Exception error) {
                done = "Something went wrong: " + error.Message;
                color = Ui.Red;
            }

            // After an install Discord is always started; after an uninstall only if this run
            // closed it. Start failures do not change the reported result.
            try { if (install || closed) Core.StartDiscord(inst); } catch {}

            // Work runs on a background thread; every UI change is marshalled back through
            // BeginInvoke. A window closed meanwhile has nothing left to show.
            try {
                BeginInvoke((Action)delegate {
                    busy = false;
                    progress.Running = false;
                    Reload(done, color);
                });
            } catch (InvalidOperationException) {}
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Safe to call from the worker thread, because the status change runs on the UI thread through
    /// BeginInvoke.
    /// </summary>
    void Report(string text) {
        BeginInvoke((Action)delegate { SetStatus(text, Ui.Muted); });
    }
}
