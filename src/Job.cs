/*
 * The reset job that MainForm fills and runs on its worker thread: steps 0 to 5 of the main
 * window. It carves a workspace partition from C:, backs up drivers and Wi-Fi, downloads or copies
 * the Windows image, builds a WinPE boot.wim that runs the install script, writes the files for the
 * new Windows, and adds a one-time boot entry that starts WinPE from a ramdisk. A second run finds
 * the workspace by its label and reuses what is already there. Everything that changes the PC goes
 * through Windows' own tools (diskpart, dism, bcdedit, pnputil, netsh, expand, manage-bde,
 * reagentc, PowerShell).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

class Job
{
    public static string Win11Catalog = Util.Setting("Win11Catalog");
    public static string Win10Catalog = Util.Setting("Win10Catalog");
    /// <summary>
    /// The workspace partition's volume label, by which a later run and cleanup.ps1 find it.
    /// </summary>
    const string Label = "CYREDEX";

    public PcInfo Pc;
    public bool Download, DlWin11;
    public string LocalImage, Edition, Lang, User, Password;
    public bool KeepName, Drivers, Wifi, Update;
    public string LicKey, Hw;

    public Action<int, int> Step;
    public Action<string> Status;
    /// <summary>
    /// Per mille, or -1 for a bar of unknown length.
    /// </summary>
    public Action<int> Progress;
    public Action<bool> NeedNet;
    public Func<string, string, bool> Ask;
    public volatile bool Cancel;
    /// <summary>
    /// The workspace's root, such as W:\; null until step 1 has found or made it.
    /// </summary>
    public string Work;

    /// <summary>
    /// The install image in the workspace, set by step 3.
    /// </summary>
    string image;
    string last = "";

    static string Tool(string name) { return Path.Combine(Util.Sys32, name); }
    string Src { get { return Path.Combine(Work, "sources"); } }
    string BootIdFile { get { return Path.Combine(Work, "CyreDex", "boot.id"); } }

    public void Run()
    {
        Action[] parts = { PreCheck, MakeWorkspace, Backup, GetImage, PrepareWinPE, SetBoot };
        string[] codes = { "precheck", "workspace", "backup", "image", "winpe", "boot" };
        for (int i = 0; i < parts.Length; i++)
        {
            Check();
            Step(i, 1);
            License.Step(LicKey, Hw, codes[i], "", false);
            try { parts[i](); }
            catch (Exception ex)
            {
                Step(i, 3);
                if (ex is OperationCanceledException) { Log.W("중지함"); throw; }
                if (ex.Message != last) Say("오류: " + ex.Message);
                License.Step(LicKey, Hw, "fail", last, false);
                throw;
            }
            Step(i, 2);
        }
        Say("준비 완료");
    }

    void Say(string s) { last = s; Log.W(s); Status(s); }
    Exception Fail(string s) { Say(s); return new Exception(s); }
    void Check() { if (Cancel) throw new OperationCanceledException(); }

    // 임시 설치 공간 크기(MB): 이미지보다 2 GB 넉넉하게, 적어도 10 GB
    int WorkspaceMb()
    {
        long img = !Download && File.Exists(LocalImage) ? new FileInfo(LocalImage).Length >> 20 : 0;
        return (int)Math.Max(10240, img + 2048);
    }

    // === 0. 사전 점검 ===
    void PreCheck()
    {
        Log.W("PC: " + Pc.ProductName + " " + Pc.DisplayVersion + " (빌드 " + Pc.Build + ") · " + Pc.EditionId + " · " + (Pc.Uefi ? "UEFI" : "BIOS"));
        Log.W("전원: " + (Pc.OnBattery ? "배터리" : "전원 연결됨") + " · 정품 인증: " + Pc.ActText + " · C: 여유 " + Util.Gb(Pc.CFree));
        Say("C: 드라이브에서 쓸 수 있는 공간을 확인하는 중...");
        if (FindWorkspace() == null)
        {
            // Free space alone is not enough: diskpart says how far C: can really shrink.
            Match m = Regex.Match(Diskpart("select volume C\r\nshrink querymax"), @"\((\d+) MB\)");
            long can = m.Success ? long.Parse(m.Groups[1].Value) : 0;
            int need = WorkspaceMb() + 2048;
            if (can < need) throw Fail("C: 드라이브의 공간이 부족합니다. (필요 " + need / 1024 + " GB, 줄일 수 있는 공간 " + can / 1024 + " GB)");
        }
        string o;
        // -ProtectionAsErrorLevel: 0 when protection is on.
        if (Util.Run(Tool("manage-bde.exe"), "-status C: -ProtectionAsErrorLevel", out o, 60000) == 0)
        {
            if (!Ask("C: 드라이브에 BitLocker 가 켜져 있습니다.\n설치 환경에서 C: 를 지우고 설치할 수 있도록 BitLocker 보호를 일시 중지할까요?\n(아니요를 누르면 멈춥니다)", "BitLocker"))
                throw Fail("BitLocker 가 켜져 있어 멈췄습니다. BitLocker 를 끄거나 일시 중지한 뒤 다시 실행해 주세요.");
            if (Util.RunLog(Tool("manage-bde.exe"), "-protectors -disable C: -RebootCount 0") != 0)
                throw Fail("BitLocker 보호를 일시 중지하지 못했습니다.");
            Log.W("BitLocker 보호를 일시 중지함");
        }
    }

    // === 1. 임시 설치 공간 ===
    void MakeWorkspace()
    {
        Work = FindWorkspace();
        if (Work != null) { Say("이전에 만든 임시 설치 공간(" + Work + ")을 다시 씁니다."); return; }
        string letter = "WVUTSRQPONMLKJIHG".Select(c => c.ToString()).First(l =>
            !Directory.Exists(l + @":\") && !DriveInfo.GetDrives().Any(d => d.Name.StartsWith(l + ":")));
        int mb = WorkspaceMb();
        Say("C: 드라이브를 줄여 임시 설치 공간(" + mb / 1024 + " GB)을 만드는 중... (몇 분 걸릴 수 있음)");
        Progress(-1);
        Diskpart("select volume C\r\nshrink desired=" + mb + " minimum=" + mb + "\r\ncreate partition primary\r\n" +
            "format quick fs=ntfs label=" + Label + "\r\nassign letter=" + letter);
        Work = FindWorkspace();
        if (Work == null) throw Fail("임시 설치 공간을 만들지 못했습니다. 기록을 확인해 주세요.");
        Log.W("임시 설치 공간: " + Work);
    }

    string FindWorkspace()
    {
        Match m = Regex.Match(Diskpart("list volume"), @"\s([A-Z])\s+" + Label + @"\b");
        return m.Success ? m.Groups[1].Value + @":\" : null;
    }

    string Diskpart(string script)
    {
        string f = Path.GetTempFileName(), o;
        File.WriteAllText(f, script + "\r\n");
        int rc = Util.Run(Tool("diskpart.exe"), "/s \"" + f + "\"", out o, 1800000);
        File.Delete(f);
        if (rc != 0) Log.W("diskpart 오류 (" + rc + "): " + o.Trim());
        return o;
    }

    // === 2. 드라이버 · Wi-Fi 백업 ===
    // A backup that fails is logged and the run goes on: a PC without Wi-Fi has nothing to export.
    void Backup()
    {
        if (Drivers)
        {
            Say("드라이버를 백업하는 중...");
            string d = Path.Combine(Work, "CyreDex", "drivers");
            Directory.CreateDirectory(d);
            if (Util.RunLog(Tool("pnputil.exe"), "/export-driver * \"" + d + "\"") != 0) Log.W("드라이버 백업 실패 (계속 진행)");
        }
        if (Wifi)
        {
            Say("Wi-Fi 설정을 백업하는 중...");
            string d = Path.Combine(Work, "CyreDex", "wifi");
            Directory.CreateDirectory(d);
            if (Util.RunLog(Tool("netsh.exe"), "wlan export profile key=clear folder=\"" + d + "\"") != 0) Log.W("Wi-Fi 백업 실패 (계속 진행)");
        }
    }

    // === 3. Windows 이미지 받기 / 복사 ===
    void GetImage()
    {
        Directory.CreateDirectory(Src);
        if (Download) DownloadImage(); else CopyImage();
        Log.W("이미지: " + image);
    }

    void DownloadImage()
    {
        WaitNet();
        Say("Microsoft 에서 Windows " + (DlWin11 ? "11" : "10") + " 목록을 받는 중...");
        Progress(-1);
        string cab = Path.Combine(Src, "products.cab"), xml = Path.Combine(Src, "products.xml");
        File.Delete(xml);
        using (WebClient wc = new WebClient()) wc.DownloadFile(DlWin11 ? Win11Catalog : Win10Catalog, cab);
        Util.RunLog(Tool("expand.exe"), "-F:products.xml \"" + cab + "\" \"" + Src + "\"");
        if (!File.Exists(xml)) throw Fail("이미지 목록(products.xml)을 풀지 못했습니다.");
        // The edition's own file first, else the consumer file that holds most editions.
        XElement f = XDocument.Parse(File.ReadAllText(xml)).Descendants("File")
            .Where(e => Eq(e, "LanguageCode", Lang) && Eq(e, "Architecture", "x64") && ((string)e.Element("FileName") ?? "").EndsWith(".esd", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => Eq(e, "Edition", Edition) ? 0 : Eq(e, "Edition", "Professional") ? 1 : 2).FirstOrDefault();
        if (f == null) throw Fail("목록에 " + Lang + " 언어의 64비트 이미지가 없습니다.");
        long size = long.Parse((string)f.Element("Size"));
        image = Path.Combine(Src, "install.esd");
        if (File.Exists(image) && new FileInfo(image).Length == size) { Say("받아 둔 이미지를 다시 씁니다."); return; }
        File.Delete(image);
        string part = image + ".part";
        Fetch((string)f.Element("FilePath"), part, size);
        Say("받은 이미지를 확인하는 중 (SHA-1)...");
        Progress(-1);
        string sha;
        using (FileStream s = File.OpenRead(part)) using (SHA1 h = SHA1.Create())
            sha = string.Concat(h.ComputeHash(s).Select(b => b.ToString("x2")));
        if (!sha.Equals((string)f.Element("Sha1"), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw Fail("받은 이미지가 손상되었습니다 (SHA-1 불일치). 다시 실행해 주세요.");
        }
        File.Move(part, image);
    }

    static bool Eq(XElement e, string name, string v) { return string.Equals((string)e.Element(name), v, StringComparison.OrdinalIgnoreCase); }

    // 끊기면 받은 데까지 이어서 받기
    void Fetch(string url, string part, long size)
    {
        while (true)
        {
            WaitNet();
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > size) { File.Delete(part); have = 0; }
            if (have == size) return;
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Timeout = 30000; rq.ReadWriteTimeout = 60000;
                if (have > 0) rq.AddRange(have);
                using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                using (Stream inp = rs.GetResponseStream())
                {
                    // A server that ignores the range sends the whole file again.
                    if (rs.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                        Pump(inp, fs, have, size, "이미지 받는 중");
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null) throw Fail("이미지를 받지 못했습니다: " + ex.Message);
                Log.W("다운로드 끊김: " + ex.Message + " (이어서 받습니다)");
                Thread.Sleep(3000);
            }
            catch (IOException ex) { Log.W("다운로드 끊김: " + ex.Message + " (이어서 받습니다)"); Thread.Sleep(3000); }
        }
    }

    // 복사·다운로드 공통: 진행률과 중지를 챙기며 옮김
    void Pump(Stream inp, Stream outp, long done, long size, string what)
    {
        byte[] buf = new byte[1 << 16];
        int n, shown = -1;
        while ((n = inp.Read(buf, 0, buf.Length)) > 0)
        {
            Check();
            outp.Write(buf, 0, n);
            done += n;
            int pm = size > 0 ? (int)(done * 1000 / size) : 0;
            if (pm / 10 != shown) { shown = pm / 10; Progress(pm); Status(what + "... " + Util.Gb(done) + " / " + Util.Gb(size) + " (" + shown + "%)"); }
        }
    }

    void WaitNet()
    {
        if (Util.Online()) return;
        NeedNet(true);
        Say("인터넷에 연결되지 않았습니다. [Wi-Fi 연결 열기]로 연결해 주세요.");
        while (!Util.Online())
            for (int i = 0; i < 30; i++) { Check(); Thread.Sleep(100); }
        NeedNet(false);
    }

    void CopyImage()
    {
        string ext = Path.GetExtension(LocalImage).ToLowerInvariant();
        if (ext != ".iso") { image = CopyFile(LocalImage, Path.Combine(Src, "install" + ext)); return; }
        string ps = Tool(@"WindowsPowerShell\v1.0\powershell.exe"), o;
        Say("ISO 파일을 여는 중...");
        Util.Run(ps, "-NoProfile -Command \"(Mount-DiskImage -ImagePath '" + LocalImage + "' -PassThru | Get-Volume).DriveLetter\"", out o, 120000);
        // The drive letter is the last line; PowerShell may print warnings before it.
        string letter = o.Trim().Split('\n').Last().Trim();
        if (!Regex.IsMatch(letter, "^[A-Z]$")) throw Fail("ISO 파일을 열지 못했습니다. " + letter);
        try
        {
            string s = Path.Combine(letter + @":\", "sources");
            string from = new[] { "install.wim", "install.esd" }.Select(n => Path.Combine(s, n)).FirstOrDefault(File.Exists);
            if (from == null) throw Fail("ISO 에 설치 이미지(sources\\install.wim / install.esd)가 없습니다.");
            image = CopyFile(from, Path.Combine(Src, Path.GetFileName(from)));
            if (File.Exists(Path.Combine(s, "boot.wim"))) CopyFile(Path.Combine(s, "boot.wim"), Path.Combine(Src, "iso_boot.wim"));
        }
        finally { Util.Run(ps, "-NoProfile -Command \"Dismount-DiskImage -ImagePath '" + LocalImage + "'\"", out o, 120000); }
    }

    // 같은 크기의 파일이 이미 있으면 다시 복사하지 않음
    string CopyFile(string from, string to)
    {
        long size = new FileInfo(from).Length;
        if (File.Exists(to) && new FileInfo(to).Length == size) { Log.W("복사해 둔 파일을 다시 씀: " + to); return to; }
        using (FileStream i = File.OpenRead(from)) using (FileStream o = File.Create(to + ".part"))
            Pump(i, o, 0, size, Path.GetFileName(from) + " 복사 중");
        File.Delete(to);
        File.Move(to + ".part", to);
        return to;
    }

    // === 4. 설치 환경(WinPE) 준비 ===
    void PrepareWinPE()
    {
        Say("이미지에 든 에디션을 확인하는 중...");
        Progress(-1);
        Dictionary<int, string> eds = Images(image);
        int idx = eds.Where(e => e.Value.Equals(Edition, StringComparison.OrdinalIgnoreCase)).Select(e => e.Key).FirstOrDefault();
        if (idx == 0) throw Fail("고른 이미지에 " + Editions.Show(Edition) + " 에디션이 없습니다. (들어 있는 에디션: " + string.Join(", ", eds.Values.Distinct()) + ")");
        Log.W(Editions.Show(Edition) + ": 이미지 " + idx + "번");

        string boot = Path.Combine(Src, "boot.wim");
        if (!File.Exists(boot))
        {
            Say("설치 환경(WinPE)을 만드는 중... (몇 분 걸릴 수 있음)");
            // WinPE from the image itself (a download's ESD), else the ISO's boot.wim, else this PC's recovery image.
            string from = image;
            if (!eds.ContainsValue("WindowsPE")) { from = Path.Combine(Src, "iso_boot.wim"); if (!File.Exists(from)) from = WinRe(); eds = Images(from); }
            int pe = eds.Where(e => e.Value == "WindowsPE").Select(e => e.Key).FirstOrDefault();
            if (pe == 0) throw Fail("설치 환경(WinPE) 이미지를 찾지 못했습니다.");
            string tmp = boot + ".tmp", mnt = Path.Combine(Work, "mount");
            File.Delete(tmp);
            Dism("/Export-Image /SourceImageFile:\"" + from + "\" /SourceIndex:" + pe + " /DestinationImageFile:\"" + tmp + "\" /Compress:max /Bootable");
            Directory.CreateDirectory(mnt);
            Dism("/Mount-Image /ImageFile:\"" + tmp + "\" /Index:1 /MountDir:\"" + mnt + "\"");
            bool ok = false;
            try
            {
                // WinPE starts the apps in winpeshl.ini instead of its command prompt.
                string sys = Path.Combine(mnt, "Windows", "System32");
                File.WriteAllText(Path.Combine(sys, "winpeshl.ini"), "[LaunchApps]\r\n%SYSTEMROOT%\\System32\\wpeinit.exe\r\n%SYSTEMROOT%\\System32\\cmd.exe, /c %SYSTEMROOT%\\System32\\cyredex_install.cmd\r\n");
                File.WriteAllText(Path.Combine(sys, "cyredex_install.cmd"), Res("install.cmd"));
                ok = true;
            }
            finally { Dism("/Unmount-Image /MountDir:\"" + mnt + "\" " + (ok ? "/Commit" : "/Discard")); }
            File.Move(tmp, boot);
        }
        string sdi = Path.Combine(Work, "boot", "boot.sdi");
        if (!File.Exists(sdi))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sdi));
            File.Copy(Pc.Uefi ? @"C:\Windows\Boot\DVD\EFI\boot.sdi" : @"C:\Windows\Boot\DVD\PCAT\boot.sdi", sdi);
        }
        Handover(idx);
    }

    // 이미지 번호 → 에디션 (dism 의 Edition 값, WinPE 는 WindowsPE)
    Dictionary<int, string> Images(string file)
    {
        Dictionary<int, string> r = new Dictionary<int, string>();
        foreach (Match m in Regex.Matches(Dism("/Get-WimInfo /WimFile:\"" + file + "\""), @"^Index : (\d+)", RegexOptions.Multiline))
        {
            int i = int.Parse(m.Groups[1].Value);
            Match e = Regex.Match(Dism("/Get-WimInfo /WimFile:\"" + file + "\" /Index:" + i), @"^Edition : (\S+)", RegexOptions.Multiline);
            r[i] = e.Groups[1].Value;
        }
        return r;
    }

    string Dism(string args)
    {
        string o;
        int rc = Util.Run(Tool("dism.exe"), "/English " + args, out o, -1);
        if (rc != 0) throw Fail("dism 오류 (" + rc + "): " + o.Trim());
        return o;
    }

    // 복구 환경(WinRE)을 잠시 꺼서 Winre.wim 을 꺼내고 다시 켬
    string WinRe()
    {
        string copy = Path.Combine(Src, "winre.wim");
        if (File.Exists(copy)) return copy;
        Util.RunLog(Tool("reagentc.exe"), "/disable");
        try
        {
            string re = @"C:\Windows\System32\Recovery\Winre.wim";
            if (!File.Exists(re)) throw Fail("이 PC 의 복구 환경(WinRE)을 찾지 못했습니다. ISO 파일로 다시 해 주세요.");
            File.Copy(re, copy);
        }
        finally { Util.RunLog(Tool("reagentc.exe"), "/enable"); }
        return copy;
    }

    static string Res(string name)
    {
        using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)))
            return r.ReadToEnd();
    }

    /// <summary>
    /// Writes what the install script carries into the new Windows: the CyreDex folder (this exe and
    /// its settings, cyredex.ini, cleanup.ps1), unattend.xml, SetupComplete.cmd, and the workspace
    /// marker with the image and index that the script applies.
    /// </summary>
    void Handover(int idx)
    {
        Say("새 Windows 에 넘길 파일을 쓰는 중...");
        string dir = Path.Combine(Work, "CyreDex");
        Directory.CreateDirectory(dir);
        string exe = Assembly.GetExecutingAssembly().Location;
        File.Copy(exe, Path.Combine(dir, "CyreDex.exe"), true);
        if (File.Exists(exe + ".config")) File.Copy(exe + ".config", Path.Combine(dir, "CyreDex.exe.config"), true);
        UTF8Encoding utf8 = new UTF8Encoding(false);
        File.WriteAllText(Path.Combine(dir, "cyredex.ini"), "key=" + LicKey + "\r\nhw=" + Hw + "\r\nupdate=" + (Update ? "1" : "0") + "\r\n", utf8);
        File.WriteAllText(Path.Combine(dir, "cleanup.ps1"), Res("cleanup.ps1").Replace("{LABEL}", Label), utf8);
        File.WriteAllText(Path.Combine(Work, "SetupComplete.cmd"), Res("SetupComplete.cmd"));
        string lang = Lang;
        try { lang = new System.Globalization.CultureInfo(Lang).Name; } catch { }
        File.WriteAllText(Path.Combine(Work, "unattend.xml"), Res("unattend.xml")
            .Replace("{NAME}", KeepName ? SecurityElement.Escape(Environment.MachineName) : "*")
            .Replace("{LANG}", SecurityElement.Escape(lang))
            .Replace("{USER}", SecurityElement.Escape(User))
            .Replace("{PASSWORD}", SecurityElement.Escape(Password)), utf8);
        // The install script finds the workspace by this file and calls it for IMG and IDX.
        File.WriteAllText(Path.Combine(Work, "cyredex_ws.cmd"), "set IMG=sources\\" + Path.GetFileName(image) + "\r\nset IDX=" + idx + "\r\n");
    }

    // === 5. 부팅 설정 ===
    void SetBoot()
    {
        Say("다음 부팅 한 번만 설치 환경으로 들어가도록 설정하는 중...");
        // An entry left by an earlier run goes first.
        UndoBoot();
        string bcd = Tool("bcdedit.exe"), part = Work.Substring(0, 2), o;
        Util.Run(bcd, "/create {ramdiskoptions} /d \"CyreDex ramdisk\"", out o, 60000);
        Bcd("/set {ramdiskoptions} ramdisksdidevice partition=" + part);
        Bcd("/set {ramdiskoptions} ramdisksdipath \"\\boot\\boot.sdi\"");
        Match m = Regex.Match(Bcd("/create /d \"CyreDex 설치\" /application osloader"), @"\{[0-9a-fA-F-]{36}\}");
        if (!m.Success) throw Fail("부팅 항목을 만들지 못했습니다.");
        File.WriteAllText(BootIdFile, m.Value);
        string dev = "ramdisk=[" + part + "]\\sources\\boot.wim,{ramdiskoptions}";
        // Values in quotes, which keep their backslashes on every platform.
        string[][] sets = { new[] { "device", dev }, new[] { "osdevice", dev }, new[] { "path", "\\windows\\system32\\boot\\" + (Pc.Uefi ? "winload.efi" : "winload.exe") },
            new[] { "systemroot", "\\windows" }, new[] { "winpe", "yes" }, new[] { "detecthal", "yes" } };
        foreach (string[] v in sets) Bcd("/set " + m.Value + " " + v[0] + " \"" + v[1] + "\"");
        Bcd("/bootsequence " + m.Value);
        Log.W("부팅 항목: " + m.Value);
    }

    string Bcd(string args)
    {
        string o;
        if (Util.Run(Tool("bcdedit.exe"), args, out o, 60000) != 0) throw Fail("부팅 설정 오류: bcdedit " + args + "\r\n" + o.Trim());
        return o;
    }

    /// <summary>
    /// Removes the boot entry that step 5 made, if there is one. Throws, keeping boot.id, while
    /// bcdedit can't delete an entry that it still lists.
    /// </summary>
    public void UndoBoot()
    {
        if (Work == null || !File.Exists(BootIdFile)) return;
        string id = File.ReadAllText(BootIdFile).Trim(), o;
        if (Util.RunLog(Tool("bcdedit.exe"), "/delete " + id + " /cleanup") != 0 && Util.Run(Tool("bcdedit.exe"), "/enum " + id, out o, 60000) <= 0)
            throw new Exception("부팅 항목(" + id + ")을 지우지 못했습니다. 기록을 확인해 주세요.");
        File.Delete(BootIdFile);
    }

    /// <summary>
    /// Deletes the workspace partition and gives its space back to C:.
    /// </summary>
    public void RemoveWorkspace()
    {
        UndoBoot();
        Log.W("임시 설치 공간을 지우는 중: " + Work);
        Diskpart("select volume " + Work[0] + "\r\ndelete volume override\r\nselect volume C\r\nextend");
        if (FindWorkspace() != null) throw new Exception("임시 설치 공간을 지우지 못했습니다. 기록을 확인해 주세요.");
        Work = null;
    }
}
