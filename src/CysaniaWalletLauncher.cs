using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

internal class CysaniaWalletLauncher
{
    /// <summary>
    /// These wParam values pick which icon slot WM_SETICON replaces, and the two GCLP indexes
    /// address the window class's large and small icons.
    /// </summary>
    private static readonly IntPtr ICON_SMALL = new IntPtr(0);
    private static readonly IntPtr ICON_BIG = new IntPtr(1);
    private const uint WM_SETICON = 0x80;
    private const int GCLP_HICON = -14;
    private const int GCLP_HICONSM = -34;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder strText, int maxCount);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Only the wide pointer-sized export is bound, and the caller wraps it in try/catch so a
    /// missing entry point cannot stop the icon loop.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")] private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("shell32.dll", SetLastError = true)] private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

    /// <summary>
    /// Returns true only when GET /manifest.json answers 200 within 700 ms. A refused connection, a
    /// timeout or any other status gives false.
    /// </summary>
    private static bool IsPortListening(int port)
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/manifest.json");
            r.Timeout = 700;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { return resp.StatusCode == HttpStatusCode.OK; }
        }
        catch { return false; }
    }

    /// <summary>
    /// Always targets port 35777 and discards the response. The caller must build valid JSON, and
    /// errors are silently dropped.
    /// </summary>
    private static void PostJson(string path, string jsonBody)
    {
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(jsonBody);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:35777" + path);
            r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 1200;
            using (Stream s = r.GetRequestStream()) { s.Write(data, 0, data.Length); }
            // GetResponse sends the request and waits for the reply, and disposing it releases the
            // connection.
            using (r.GetResponse()) { }
        }
        catch { }
    }

    private static void Main(string[] args)
    {
        // Called before any window exists, so the browser window can later be grouped under this
        // ID on the taskbar.
        try { SetCurrentProcessExplicitAppUserModelID("AlroVel.CysaniaSovereignWallet"); } catch { }
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string localServer = Path.Combine(dir, "wallet-server.js");
        // This fixed fallback may not exist either, which the launch condition below checks.
        if (!File.Exists(localServer)) { localServer = @"C:\Cysania Wallet\wallet-server.js"; }

        // ARGS: --mint <file> (Meta Dome)  |  --notarize <file> (LaVocat)  |  bare <file>
        string mintFile = null;
        string mintMode = "metadome";
        // The last matching argument wins. For example, with "--notarize a.pdf b.txt" where both
        // files exist, mintFile ends as b.txt but mintMode stays "lavocat".
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--mint" && i + 1 < args.Length) { mintFile = args[++i]; mintMode = "metadome"; }
            else if (args[i] == "--notarize" && i + 1 < args.Length) { mintFile = args[++i]; mintMode = "lavocat"; }
            else if (File.Exists(args[i])) { mintFile = args[i]; }
        }

        // Launch the shared Cysania server headlessly (same embedded Node the IDE uses)
        string electron = @"C:\Cysania IDE\Cysania IDE.exe";
        // The server is started only when the probe fails and both the executable and the script
        // exist.
        if (!IsPortListening(35777) && File.Exists(electron) && File.Exists(localServer))
        {
            ProcessStartInfo si = new ProcessStartInfo();
            si.FileName = electron; si.Arguments = "\"" + localServer + "\" --server-only";
            si.WorkingDirectory = Path.GetDirectoryName(localServer); si.UseShellExecute = false; si.CreateNoWindow = true;
            // This runs the Electron executable as plain Node, so it executes the script without
            // opening an IDE window.
            si.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
            try { Process.Start(si); } catch { }
            // Polls for about 25 × (up to 700 ms + 150 ms) and then carries on whether or not the
            // server came up.
            for (int i = 0; i < 25; i++) { if (IsPortListening(35777)) break; Thread.Sleep(150); }
        }
        else if (File.Exists(Path.Combine(dir, "gsm-deployer.json")))
        {
            // Doubling the backslashes keeps a Windows path valid inside a JSON string, so
            // C:\w\k.json is sent as C:\\w\\k.json.
            string kp = Path.Combine(dir, "gsm-deployer.json").Replace("\\", "\\\\");
            PostJson("/api/select-keypair", "{\"keypairPath\":\"" + kp + "\"}");
        }

        // Queue the incoming file for the running wallet, with its pending mode
        // (metadome -> Mint, lavocat -> Notarize).
        if (!string.IsNullOrEmpty(mintFile) && File.Exists(mintFile))
        {
            // The full path lets the server find the file whatever the launcher's working
            // directory was.
            string esc = Path.GetFullPath(mintFile).Replace("\\", "\\\\");
            PostJson("/api/set-pending-mint", "{\"filePath\":\"" + esc + "\",\"mode\":\"" + mintMode + "\"}");
        }

        // Open in Edge first, fall back to Chrome.
        string[] browsers = { @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", @"C:\Program Files\Microsoft\Edge\Application\msedge.exe", @"C:\Program Files\Google\Chrome\Application\chrome.exe" };
        string browser = null;
        // The first existing path in array order is used: Edge x86, then Edge, then Chrome.
        foreach (string b in browsers) { if (File.Exists(b)) { browser = b; break; } }
        if (browser != null)
        {
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CysaniaWalletGoldenLogo");
            ProcessStartInfo bi = new ProcessStartInfo();
            bi.FileName = browser;
            // A dedicated user-data directory keeps this app window apart from the user's normal
            // browser profile.
            bi.Arguments = "--user-data-dir=\"" + profile + "\" --app=http://127.0.0.1:35777/ --window-size=1180,820 --new-window";
            bi.UseShellExecute = true;
            bi.WindowStyle = ProcessWindowStyle.Normal;
            try { Process.Start(bi); } catch { }
        }

        // Stamp our icon onto any window whose title names the wallet
        string ico = Path.Combine(dir, "cysania-icon.ico");
        if (!File.Exists(ico)) ico = @"C:\Cysania IDE\cysania-ide.ico";
        if (File.Exists(ico))
        {
            try
            {
                Icon big = new Icon(ico, new Size(256, 256));
                Icon small = new Icon(ico, new Size(32, 32));
                // Makes up to 30 passes 200 ms apart. The loop breaks only after a match and a
                // pass index above 8, so a window found on pass 2 is re-stamped until pass 9.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    bool stamped = false;
                    EnumWindows((hWnd, lParam) =>
                    {
                        StringBuilder sb = new StringBuilder(256);
                        if (GetWindowText(hWnd, sb, 256) > 0)
                        {
                            string t = sb.ToString();
                            if (t.Contains("Cysania Sovereign Wallet"))
                            {
                                SendMessage(hWnd, WM_SETICON, ICON_BIG, big.Handle);
                                SendMessage(hWnd, WM_SETICON, ICON_SMALL, small.Handle);
                                // Setting the class icons as well covers windows that draw their
                                // icon from the class rather than from the instance.
                                try { SetClassLongPtr64(hWnd, GCLP_HICON, big.Handle); SetClassLongPtr64(hWnd, GCLP_HICONSM, small.Handle); } catch { }
                                stamped = true;
                            }
                        }
                        // Returning true keeps the enumeration going, so every window whose title
                        // matches is stamped in that pass.
                        return true;
                    }, IntPtr.Zero);
                    if (stamped && attempt > 8) break;
                    Thread.Sleep(200);
                }
            }
            catch { }
        }
    }
}
