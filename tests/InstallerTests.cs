using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test points the program at folders and a server of its own through environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test works under a fresh temporary root, which Dispose deletes.
/// </summary>
public class InstallerTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Bin, "Larpcord.exe");
    readonly string root = Path.Combine(Path.GetTempPath(), "larpcord-test-" + Guid.NewGuid().ToString("N"));
    readonly string local;
    Process server;

    // As Main sets them up before any window, so in-process windows measure text as the program does.
    static InstallerTests() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    public InstallerTests() {
        local = Path.Combine(root, "local");
        Directory.CreateDirectory(local);
        // On Mono these variables decide LocalApplicationData and ApplicationData, so installs and
        // AppDir fall under root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        // Nothing listens on this port, so update checks fail and count as nothing newer unless a
        // test calls Serve.
        Environment.SetEnvironmentVariable("LARPCORD_UPDATE_URL", "http://127.0.0.1:" + FreePort() + "/");
    }

    public void Dispose() {
        if (server != null) server.Kill();
        Directory.Delete(root, true);
    }

    static int FreePort() {
        // Port 0 lets the system choose a free port. It is released at once so the server can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static int Run(string exe, params string[] args) {
        // Each argument is quoted so paths with spaces stay one argument.
        var start = new ProcessStartInfo(exe, string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (var process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // The stand-in update server: python's http.server over a folder holding `latest` and the installer.
    string Serve(string latest, byte[] installer) {
        string dir = Path.Combine(root, "server");
        Directory.CreateDirectory(dir);
        int port = FreePort();
        string url = "http://127.0.0.1:" + port + "/";
        File.WriteAllText(Path.Combine(dir, "latest"), latest.Replace("URL/", url) + "\n");
        File.WriteAllBytes(Path.Combine(dir, "Larpcord-0.2.0.exe"), installer);
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + dir) { UseShellExecute = false, RedirectStandardError = true });
        // The test waits until the port accepts connections before pointing the program at it.
        // Child processes started later inherit the variable.
        WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } });
        Environment.SetEnvironmentVariable("LARPCORD_UPDATE_URL", url);
        return url;
    }

    string Resources(string client, string version, bool asar) {
        string dir = Path.Combine(local, client, "app-" + version, "resources");
        Directory.CreateDirectory(dir);
        if (asar) File.WriteAllText(Path.Combine(dir, "app.asar"), "Discord's app");
        return dir;
    }

    static void WaitFor(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
            // Pumping messages lets in-process forms run their handlers while a test waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    static InstallerForm Open() {
        var form = new InstallerForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    static List<Card> Cards(Form form) {
        return form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Card>().ToList();
    }

    static Card CardOf(Form form, string title) {
        return Cards(form).Single(card => card.Title == title);
    }

    static FlatButton Button(Card card, string text) {
        return card.Controls.OfType<FlatButton>().Single(button => button.Text == text);
    }

    // Clicks a card's button and waits for the run to end with a final status.
    static string Click(Form form, string title, string text, string done) {
        Button(CardOf(form, title), text).PerformClick();
        // The status label is the only one set in 9.5-point type.
        var status = form.Controls.OfType<Label>().First(label => label.Font.Size == 9.5f);
        // The wait also ends on an error status, so a failing run ends fast instead of timing out.
        WaitFor(() => status.Text.StartsWith(done) || status.Text.StartsWith("Something went wrong"));
        return status.Text;
    }

    static HashSet<int> Running() {
        return new HashSet<int>(Process.GetProcessesByName("Discord").Select(process => process.Id));
    }

    [Fact]
    public void ScreenshotIsThePngOfTheWindow() {
        string png = Path.Combine(root, "shot.png");
        Assert.Equal(0, Run(Exe, "--screenshot", png));
        using (var image = Image.FromFile(png))
        using (var form = Open()) {
            Assert.Equal(form.Size, image.Size);
        }
    }

    [Fact]
    public void WindowListsEachInstallWithItsState() {
        using (var form = Open()) {
            // With no installs, the window shows a single placeholder card.
            Assert.Equal("Discord isn't installed", Cards(form).Single().Title);
        }
        Resources("Discord", "1.0.999", true);
        // 1.0.9010 must win over 1.0.999 by version order, as the subtitle check below shows.
        Resources("Discord", "1.0.9010", true);
        Directory.CreateDirectory(Path.Combine(Resources("DiscordPTB", "1.0.100", true), "app"));
        // This index.js lacks the marker, so the client counts as having another mod.
        File.WriteAllText(Path.Combine(local, "DiscordPTB", "app-1.0.100", "resources", "app", "index.js"), "require('other')");
        using (var form = Open()) {
            var clean = CardOf(form, "Discord");
            Assert.Equal("1.0.9010", clean.Subtitle);
            Assert.Equal("Not installed", clean.Status);
            Assert.True(Button(clean, "Install").Enabled);
            var other = CardOf(form, "Discord PTB");
            Assert.Equal("Another client mod is installed", other.Status);
            Assert.False(Button(other, "Install").Enabled);
        }
    }

    [Fact]
    public void InstallThenUninstallRestartsTheClientAndRestoresIt() {
        // After this, exactly one install is expected under local.
        Assert.Equal(0, Run("sh", Path.Combine(Bin, "../../../../stubs/discord.sh"), local));
        var inst = Core.FindInstalls().Single();
        Core.StartDiscord(inst);
        WaitFor(() => Core.State(inst) == InstallState.Clean && Running().Count > 0);
        var before = Running();
        try {
            using (var form = Open()) {
                Assert.StartsWith("Done! Discord is starting with Larpcord", Click(form, "Discord", "Install", "Done!"));
                Assert.Equal("Up to date", CardOf(form, "Discord").Status);
                Assert.True(File.Exists(Core.MainJs));
                Assert.True(File.Exists(Path.Combine(inst.Resources, "_app.asar")));
                Assert.Contains(Core.MainJs, File.ReadAllText(Path.Combine(inst.Resources, "app", "index.js")));
                var after = Running();
                // A pid only in before shows the old client was closed; one only in after shows a
                // new one started.
                Assert.NotEmpty(before.Except(after));
                Assert.NotEmpty(after.Except(before));

                Assert.StartsWith("Larpcord was removed", Click(form, "Discord", "Uninstall", "Larpcord was removed"));
                Assert.Equal("Not installed", CardOf(form, "Discord").Status);
                Assert.True(File.Exists(Path.Combine(inst.Resources, "app.asar")));
                Assert.False(Directory.Exists(Path.Combine(inst.Resources, "app")));
                // Uninstall leaves the shared payload in place.
                Assert.True(File.Exists(Core.MainJs));
            }
        } finally {
            foreach (var process in Process.GetProcessesByName("Discord")) process.Kill();
        }
    }

    [Fact]
    public void ChangedPayloadIsUpdated() {
        var inst = new DiscordInstall { Resources = Resources("Discord", "1.0.9001", true) };
        Core.WritePayload(Core.AppDir);
        Core.Install(inst, Core.MainJs);
        // Appending changes the hash, so the installed build no longer matches the target.
        File.AppendAllText(Core.MainJs, "// an older build\n");
        using (var form = Open()) {
            Assert.Equal("Update ready", CardOf(form, "Discord").Status);
            Assert.StartsWith("Done!", Click(form, "Discord", "Update", "Done!"));
            Assert.Equal("Up to date", CardOf(form, "Discord").Status);
        }
    }

    [Fact]
    public void InstallWithoutAppAsarFails() {
        Resources("Discord", "1.0.9001", false);
        using (var form = Open()) {
            Assert.StartsWith("Something went wrong: ", Click(form, "Discord", "Install", "Done!"));
        }
    }

    [Fact]
    public void HeadlessInstallAndUninstall() {
        string resources = Resources("Discord", "1.0.9001", true), payload = Path.Combine(root, "payload");
        Assert.Equal(0, Run(Exe, "--test", resources, payload));
        Assert.Equal("0.1.0", File.ReadAllText(Path.Combine(payload, "installed-version.txt")));
        Assert.Equal(0, Run(Exe, "--test-uninstall", resources));
        Assert.True(File.Exists(Path.Combine(resources, "app.asar")));
    }

    [Fact]
    public void UpdateCheckTellsOfANewerReleaseOnly() {
        string found = Path.Combine(root, "latest.txt");
        Assert.Equal(0, Run(Exe, "--test-latest", found));
        // With no server answering, the check reports none.
        Assert.Equal("none", File.ReadAllText(found));

        string url = Serve("0.2.0 URL/Larpcord-0.2.0.exe", new byte[] { 1 });
        Run(Exe, "--test-latest", found);
        Assert.Equal("0.2.0 " + url + "Larpcord-0.2.0.exe", File.ReadAllText(found));
        using (var form = Open()) {
            WaitFor(() => Cards(form).Any(card => card.Title == "Larpcord 0.2.0 is out"));
            Assert.NotNull(Button(CardOf(form, "Larpcord 0.2.0 is out"), "Download"));
        }
        // A card given its own fill, as the banner is, paints with it.
        using (var card = new Card { Fill = Color.FromArgb(34, 37, 70), Size = new Size(200, 80) })
        using (var bitmap = new Bitmap(200, 80)) {
            card.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 80));
            Assert.Equal(card.Fill.ToArgb(), bitmap.GetPixel(180, 40).ToArgb());
        }

        // A release no newer than the running build is ignored.
        File.WriteAllText(Path.Combine(root, "server", "latest"), "0.1.0 " + url + "Larpcord-0.2.0.exe\n");
        Run(Exe, "--test-latest", found);
        Assert.Equal("none", File.ReadAllText(found));
    }

    [Fact]
    public void SelfUpdateDownloadsTheNewerInstaller() {
        string dir = Path.Combine(root, "app"), copy = Path.Combine(dir, "Larpcord.exe"), result = Path.Combine(root, "result.txt");
        Directory.CreateDirectory(dir);
        // Running from a copy makes the download land in dir, where the check below expects it.
        File.Copy(Exe, copy);
        string url = Serve("0.2.0 URL/Larpcord-0.2.0.exe", new byte[] { 7, 8, 9 });
        Assert.Equal(0, Run(copy, "--test-selfupdate", result));
        Assert.Equal("updated", File.ReadAllText(result));
        Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(dir, "Larpcord-0.2.0.exe")));

        File.WriteAllText(Path.Combine(root, "server", "latest"), "0.1.0 " + url + "Larpcord-0.2.0.exe\n");
        Run(copy, "--test-selfupdate", result);
        Assert.Equal("current", File.ReadAllText(result));
    }

    [Fact]
    public void HeroDragsAndCloseButtonCloses() {
        var form = Open();
        var hero = form.Controls.OfType<Hero>().Single();
        // The drag goes to the Windows API, here its stand-in. Minimizing needs a window manager,
        // which Xvfb lacks, so only closing is checked.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(hero, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(hero.Controls.OfType<WindowButton>().Single(button => button.Close), new object[] { EventArgs.Empty });
        // Closing the window disposes the form.
        Assert.True(form.IsDisposed);
    }
}
