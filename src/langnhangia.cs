/*
 * Reads the allowed host names from the game's settings file into a shared set, starts a loopback
 * listener on a background thread, then launches the game and blocks until it exits. Each
 * connection is reduced to its first request line, which Mo checks for scheme, host, path and a
 * two-second gap before opening it in the default browser. The set is filled before the listener
 * starts, so the listener thread only reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

// Lõi khởi động game.
class LangNhanGia
{
    // Các máy chủ được phép mở trang, đọc từ SERVER.json.
    static readonly HashSet<string> MayChu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Thời điểm lần mở trình duyệt gần nhất.
    static DateTime lanCuoi = DateTime.MinValue;

    [STAThread]
    static int Main(string[] args)
    {
        // Chỉ mở URL với máy chủ trong SERVER.json ("central" và danh sách "web").
        // Thiếu/hỏng file vẫn khởi động bình thường.
        string goc = AppDomain.CurrentDomain.BaseDirectory;
        // Uses a "game" subfolder when present, otherwise the launcher's own folder, for both the
        // settings file and the executable.
        string gameDir = Directory.Exists(Path.Combine(goc, "game")) ? Path.Combine(goc, "game") : goc;
        try
        {
            string json = File.ReadAllText(Path.Combine(gameDir, "Resources", "SERVER.json"));
            Match mc = Regex.Match(json, "\"central\"\\s*:\\s*\"(?:https?://)?([^\":/]+)");
            if (mc.Success) MayChu.Add(mc.Groups[1].Value);
            Match mw = Regex.Match(json, "\"web\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (mw.Success)
                foreach (Match m in Regex.Matches(mw.Groups[1].Value, "\"(?:https?://)?([^\":/]+)"))
                    MayChu.Add(m.Groups[1].Value);
        }
        catch { }

        // Listener trên thread riêng mở từ trước khi game chạy (cổng cứng 47321).
        try
        {
            // Bound to loopback only; if the port is taken, the catch skips the listener and the
            // game still starts.
            TcpListener l = new TcpListener(IPAddress.Loopback, 47321);
            l.Start();
            // A background thread keeps the endless accept loop from holding the process open
            // after Main returns.
            new Thread(() => Nghe(l)) { IsBackground = true }.Start();
        }
        catch { }

        string exe = Path.Combine(gameDir, "NinjaHeroes.exe");
        if (!File.Exists(exe))
        {
            // Exit code 1 means the executable is missing; 0 is returned after the game exits.
            return 1;
        }

        ProcessStartInfo psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = gameDir;     // game chạy với thư mục làm việc là thư mục game
        psi.UseShellExecute = false;
        Process p = Process.Start(psi);
        p.WaitForExit();                    // chờ game thoát
        return 0;
    }

    static void Nghe(TcpListener l)
    {
        while (true)
        {
            try
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    c.ReceiveTimeout = 3000;
                    NetworkStream ns = c.GetStream();
                    byte[] buf = new byte[4096];
                    // A single Read, so only the first line of whatever arrived in it is examined.
                    int n = ns.Read(buf, 0, buf.Length);
                    string dong = System.Text.Encoding.ASCII.GetString(buf, 0, Math.Max(0, n)).Split('\n')[0];
                    // The status is always 200; only the body says whether a page was opened.
                    string rep = Mo(dong) ? "ok" : "khong";
                    byte[] body = System.Text.Encoding.ASCII.GetBytes(rep);
                    byte[] hdr = System.Text.Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ns.Write(hdr, 0, hdr.Length);
                    ns.Write(body, 0, body.Length);
                }
            }
            catch { }
        }
    }

    static bool Mo(string dong)
    {
        Match mu = Regex.Match(dong, "^GET /mo\\?u=([^ ]+) HTTP");
        if (!mu.Success) return false;
        string url = Uri.UnescapeDataString(mu.Groups[1].Value);
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
        if (u.Scheme != "http" && u.Scheme != "https") return false;
        if (!MayChu.Contains(u.Host)) return false;                 // chặn: chỉ máy chủ của game
        if (!(u.AbsolutePath.StartsWith("/oauth/") || u.AbsolutePath == "/dn")) return false; // chặn: chỉ đường đăng nhập
        // The timer is updated only after every check passes, so rejected requests never delay the
        // next valid one.
        if ((DateTime.Now - lanCuoi).TotalSeconds < 2) return false;   // chống mở nhiều tab liên tiếp
        lanCuoi = DateTime.Now;
        Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        return true;
    }
}
