/*
 * Installs a bundled application for the current user by reading a ZIP archive appended to this
 * executable, unpacking it into a per-user folder, and then registering it. Main reads the
 * switches and then either uninstalls or runs the install steps in order: extract the payload,
 * replace the install folder, write start.bat and uninstall.cmd, add a Start Menu shortcut through
 * PowerShell, and record an uninstall entry under the current-user registry hive. The install and
 * uninstall paths use the same root folder, shortcut path and registry key name. Any exception
 * ends setup with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

internal class Setup
{
    const string Product = "AIIAT01";
    const string Port = "3848";
    const string AppTitle = "AIIAT01 - AI Control Objectives";
    const string Marker = "AAIAUDIT_SFX_ZIP_V1";

    static int Main(string[] args)
    {
        // Switches are compared case-insensitively, so "/silent" counts the same as "/SILENT". Any
        // other argument is ignored.
        bool silent = false;
        bool uninstall = false;
        foreach (string a in args)
        {
            string u = a.ToUpperInvariant();
            if (u == "/S" || u == "/SILENT" || u == "/VERYSILENT" || u == "/Q") silent = true;
            if (u == "/UNINSTALL") uninstall = true;
        }

        string installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI Assurance", Product);

        if (uninstall)
            return DoUninstall(installRoot, silent);

        try
        {
            if (!silent)
            {
                Console.WriteLine("AI Assurance Setup");
                Console.WriteLine("Installing AIIAT01 - AI Control Objectives ...");
            }

            // The payload is read before the old install is removed, so a corrupt installer throws
            // here and leaves the existing folder untouched.
            byte[] zipData = ExtractAppendedZip();

            if (Directory.Exists(installRoot))
            {
                // A failed delete is ignored. Leftover files that share names with archive entries
                // can then make extraction throw, which lands in the catch below.
                try { Directory.Delete(installRoot, true); } catch { }
            }
            Directory.CreateDirectory(installRoot);

            // A GUID in the temp file name keeps parallel runs apart, and the finally block
            // removes the file even when extraction fails.
            string tmpZip = Path.Combine(Path.GetTempPath(), "aia-" + Product + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tmpZip, zipData);
            try
            {
                ZipFile.ExtractToDirectory(tmpZip, installRoot);
            }
            finally
            {
                try { File.Delete(tmpZip); } catch { }
            }

            // Rewrite start.bat with Node detection (bundled first, then PATH)
            string startBat = Path.Combine(installRoot, "start.bat");
            // This runs after extraction, so it replaces any start.bat that came from the archive.
            WriteStartBat(startBat, Port);

            // uninstall.cmd is written inside the install folder before the registry step, so it
            // is counted in EstimatedSize.
            WriteUninstallCmd(installRoot);
            CreateShortcut(installRoot);
            WriteUninstallRegistry(installRoot);

            if (!silent)
            {
                Console.WriteLine("Installed to: " + installRoot);
                Console.WriteLine("Start Menu: AI Assurance\\" + AppTitle);
                Console.WriteLine("URL after start: http://localhost:" + Port);
                Console.WriteLine("Done.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Steps that finished before the failure are not undone.
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The executable ends with [zip][marker][8-byte length], and the zip is located by reading
    /// backwards from the end. The marker is 19 ASCII bytes, so the tail is 27 bytes. For a
    /// 1,000,000-byte file with a stored length of 900,000, the zip starts at 1,000,000 - 27 -
    /// 900,000 = 99,973.
    /// </summary>
    static byte[] ExtractAppendedZip()
    {
        string selfPath = Process.GetCurrentProcess().MainModule.FileName;
        using (FileStream fs = File.OpenRead(selfPath))
        {
            long fileLen = fs.Length;
            byte[] markerBytes = Encoding.ASCII.GetBytes(Marker);
            long minTail = markerBytes.Length + 8;
            if (fileLen < minTail + 1) throw new Exception("Corrupt installer");

            fs.Seek(fileLen - minTail, SeekOrigin.Begin);
            byte[] lm = new byte[markerBytes.Length];
            if (fs.Read(lm, 0, lm.Length) != lm.Length) throw new Exception("Read marker failed");
            for (int i = 0; i < markerBytes.Length; i++)
                if (lm[i] != markerBytes[i]) throw new Exception("Marker not found; corrupt Setup.exe");

            byte[] szb = new byte[8];
            if (fs.Read(szb, 0, 8) != 8) throw new Exception("Read size failed");
            // The length is decoded in the machine's byte order.
            long zipLen = BitConverter.ToInt64(szb, 0);
            // Zero, negative or oversized lengths are rejected before the offset is computed.
            if (zipLen <= 0 || zipLen > fileLen) throw new Exception("Invalid zip length");

            long zipStart = fileLen - minTail - zipLen;
            if (zipStart < 0) throw new Exception("Invalid zip offset");

            fs.Seek(zipStart, SeekOrigin.Begin);
            byte[] zip = new byte[zipLen];
            int read = 0;
            // Stream reads can return fewer bytes than asked for, so the loop keeps reading until
            // the buffer is full or the stream ends.
            while (read < zip.Length)
            {
                int n = fs.Read(zip, read, zip.Length - read);
                if (n <= 0) throw new Exception("Truncated zip payload");
                read += n;
            }
            // Only the first two bytes are checked against the ZIP signature, as a basic format
            // check.
            if (zip.Length < 4 || zip[0] != 0x50 || zip[1] != 0x4B) throw new Exception("Payload is not a ZIP");
            return zip;
        }
    }

    /// <summary>
    /// The generated script prefers runtime\node.exe next to itself and otherwise uses node from
    /// PATH. It then force-kills every process listening on the port before starting the server.
    /// </summary>
    static void WriteStartBat(string path, string port)
    {
        StringBuilder s = new StringBuilder();
        s.AppendLine("@echo off");
        s.AppendLine("cd /d \"%~dp0\"");
        s.AppendLine("set \"NODE=\"");
        s.AppendLine("if exist \"%~dp0runtime\\node.exe\" set \"NODE=%~dp0runtime\\node.exe\"");
        s.AppendLine("if not defined NODE set \"NODE=node\"");
        // In netstat -ano output, token 5 is the PID. %% is doubled because the line runs inside a
        // batch file.
        s.AppendLine("for /f \"tokens=5\" %%p in ('netstat -ano ^| findstr /R /C\":" + port + " .*LISTENING\"') do (");
        s.AppendLine("  echo Stopping existing process %%p on port " + port + "...");
        s.AppendLine("  taskkill /PID %%p /F >nul 2>&1");
        s.AppendLine(")");
        s.AppendLine("echo Starting AIIAT01 at http://localhost:" + port);
        s.AppendLine("\"%NODE%\" src\\server.js");
        File.WriteAllText(path, s.ToString());
    }

    static void WriteUninstallCmd(string installRoot)
    {
        StringBuilder s = new StringBuilder();
        s.AppendLine("@echo off");
        s.AppendLine("echo Uninstalling AIIAT01 - AI Control Objectives...");
        // The shortcut path and the key name are repeated here as literals and must match
        // CreateShortcut and WriteUninstallRegistry.
        s.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$s=[Environment]::GetFolderPath('Programs'); $p=Join-Path $s 'AI Assurance\\AIIAT01 - AI Control Objectives.lnk'; if(Test-Path $p){Remove-Item $p -Force}; Remove-Item 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AIAssurance-AIIAT01' -Recurse -Force -ErrorAction SilentlyContinue\"");
        // Changing to TEMP first means the script's working directory is not inside the folder
        // that rd removes.
        s.AppendLine("cd /d \"%TEMP%\"");
        // installRoot is embedded as literal text, so the script targets the folder as it was at
        // install time.
        s.AppendLine("rd /s /q \"" + installRoot + "\"");
        s.AppendLine("echo Done.");
        File.WriteAllText(Path.Combine(installRoot, "uninstall.cmd"), s.ToString());
    }

    /// <summary>
    /// The shortcut is made through the WScript.Shell COM object in PowerShell. Single quotes are
    /// doubled because each path is placed inside a PowerShell single-quoted string.
    /// </summary>
    static void CreateShortcut(string installRoot)
    {
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string menuDir = Path.Combine(programs, "AI Assurance");
        Directory.CreateDirectory(menuDir);
        string lnk = Path.Combine(menuDir, AppTitle + ".lnk");
        string bat = Path.Combine(installRoot, "start.bat");
        string psCmd =
            "$ws=New-Object -ComObject WScript.Shell; "
            + "$s=$ws.CreateShortcut('" + lnk.Replace("'", "''") + "'); "
            + "$s.TargetPath='" + bat.Replace("'", "''") + "'; "
            + "$s.WorkingDirectory='" + installRoot.Replace("'", "''") + "'; "
            + "$s.WindowStyle=1; $s.Description='" + AppTitle.Replace("'", "''") + "'; $s.Save()";
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + psCmd;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (Process p = Process.Start(psi))
        {
            // Setup waits up to 20 seconds. Neither the wait result nor the exit code is checked,
            // so setup continues either way.
            if (p != null) p.WaitForExit(20000);
        }
    }

    static void WriteUninstallRegistry(string installRoot)
    {
        // This key name must match the one that DoUninstall and uninstall.cmd delete.
        string keyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIAssurance-" + Product;
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyName))
        {
            key.SetValue("DisplayName", AppTitle);
            key.SetValue("Publisher", "AI Assurance");
            key.SetValue("InstallLocation", installRoot);
            key.SetValue("DisplayVersion", "2.0.0");
            key.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "uninstall.cmd") + "\"");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            try
            {
                // EstimatedSize is stored in KB as a DWORD. For example, 5,000,000 bytes / 1024
                // gives 4882. If measuring fails, only this value is left out.
                long sizeKB = DirSize(new DirectoryInfo(installRoot)) / 1024;
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKB), Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>
    /// Sizes are summed recursively. Errors are swallowed at each level, so an unreadable folder
    /// adds only what was counted before the failure.
    /// </summary>
    static long DirSize(DirectoryInfo d)
    {
        long size = 0;
        try
        {
            foreach (FileInfo f in d.GetFiles()) size += f.Length;
            foreach (DirectoryInfo sub in d.GetDirectories()) size += DirSize(sub);
        }
        catch { }
        return size;
    }

    /// <summary>
    /// The shortcut is removed first, then the registry key (false means a missing key is not an
    /// error), then the folder. The first exception skips the remaining steps and returns 1.
    /// </summary>
    static int DoUninstall(string installRoot, bool silent)
    {
        try
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string menuDir = Path.Combine(programs, "AI Assurance");
            string lnk = Path.Combine(menuDir, AppTitle + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            string keyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIAssurance-" + Product;
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            if (Directory.Exists(installRoot))
                Directory.Delete(installRoot, true);
            if (!silent) Console.WriteLine("Uninstalled " + AppTitle);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
