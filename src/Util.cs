/*
 * Helpers that both windows and the reset job use: the log, running Windows tools, the connect
 * test, the Wi-Fi list, sizes as text and the restart that skips updates. Every address the
 * program calls is an appSettings entry of the exe's config file (App.config).
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

static class Log
{
    /// <summary>
    /// Paths that each line is appended to; PostForm adds C:\CyreDex\logs\post_log.txt.
    /// </summary>
    public static List<string> Files = new List<string>();
    /// <summary>
    /// Set by the window that shows the log; it gets every stamped line.
    /// </summary>
    public static Action<string> Sink;

    public static void W(string s)
    {
        string line = DateTime.Now.ToString("HH:mm:ss ") + s;
        lock (Files)
            foreach (string f in Files)
                // 기록 파일에 못 써도 프로그램은 계속
                try { File.AppendAllText(f, line + "\r\n", Encoding.UTF8); } catch { }
        Action<string> k = Sink;
        if (k != null) k(line);
    }
}

static class Util
{
    public static readonly string Sys32 = Environment.SystemDirectory;
    /// <summary>
    /// Answers plain HTTP with a short text; Online only needs the answer to arrive.
    /// </summary>
    public static string ConnectTest = Setting("ConnectTest");

    public static string Setting(string key) { return ConfigurationManager.AppSettings[key] ?? ""; }

    /// <summary>
    /// Runs a tool hidden and returns its exit code with stdout and stderr in output; timeoutMs -1
    /// waits without limit. A tool that can't start or runs past the timeout gives -1 and never
    /// throws, since the windows call it outside their catches.
    /// </summary>
    public static int Run(string exe, string args, out string output, int timeoutMs)
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                DataReceivedEventHandler add = delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.OutputDataReceived += add;
                p.ErrorDataReceived += add;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } lock (sb) sb.AppendLine("시간 초과: " + exe); output = sb.ToString(); return -1; }
                // The parameterless wait also lets the output events drain.
                p.WaitForExit();
                lock (sb) output = sb.ToString();
                return p.ExitCode;
            }
        }
        catch (Exception ex) { output = sb + exe + ": " + ex.Message; return -1; }
    }

    // 실행하고 나온 줄을 모두 기록
    public static int RunLog(string exe, string args)
    {
        string o;
        int rc = Run(exe, args, out o, -1);
        foreach (string ln in o.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            if (ln.Trim().Length > 0) Log.W("  " + ln.Trim());
        if (rc != 0) Log.W("  " + Path.GetFileName(exe) + " 종료 코드 " + rc);
        return rc;
    }

    public static bool Online()
    {
        try
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(ConnectTest);
            rq.Timeout = 5000;
            using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                return rs.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    // Windows 의 Wi-Fi 목록 열기
    public static void OpenWifi()
    {
        try { Process.Start(new ProcessStartInfo("ms-availablenetworks:") { UseShellExecute = true }); } catch { }
    }

    public static string Gb(long bytes) { return (bytes / 1073741824.0).ToString("0.0") + " GB"; }

    /// <summary>
    /// Stops the update services before the restart, so that the restart goes straight into the
    /// install environment instead of installing updates that Windows has waiting.
    /// </summary>
    public static void RebootNoUpdates()
    {
        foreach (string s in new[] { "UsoSvc", "wuauserv" })
        {
            string o;
            Run(Path.Combine(Sys32, "sc.exe"), "stop " + s, out o, 30000);
        }
    }
}
