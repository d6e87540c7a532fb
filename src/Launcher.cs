/*
 * Starts the bundled runtime only after its two core files match a SHA-256 checksum list, then
 * shows a splash window until that window closes. Main first checks that the runtime executable
 * exists. It then calls VerifyIntegrityManifest, which returns null on success or a short label
 * naming what failed, and any label stops startup with an error box. On success it creates a
 * unique temporary status file, starts the runtime with that file's path in an environment
 * variable, and gives the same process and file to SplashForm. When the splash closes or startup
 * fails, the status file is deleted and the process handle released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Launcher
{
    internal const string AppVersionTag = "v1.6.1";
    internal const string AppBuildTag = "Build 1.6.1.0";
    internal const string AppDisplayTitle = "天工台 · 京东店群智控工作台 " + AppVersionTag;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main()
    {
        // DPI awareness has to be set before any window exists, and a failed call is ignored so
        // the launcher still starts where the call is unavailable.
        try { SetProcessDPIAware(); }
        catch { }
        Application.EnableVisualStyles();
        // Both settings have to come before the first form, because
        // SetCompatibleTextRenderingDefault throws once a window has been created.
        Application.SetCompatibleTextRenderingDefault(false);

        string root = AppDomain.CurrentDomain.BaseDirectory;
        string electron = Path.Combine(root, "vendor", "electron", "electron.exe");
        string manifest = Path.Combine(root, "release-integrity.sha256");
        bool shouldVerifyIntegrity = true;
        if (!File.Exists(electron))
        {
            MessageBox.Show("未找到运行内核文件：\r\n" + electron + "\r\n请确认桌面程序目录完整。", AppDisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (shouldVerifyIntegrity)
        {
            // A non-empty result is the label shown in the message, for example
            // vendor\electron\electron.exe when that file's hash differs.
            string integrityFailure = VerifyIntegrityManifest(root, manifest);
            if (!String.IsNullOrEmpty(integrityFailure))
            {
                MessageBox.Show(
                    "检测到软件核心安全组件被篡改或已损坏（" + integrityFailure + "），为保护店铺数据安全已拒绝启动。\r\n"
                    + "请从天工台官方重新下载安装。",
                    "天工台安全校验警报",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
        }

        // A GUID in "N" format (32 hex digits) gives each launch its own status file, so
        // concurrent launches never share one.
        string statusFile = Path.Combine(Path.GetTempPath(), "tgt-boot-" + Guid.NewGuid().ToString("N") + ".txt");
        Process childProcess = null;

        try
        {
            // 初始状态写入（启动动画与桌面端加载阶段的通信通道）
            try { File.WriteAllText(statusFile, "10|正在唤醒桌面内核与多店隔离沙箱...\n", Encoding.UTF8); } catch { }

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = electron;
            startInfo.WorkingDirectory = root;
            startInfo.Arguments = shouldVerifyIntegrity ? "--workbench-desktop" : "desktop --workbench-desktop";
            // UseShellExecute must be false, or the EnvironmentVariables set below are not applied
            // to the child.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.EnvironmentVariables["TGT_SPLASH_STATUS_FILE"] = statusFile;
            // Removing these inherited Node and Electron variables keeps them from changing how
            // the runtime starts; ELECTRON_RUN_AS_NODE, for one, would make it run as a plain Node
            // process.
            startInfo.EnvironmentVariables.Remove("NODE_OPTIONS");
            startInfo.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            startInfo.EnvironmentVariables.Remove("NODE_DEBUG");

            childProcess = Process.Start(startInfo);

            string iconPath = Path.Combine(root, "desktop", "assets", "workbench.ico");
            if (!File.Exists(iconPath))
            {
                iconPath = Path.Combine(root, "workbench.ico");
            }

            // The splash receives the child process and the status file, and the same objects are
            // the ones the finally block cleans up.
            using (var splash = new SplashForm(childProcess, statusFile, iconPath))
            {
                Application.Run(splash); // 阻塞直到启动动画窗口关闭
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("工作台启动失败。\r\n" + ex.Message, AppDisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Dispose releases only the handle, so the child keeps running after the launcher
            // exits.
            if (childProcess != null)
            {
                try { childProcess.Dispose(); } catch { }
            }
            try { if (File.Exists(statusFile)) File.Delete(statusFile); } catch { }
        }
    }

    /// <summary>
    /// Each non-comment line must be 64 hex digits, two spaces, then a forward-slash path relative
    /// to root.
    /// </summary>
    private static string VerifyIntegrityManifest(string root, string manifestPath)
    {
        try
        {
            if (!File.Exists(manifestPath)) return "release-integrity.sha256";
            // The strict UTF-8 decoder throws on invalid bytes, and the catch below turns that
            // into "integrity-manifest".
            string[] lines = File.ReadAllLines(manifestPath, new UTF8Encoding(false, true));
            bool hasAppAsar = false;
            bool hasElectronExe = false;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (String.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    int separator = line.IndexOf("  ");
                    // IndexOf finds the first double space, so a line such as 64 hex digits
                    // followed by "  vendor/electron/electron.exe" passes, while a 63-digit hash
                    // gives 63 and fails.
                    if (separator != 64 || !System.Text.RegularExpressions.Regex.IsMatch(line.Substring(0, 64), "^[0-9a-fA-F]{64}$")) return "integrity-manifest";
                    string relative = line.Substring(66);
                    // Each of the two known paths may appear only once, and any other path or a
                    // repeat fails the whole check.
                    if (relative == "vendor/electron/resources/app.asar" && !hasAppAsar) hasAppAsar = true;
                    else if (relative == "vendor/electron/electron.exe" && !hasElectronExe) hasElectronExe = true;
                    else return "integrity-manifest";
                    // The computed hash is always lowercase, so lowercasing the expected value
                    // also lets the manifest use uppercase hex.
                    string expected = line.Substring(0, 64).ToLowerInvariant();
                    string relativePath = line.Substring(66).Trim().Replace('/', Path.DirectorySeparatorChar);
                    string filePath = Path.Combine(root, relativePath);
                    if (!File.Exists(filePath)) return relativePath;
                    using (var stream = File.OpenRead(filePath))
                    {
                        byte[] hash = sha.ComputeHash(stream);
                        var builder = new StringBuilder(64);
                        for (int i = 0; i < hash.Length; i++) builder.Append(hash[i].ToString("x2"));
                        if (!String.Equals(builder.ToString(), expected, StringComparison.Ordinal))
                        {
                            return relativePath;
                        }
                    }
                }
            }
            // Both entries must be present, so an empty manifest or one holding only comments
            // fails.
            return hasAppAsar && hasElectronExe ? null : "integrity-manifest";
        }
        catch
        {
            // Any read or hashing error counts as a failure, never as a pass.
            return "integrity-manifest";
        }
    }
}
