using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

class DiscordInstall {
    public string Label;
    public string Version;
    public string Resources;
}

/// <summary>
/// Install writes this line first in index.js, and State treats only an index.js containing it as a
/// Larpcord install.
/// </summary>
static class Core {
    // The loader that Install writes carries this line, so State can tell it from another mod.
    const string Marker = "// Larpcord loader";

    /// <summary>
    /// Each row is the folder name under LocalApplicationData, then the label shown for that
    /// client.
    /// </summary>
    static readonly string[,] Clients = {
        { "Discord", "Discord" },
        { "DiscordPTB", "Discord PTB" },
        { "DiscordCanary", "Discord Canary" },
        { "DiscordDevelopment", "Discord Development" },
    };

    public static string AppDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Larpcord"); }
    }

    public static string MainJs {
        get { return Path.Combine(AppDir, "main.js"); }
    }

    static string UpdateUrl {
        // LARPCORD_UPDATE_URL lets tries and tests point the program at a server of their own.
        get { return Environment.GetEnvironmentVariable("LARPCORD_UPDATE_URL") ?? BuildInfo.UpdateUrl; }
    }

    public static List<DiscordInstall> FindInstalls() {
        var found = new List<DiscordInstall>();
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        for (int i = 0; i < Clients.GetLength(0); i++) {
            string root = Path.Combine(local, Clients[i, 0]);
            if (!Directory.Exists(root)) continue;
            // Discord keeps older app-VERSION folders beside the current one; the newest by
            // version, not by name, is the one that runs.
            var newest = Directory.GetDirectories(root, "app-*")
                .Where(dir => Directory.Exists(Path.Combine(dir, "resources")))
                .Select(dir => new { Dir = dir, Version = ParseVersion(Path.GetFileName(dir).Substring(4)) })
                .Where(app => app.Version != null)
                .OrderByDescending(app => app.Version)
                .FirstOrDefault();
            // A client folder with no app-* folder that has resources and a parsable version is
            // skipped entirely.
            if (newest == null) continue;
            // Version keeps the folder's own text, so "app-1.0.9010" gives "1.0.9010" and beats
            // "1.0.999", which would sort higher by name.
            found.Add(new DiscordInstall {
                Label = Clients[i, 1],
                Version = Path.GetFileName(newest.Dir).Substring(4),
                Resources = Path.Combine(newest.Dir, "resources"),
            });
        }
        return found;
    }

    static Version ParseVersion(string text) {
        Version version;
        return Version.TryParse(text, out version) ? version : null;
    }

    /// <summary>
    /// The marker is checked first, because Larpcord's own app folder is non-empty too. An app
    /// folder that is missing or empty counts as Clean.
    /// </summary>
    public static InstallState State(DiscordInstall inst) {
        string app = Path.Combine(inst.Resources, "app");
        string index = Path.Combine(app, "index.js");
        if (File.Exists(index) && File.ReadAllText(index).Contains(Marker)) return InstallState.Larpcord;
        return Directory.Exists(app) && Directory.EnumerateFileSystemEntries(app).Any() ? InstallState.Other : InstallState.Clean;
    }

    /// <summary>
    /// The embedded main.js is read again on every call, so TargetBuild always hashes the bytes
    /// this build ships.
    /// </summary>
    static byte[] Payload() {
        using (var stream = typeof(Core).Assembly.GetManifestResourceStream("main.js"))
        using (var copy = new MemoryStream()) {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>
    /// version.txt is what InstalledVersion reads back later.
    /// </summary>
    public static void WritePayload(string dir) {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "main.js"), Payload());
        File.WriteAllText(Path.Combine(dir, "version.txt"), BuildInfo.Version);
    }

    /// <summary>
    /// app.asar must be moved aside before the app folder can take its place, and it is never
    /// overwritten. Calling Install again only rewrites the loader.
    /// </summary>
    public static void Install(DiscordInstall inst, string mainJs) {
        string asar = Path.Combine(inst.Resources, "app.asar");
        string original = Path.Combine(inst.Resources, "_app.asar");
        // A second install finds Discord's own app already moved aside and keeps it.
        if (!File.Exists(original)) {
            // Nothing has been changed yet at this point, so a failed install leaves the resources
            // folder as it was.
            if (!File.Exists(asar)) throw new FileNotFoundException("Discord's app.asar is missing in " + inst.Resources);
            File.Move(asar, original);
        }
        string app = Path.Combine(inst.Resources, "app");
        Directory.CreateDirectory(app);
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslash added for each quote. For example, C:\a\main.js becomes C:\\a\\main.js inside
        // the JavaScript string.
        string path = Path.GetFullPath(mainJs).Replace("\\", "\\\\").Replace("\"", "\\\"");
        File.WriteAllText(Path.Combine(app, "index.js"), Marker + "\nrequire(\"" + path + "\");\n");
        File.WriteAllText(Path.Combine(app, "package.json"), "{ \"name\": \"larpcord\", \"main\": \"index.js\" }\n");
    }

    /// <summary>
    /// The app folder goes before app.asar returns. The shared main.js in AppDir is left in place.
    /// </summary>
    public static void Uninstall(DiscordInstall inst) {
        string app = Path.Combine(inst.Resources, "app");
        if (Directory.Exists(app)) Directory.Delete(app, true);
        string original = Path.Combine(inst.Resources, "_app.asar");
        if (File.Exists(original)) File.Move(original, Path.Combine(inst.Resources, "app.asar"));
    }

    public static string InstalledVersion(DiscordInstall inst, string dir) {
        // This gives null when the loader isn't Larpcord's or version.txt can't be read. A null
        // dir means AppDir.
        if (State(inst) != InstallState.Larpcord) return null;
        try {
            return File.ReadAllText(Path.Combine(dir ?? AppDir, "version.txt")).Trim();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// This hash is compared with TargetBuild; any byte change in main.js makes the two differ, so
    /// the card shows an update.
    /// </summary>
    public static string InstalledBuild(string dir) {
        string file = Path.Combine(dir ?? AppDir, "main.js");
        return File.Exists(file) ? Stamp(File.ReadAllBytes(file)) : null;
    }

    public static string TargetBuild() {
        return Stamp(Payload());
    }

    /// <summary>
    /// The result is always 64 lowercase hex characters.
    /// </summary>
    static string Stamp(byte[] data) {
        using (var sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    // The client's folder (Discord, DiscordPTB, …) lies two above its resources, and its
    // executable carries the same name.
    static string ClientFolder(DiscordInstall inst) {
        // TrimEnd stops a trailing separator from making the first GetDirectoryName return
        // resources itself. For example, …\DiscordPTB\app-1.0.100\resources gives …\DiscordPTB.
        return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(inst.Resources).TrimEnd(Path.DirectorySeparatorChar)));
    }

    public static bool CloseDiscord(DiscordInstall inst) {
        var running = Process.GetProcessesByName(Path.GetFileName(ClientFolder(inst)));
        foreach (var process in running) {
            try {
                // Kill errors, such as a process that already exited, are ignored. The result
                // still reports that Discord had been running.
                process.Kill();
                process.WaitForExit(10000);
            } catch {}
        }
        return running.Length > 0;
    }

    public static void StartDiscord(DiscordInstall inst) {
        string folder = ClientFolder(inst);
        // The client is started through Update.exe in its folder, naming the executable after the
        // folder, e.g. DiscordPTB.exe.
        Process.Start(new ProcessStartInfo(Path.Combine(folder, "Update.exe"), "--processStart " + Path.GetFileName(folder) + ".exe") { UseShellExecute = false });
    }

    public static KeyValuePair<string, string>? FetchLatest() {
        try {
            string[] answer;
            using (var client = new WebClient()) {
                answer = client.DownloadString(UpdateUrl + "latest").Trim().Split(new[] { ' ' }, 2);
            }
            Version latest = ParseVersion(answer[0]);
            // This returns null for an unparsable version, a missing URL, or a release not newer
            // than this build.
            if (latest == null || answer.Length < 2 || latest <= new Version(BuildInfo.Version)) return null;
            return new KeyValuePair<string, string>(answer[0], answer[1].Trim());
        } catch {
            // An unreachable server counts as nothing newer, so the installer still opens.
            return null;
        }
    }

    public static string SelfUpdate(string exePath) {
        var latest = FetchLatest();
        if (latest == null) return null;
        try {
            // The download is saved beside the running exe as Larpcord-VERSION.exe, and the path
            // is returned; any failure gives null.
            string fresh = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exePath)), "Larpcord-" + latest.Value.Key + ".exe");
            using (var client = new WebClient()) {
                client.DownloadFile(latest.Value.Value, fresh);
            }
            return fresh;
        } catch {
            return null;
        }
    }
}
