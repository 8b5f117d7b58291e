/*
 * Builds a self-extracting installer once per test class with pack.sh and derives a copy with the
 * trailer cut off. It then runs both as child processes under a throwaway HOME and working
 * directory, and checks what they leave on disk. InstallerFixture owns the shared build directory,
 * while SetupTests makes a fresh home and cwd for each test and deletes them in Dispose. Every
 * process goes through Start, which captures the exit code, stdout and stderr. Results are checked
 * against extracted files, generated scripts, a shortcut file and a registry values.xml kept under
 * HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Makes the installer once with ./pack.sh from stubs/app, and the bare executable (no trailer)
// from it, for the tests to run as a user would.
public class InstallerFixture : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Dir;
    public readonly string Installer;
    public readonly string Bare;

    public InstallerFixture()
    {
        Dir = Directory.CreateTempSubdirectory("setup-tests-").FullName;
        Installer = Path.Combine(Dir, "setup.installer");
        // A null home leaves HOME and XDG_DATA_HOME as the test runner has them while pack.sh
        // runs.
        SetupTests.Result r = SetupTests.Start(Repo, "bash", "pack.sh stubs/app \"" + Installer + "\"", null);
        if (r.Code != 0) throw new Exception("pack.sh failed: " + r.Out + r.Err);

        byte[] all = File.ReadAllBytes(Installer);
        // BitConverter reads the last 8 bytes as the zip length, in the machine's byte order.
        long zipLen = BitConverter.ToInt64(all, all.Length - 8);
        // The trailer is the 19-byte marker and the 8-byte length: 27 bytes after the zip.
        Bare = Path.Combine(Dir, "bare");
        // Example: a 10,000-byte installer with zipLen 3,000 keeps the first 10,000 - 27 - 3,000 =
        // 6,973 bytes. The int cast limits this to files under 2 GB.
        Write(Bare, all.Take((int)(all.Length - 27 - zipLen)).ToArray());
    }

    static string FindRepo()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "pack.sh"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public static void Write(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
        // Owner read, write and execute only, so the file can be started directly as an
        // executable. Group and other bits are cleared.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        // Errors are swallowed so that a failed cleanup never fails the test run.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

public class SetupTests : IClassFixture<InstallerFixture>, IDisposable
{
    const string Title = "AIIAT01 - AI Control Objectives";

    public class Result
    {
        public int Code;
        public string Out;
        public string Err;
    }

    readonly InstallerFixture fx;
    // Each test is a fresh user: its own HOME and its own working directory.
    readonly string home = Directory.CreateTempSubdirectory("setup-home-").FullName;
    readonly string cwd = Directory.CreateTempSubdirectory("setup-cwd-").FullName;
    readonly string root;

    public SetupTests(InstallerFixture fx)
    {
        this.fx = fx;
        // The tests expect the install here. Start removes XDG_DATA_HOME from the child, so a
        // value set in the runner's environment cannot leak into these runs.
        root = Path.Combine(home, ".local", "share", "AI Assurance", "AIIAT01");
    }

    public void Dispose()
    {
        try { Directory.Delete(home, true); } catch { }
        try { Directory.Delete(cwd, true); } catch { }
    }

    public static Result Start(string dir, string exe, string args, string home)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.WorkingDirectory = dir;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        if (home != null)
        {
            psi.Environment["HOME"] = home;
            psi.Environment.Remove("XDG_DATA_HOME");
        }
        // The powershell.exe stand-in is found first.
        psi.Environment["PATH"] = Path.Combine(InstallerFixture.Repo, "stubs") + ":" + psi.Environment["PATH"];
        using (Process p = Process.Start(psi))
        {
            Result r = new Result();
            // Both pipes are drained at once so neither can fill up and stall the child.
            System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
            r.Out = p.StandardOutput.ReadToEnd();
            r.Err = err.Result;
            // Both streams are already at end of file here, and waiting for exit makes ExitCode
            // readable.
            p.WaitForExit();
            r.Code = p.ExitCode;
            return r;
        }
    }

    Result Run(string exe, string args)
    {
        return Start(cwd, exe, args, home);
    }

    string KeyDir()
    {
        // This is the folder where Mono's file-based registry keeps the CurrentUser uninstall key,
        // with the path in lower case.
        return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
            "currentversion", "uninstall", "aiassurance-aiiat01");
    }

    string RegValue(string name)
    {
        XDocument doc = XDocument.Load(Path.Combine(KeyDir(), "values.xml"));
        // Single throws if the value is missing or appears twice, and that throw fails the test.
        return doc.Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
    }

    string Shortcut()
    {
        return Path.Combine(cwd, "AI Assurance", Title + ".lnk");
    }

    [Fact]
    public void InstallExtractsAppAndWritesScriptsShortcutAndKey()
    {
        // With no arguments the install is not silent, so it prints the install path.
        Result r = Run(fx.Installer, "");

        Assert.Equal(0, r.Code);
        Assert.Contains("Installed to: " + root, r.Out);
        Assert.Equal(File.ReadAllText(Path.Combine(InstallerFixture.Repo, "stubs", "app", "src", "server.js")),
            File.ReadAllText(Path.Combine(root, "src", "server.js")));
        string bat = File.ReadAllText(Path.Combine(root, "start.bat"));
        Assert.Contains("\"%NODE%\" src\\server.js", bat);
        // start.bat must launch node on server.js, find the process listening on port 3848, and
        // kill it by PID.
        Assert.Contains(":3848 .*LISTENING", bat);
        Assert.Contains("taskkill /PID %%p /F", bat);
        Assert.Contains("rd /s /q \"" + root + "\"", File.ReadAllText(Path.Combine(root, "uninstall.cmd")));
        // The shortcut is read as text lines, and one line must be exactly this TargetPath entry.
        Assert.Contains("TargetPath=" + Path.Combine(root, "start.bat"), File.ReadAllLines(Shortcut()));
        Assert.Equal(Title, RegValue("DisplayName"));
        Assert.Equal("\"" + Path.Combine(root, "uninstall.cmd") + "\"", RegValue("UninstallString"));
    }

    [Fact]
    public void UninstallFromBareExeRemovesEverythingAndRunsTwice()
    {
        Assert.Equal(0, Run(fx.Installer, "/S").Code);
        Assert.True(File.Exists(Shortcut()));

        Result r = Run(fx.Bare, "/UNINSTALL");
        Assert.Equal(0, r.Code);
        Assert.Contains("Uninstalled " + Title, r.Out);
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(KeyDir()));
        Assert.False(File.Exists(Shortcut()));

        // Uninstalling an install that is already gone, silently, must still exit 0 and write
        // nothing to either stream.
        Result again = Run(fx.Bare, "/UNINSTALL /S");
        Assert.Equal(0, again.Code);
        Assert.Equal("", again.Out + again.Err);
    }

    [Fact]
    public void SilentReinstallWipesOldInstallAndPrintsNothing()
    {
        Assert.Equal(0, Run(fx.Installer, "/S").Code);
        string stale = Path.Combine(root, "stale.txt");
        // If this file survives, the reinstall overwrote the old tree instead of wiping it.
        File.WriteAllText(stale, "left by an earlier install");

        Result r = Run(fx.Installer, "/S");
        Assert.Equal(0, r.Code);
        Assert.Equal("", r.Out);
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(Path.Combine(root, "src", "server.js")));
    }

    [Fact]
    public void CorruptInstallersAreRefused()
    {
        byte[] bare = File.ReadAllBytes(fx.Bare);
        byte[] marker = Encoding.ASCII.GetBytes("AAIAUDIT_SFX_ZIP_V1");
        byte[] notZip = Encoding.ASCII.GetBytes("not a zip");
        Dictionary<string, byte[]> cases = new Dictionary<string, byte[]>();
        cases["Marker not found; corrupt Setup.exe"] = bare;
        // The claimed length is twice the bare size, larger than the whole bare.Length + 27 byte
        // file.
        cases["Invalid zip length"] = bare.Concat(marker).Concat(BitConverter.GetBytes((long)bare.Length * 2)).ToArray();
        // The length and marker are well formed, but the 9-byte payload is not a zip.
        cases["Payload is not a ZIP"] = bare.Concat(notZip).Concat(marker).Concat(BitConverter.GetBytes((long)notZip.Length)).ToArray();

        foreach (KeyValuePair<string, byte[]> c in cases)
        {
            // The same path is reused on each pass, and Write overwrites it.
            string exe = Path.Combine(cwd, "corrupt");
            InstallerFixture.Write(exe, c.Value);
            Result r = Run(exe, "/S");
            Assert.Equal(1, r.Code);
            Assert.Contains("Setup failed: " + c.Key, r.Err);
            // A refused installer must leave no install directory behind.
            Assert.False(Directory.Exists(root));
        }
    }
}
