// Stand-in for Squirrel, the installer and self-update framework, which is not available. A small
// working replacement: CheckForUpdate reads the RELEASES list ("SHA1 file-name size" lines, the
// version taken from the file name, delta packages skipped) from the folder or web address it was
// given and returns the releases newer than the running program; DownloadReleases copies them
// into the packages folder beside the program's folder, ApplyReleases unpacks the newest one's
// lib/<framework>/ files into app-<version> there, and RestartApp starts the program from the
// newest app-<version> folder and ends this process. HandleEvents ends the process after an
// install, update, obsolete or uninstall callback. Shortcuts and the uninstall registry entry
// belong to the Windows installer host: they are plain stand-ins that do nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel
{
    public class ReleaseEntry
    {
        public string Filename { get; set; }
        public Version Version { get; set; }
    }

    public class UpdateInfo
    {
        public ReleaseEntry FutureReleaseEntry { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; } = new List<ReleaseEntry>();
    }

    public class UpdateManager : IDisposable
    {
        private readonly string source;
        private readonly HttpClient http = new HttpClient();
        private static readonly string rootDirectory = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));

        public UpdateManager(string urlOrPath)
        {
            source = urlOrPath;
        }

        private bool IsWeb => source.StartsWith("http://") || source.StartsWith("https://");

        private string PackagesDirectory => Path.Combine(rootDirectory, "packages");

        private async Task<Stream> Open(string name)
        {
            if (IsWeb)
            {
                return await http.GetStreamAsync(source.TrimEnd('/') + "/" + name);
            }
            return File.OpenRead(Path.Combine(source, name));
        }

        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false)
        {
            // Returns to the caller before any work, as a real check does.
            await Task.Yield();
            var current = Assembly.GetEntryAssembly().GetName().Version;
            var info = new UpdateInfo();
            using (var reader = new StreamReader(await Open("RELEASES")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var version = parts.Length == 3 ? Regex.Match(parts[1], @"-(\d+(\.\d+)+)-") : Match.Empty;
                    if (version.Success && !parts[1].Contains("-delta") && Version.Parse(version.Groups[1].Value) > current)
                    {
                        info.ReleasesToApply.Add(new ReleaseEntry { Filename = parts[1], Version = Version.Parse(version.Groups[1].Value) });
                    }
                }
            }
            info.ReleasesToApply.Sort((a, b) => a.Version.CompareTo(b.Version));
            info.FutureReleaseEntry = info.ReleasesToApply.LastOrDefault();
            return info;
        }

        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            var releases = releasesToDownload.ToList();
            Directory.CreateDirectory(PackagesDirectory);
            for (int i = 0; i < releases.Count; i++)
            {
                using (var input = await Open(releases[i].Filename))
                using (var output = File.Create(Path.Combine(PackagesDirectory, releases[i].Filename)))
                {
                    await input.CopyToAsync(output);
                }
                progress?.Invoke(100 * (i + 1) / releases.Count);
            }
        }

        public Task ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            var newest = updateInfo.FutureReleaseEntry;
            progress?.Invoke(0);
            var target = Path.Combine(rootDirectory, "app-" + newest.Version);
            using (var package = ZipFile.OpenRead(Path.Combine(PackagesDirectory, newest.Filename)))
            {
                // The program sits under lib/<framework>/ in a release package.
                foreach (var entry in package.Entries.Where(e => e.FullName.StartsWith("lib/") && e.Name != ""))
                {
                    var file = Path.Combine(target, entry.FullName.Split('/', 3)[2]);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    entry.ExtractToFile(file, true);
                }
            }
            progress?.Invoke(100);
            return Task.CompletedTask;
        }

        public Task CreateUninstallerRegistryEntry()
        {
            return Task.CompletedTask;
        }

        public void CreateShortcutForThisExe()
        {
        }

        public void RemoveShortcutForThisExe()
        {
        }

        public static void RestartApp()
        {
            var newest = Directory.GetDirectories(rootDirectory, "app-*")
                .Select(d => (Folder: d, Version: Version.TryParse(Path.GetFileName(d).Substring(4), out var v) ? v : null))
                .Where(d => d.Version != null)
                .OrderBy(d => d.Version)
                .Last();
            Process.Start(Path.Combine(newest.Folder, Path.GetFileName(Environment.ProcessPath)));
            Environment.Exit(0);
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }

    public static class SquirrelAwareApp
    {
        /// <summary>
        /// The installer starts the program with one --squirrel-... argument and the version; the
        /// matching callback is called with that version.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null, Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
            {
                return;
            }
            if (args[1] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }
            var version = args.Length > 2 ? Version.Parse(args[2]) : null;
            var callback = args[1] switch
            {
                "--squirrel-install" => onInitialInstall,
                "--squirrel-updated" => onAppUpdate,
                "--squirrel-obsolete" => onAppObsoleted,
                "--squirrel-uninstall" => onAppUninstall,
                _ => null,
            };
            if (callback != null)
            {
                callback(version);
                Environment.Exit(0);
            }
        }
    }
}
