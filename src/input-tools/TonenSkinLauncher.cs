/*
 * Starts a bundled Node server on a free loopback port, opens its TonenSkin.html page in a Chrome
 * or Edge app window, then removes that window's resize frame and maximize option and sizes it to
 * 1280x720. The port reaches the server process through the TONENSKIN_PORT environment variable.
 * Main first polls the port with CanConnect until the server answers, then polls window titles
 * with FindTonenSkinWindow until the browser window appears. Run with --pick, it instead shows a
 * file dialog and writes the chosen kit folder to a result file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;

internal static class TonenSkinLauncher
{
    private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr h, int i);
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr h, int i);
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr h, int i, int v);
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr h, int i, IntPtr v);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr h, bool revert);
    [DllImport("user32.dll")]
    private static extern bool EnableMenuItem(IntPtr menu, uint item, uint enable);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    private const int GWL_STYLE = -16;
    private const long WS_THICKFRAME = 0x00040000L;
    private const long WS_MAXIMIZEBOX = 0x00010000L;
    private const uint SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020;
    [STAThread]
    static void Main(string[] args)
    {
        // The --pick mode returns before any server starts; args[1] is the result file path, and
        // without it the dialog still shows but nothing is written.
        if (args.Length > 0 && args[0] == "--pick")
        {
            PickFolder(args.Length > 1 ? args[1] : null);
            return;
        }
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string packagedNode = Path.Combine(root, "runtime", "node.exe");
        // The node.exe under runtime is preferred; the one beside the executable is used only when
        // it is absent.
        string node = File.Exists(packagedNode) ? packagedNode : Path.Combine(root, "node.exe");
        string server = Path.Combine(root, "TonenSkin-server.js");
        int port = 0;
        try
        {
            // Every failure inside this try throws with a user-facing message, which the catch
            // shows in an error box.
            if (!File.Exists(node) || !File.Exists(server) || !File.Exists(Path.Combine(root, "TonenSkin.html")))
                throw new Exception("Extract the complete TonenSkin package and keep TonenSkin.exe beside the TonenSkin files and runtime folder.");
            port = FindFreePort();
            var psi = new ProcessStartInfo(node, "\"" + server + "\"");
            psi.WorkingDirectory = root;
            psi.EnvironmentVariables["TONENSKIN_PORT"] = port.ToString();
            psi.CreateNoWindow = true;
            // UseShellExecute must be false for the EnvironmentVariables setting above to reach
            // the child process.
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
            // There are up to 40 attempts, each waiting up to 200 ms to connect plus 250 ms of
            // sleep, so about 18 s at worst before the final check below.
            for (int i = 0; i < 40 && !CanConnect(port); i++) Thread.Sleep(250);
            if (!CanConnect(port)) throw new Exception("TonenSkin's local server did not start. Check that runtime\\node.exe is present and try again.");

            string chrome = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            string edge = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            // Only these two fixed install paths are checked, and Chrome wins when both exist.
            string browser = File.Exists(chrome) ? chrome : (File.Exists(edge) ? edge : null);
            if (browser == null) throw new Exception("Install Google Chrome or Microsoft Edge to display TonenSkin.");
            Process.Start(new ProcessStartInfo(browser, "--app=http://127.0.0.1:" + port + "/TonenSkin.html --new-window") { UseShellExecute = false });
            // The window search runs about 10 s; if it finds nothing, the launcher exits and
            // leaves the browser window resizable.
            for (int i = 0; i < 40; i++)
            {
                IntPtr hwnd = FindTonenSkinWindow();
                if (hwnd != IntPtr.Zero) { LockWindowSize(hwnd); break; }
                Thread.Sleep(250);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "TonenSkin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    private static void PickFolder(string resultFile)
    {
        try
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a kit folder — select any file inside the kit";
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.ValidateNames = true;
                dialog.Multiselect = false;
                using (var owner = new Form())
                {
                    owner.TopMost = true;
                    owner.ShowInTaskbar = false;
                    owner.StartPosition = FormStartPosition.Manual;
                    // The invisible 1x1 TopMost owner sits near the screen centre so the dialog
                    // opens in front; Math.Max keeps the coordinates from going negative.
                    owner.Location = new System.Drawing.Point(Math.Max(0, (Screen.PrimaryScreen.WorkingArea.Width - 1) / 2), Math.Max(0, (Screen.PrimaryScreen.WorkingArea.Height - 1) / 2));
                    owner.Size = new System.Drawing.Size(1, 1);
                    owner.Opacity = 0;
                    owner.Show();
                    owner.Activate();
                    // When the dialog is cancelled, no result file is written; otherwise a
                    // selected file yields its containing folder.
                    if (dialog.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrEmpty(resultFile))
                        File.WriteAllText(resultFile, Directory.Exists(dialog.FileName) ? dialog.FileName : Path.GetDirectoryName(dialog.FileName));
                    owner.Close();
                }
            }
        }
        catch { if (!string.IsNullOrEmpty(resultFile)) File.WriteAllText(resultFile, ""); }
    }
    private static int FindFreePort()
    {
        // Binding to port 0 makes the OS pick a free port, which is read back and then released
        // for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }
    private static bool CanConnect(int port)
    {
        // A timeout after 200 ms returns false, and a refused connection throws in EndConnect and
        // is caught as false.
        try { using (var c = new TcpClient()) { var r = c.BeginConnect("127.0.0.1", port, null, null); if (!r.AsyncWaitHandle.WaitOne(200)) return false; c.EndConnect(r); return c.Connected; } }
        catch { return false; }
    }
    private static IntPtr FindTonenSkinWindow()
    {
        IntPtr found = IntPtr.Zero;
        // Returning false stops EnumWindows, so the first top-level window whose title contains
        // TonenSkin, ignoring case, is taken, whatever process owns it.
        EnumWindows((h, l) => {
            var sb = new StringBuilder(512); GetWindowText(h, sb, sb.Capacity);
            if (sb.ToString().IndexOf("TonenSkin", StringComparison.OrdinalIgnoreCase) >= 0) { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }
    private static void LockWindowSize(IntPtr h)
    {
        // IntPtr.Size selects the pointer-sized style calls in a 64-bit process and the 32-bit
        // ones otherwise.
        long style = IntPtr.Size == 8 ? GetWindowLongPtr64(h, GWL_STYLE).ToInt64() : GetWindowLong32(h, GWL_STYLE);
        style &= ~(WS_THICKFRAME | WS_MAXIMIZEBOX);
        if (IntPtr.Size == 8) SetWindowLongPtr64(h, GWL_STYLE, new IntPtr(style)); else SetWindowLong32(h, GWL_STYLE, (int)style);
        var menu = GetSystemMenu(h, false);
        EnableMenuItem(menu, 0xF030, 3); // SC_MAXIMIZE
        // SWP_FRAMECHANGED makes the new style take effect, and SWP_NOMOVE makes the 0,0 position
        // ignored so only the size changes.
        SetWindowPos(h, IntPtr.Zero, 0, 0, 1280, 720, SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
    }
}
