/*
 * The licence client. Keys are checked, used (begin) and closed (done) on the licence server, and
 * every phase of a run is reported to it as a step. The wire format is plain: form fields in,
 * key=value lines out (ok, msg, resume, left). The server's address is the LicenseServer setting;
 * with none set, only the admin password runs the program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

class LicResult
{
    public bool Ok;
    public string Msg = "";
    /// <summary>
    /// This PC continues an earlier run of the same key, so begin costs no further use.
    /// </summary>
    public bool Resume;
    /// <summary>
    /// Uses left on the key, -1 when the server did not say.
    /// </summary>
    public int Left = -1;
}

static class License
{
    public static string Server = Util.Setting("LicenseServer");
    /// <summary>
    /// SHA-256 of the admin password. It was made from random bytes that were thrown away.
    /// </summary>
    const string AdminHash = "fd1efaab2f6bd95e3573d30b4eca68c9e0d1c94d27d6633571ae81022481d076";

    public static bool Configured { get { return Server.Length > 0; } }

    // 키를 LEOF-XXXX-XXXX-XXXX-XXXX 모양으로. 영문·숫자만, 20자까지
    public static string Normalize(string text)
    {
        string r = new string(text.ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) && c <= 'Z').Take(20).ToArray());
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < r.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(r[i]);
        }
        return sb.ToString();
    }

    public static bool IsAdmin(string text) { return Sha256(text) == AdminHash; }

    static string Sha256(string s)
    {
        using (SHA256 h = SHA256.Create())
            return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Hashed from values that a reinstall keeps: the SMBIOS UUID and the board's serial through WMI,
    /// else the BIOS and processor names that Windows keeps in the registry.
    /// </summary>
    public static string Hwid()
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            foreach (string q in new[] { "SELECT UUID FROM Win32_ComputerSystemProduct", "SELECT SerialNumber FROM Win32_BaseBoard" })
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(q))
                    foreach (ManagementObject m in s.Get())
                        foreach (PropertyData d in m.Properties) sb.Append(d.Value).Append('|');
        }
        catch { }
        if (sb.Length == 0)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    foreach (string n in new[] { "SystemManufacturer", "SystemProductName", "BaseBoardProduct" }) sb.Append(k.GetValue(n)).Append('|');
            }
            catch { }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    sb.Append(k.GetValue("ProcessorNameString"));
            }
            catch { }
        }
        // 아무것도 못 읽으면 컴퓨터 이름으로
        if (sb.Length == 0) sb.Append(Environment.MachineName);
        return Sha256(sb.ToString()).Substring(0, 32).ToUpperInvariant();
    }

    /// <summary>
    /// Asks the server for check, begin or done. Never throws: a server that can't be reached or an
    /// answer that can't be read gives Ok false with a message for the user.
    /// </summary>
    public static LicResult Call(string action, string key, string hw)
    {
        return Post(new Dictionary<string, string> { { "action", action }, { "key", key }, { "hw", hw } });
    }

    static LicResult Post(Dictionary<string, string> form)
    {
        LicResult r = new LicResult();
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? ""))));
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(Server);
            rq.Method = "POST";
            rq.ContentType = "application/x-www-form-urlencoded";
            // 서버가 응답하지 않아도 창이 오래 멈추지 않도록
            rq.Timeout = rq.ReadWriteTimeout = 15000;
            using (Stream o = rq.GetRequestStream()) o.Write(data, 0, data.Length);
            Dictionary<string, string> a = new Dictionary<string, string>();
            using (WebResponse rs = rq.GetResponse())
            using (StreamReader rd = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                foreach (string ln in rd.ReadToEnd().Split('\n'))
                {
                    int i = ln.IndexOf('=');
                    if (i > 0) a[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                }
            if (!a.ContainsKey("ok")) { r.Msg = "라이선스 서버의 응답을 읽을 수 없습니다."; return r; }
            string v;
            r.Ok = a["ok"] == "1";
            r.Msg = a.TryGetValue("msg", out v) ? v : (r.Ok ? "확인됨" : "사용할 수 없는 키입니다.");
            r.Resume = a.TryGetValue("resume", out v) && v == "1";
            int left;
            if (a.TryGetValue("left", out v) && int.TryParse(v, out left)) r.Left = left;
        }
        catch (Exception ex)
        {
            r.Ok = false;
            r.Msg = "라이선스 서버에 연결할 수 없습니다. 인터넷 연결을 확인해 주세요. (" + ex.Message + ")";
        }
        return r;
    }

    /// <summary>
    /// Reports a step of a run. Nothing is sent without a key; with wait false it is sent in the
    /// background. A failure is logged only.
    /// </summary>
    public static void Step(string key, string hw, string code, string msg, bool wait)
    {
        if (String.IsNullOrEmpty(key)) return;
        ThreadStart send = delegate
        {
            LicResult r = Post(new Dictionary<string, string> { { "action", "step" }, { "key", key }, { "hw", hw }, { "code", code }, { "msg", msg } });
            if (!r.Ok) Log.W("진행 기록 실패 (" + code + "): " + r.Msg);
        };
        if (wait) send();
        else new Thread(send) { IsBackground = true }.Start();
    }

    public static string Describe(LicResult r)
    {
        return r.Left >= 0 ? "남은 사용 " + r.Left + "회" : r.Msg;
    }
}
