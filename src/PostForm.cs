/*
 * Runs once in its own window after the first sign-in and drives the whole finishing sequence on
 * one background thread, so the form stays responsive. The constructor builds the controls, reads
 * settings from the ini file and starts Work only after the window is shown. Work then runs
 * cleanup, network, activation, updates and final cleanup in a fixed order. Every screen change
 * from that thread goes through OnUi, and each phase is reported through Report using the key
 * and hw values from the ini file. The busy and needReboot flags are shared between the worker
 * thread and the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// 새 Windows 첫 로그인 뒤에 실행되는 마무리 창:
// 인터넷 확인/연결, 정품 인증 확인, 드라이버 · Windows 업데이트, 정리.
internal class PostForm : Form
{
    /// <summary>
    /// Rows are addressed by index: 0 network, 1 activation, 2 updates, 3 finish. Work sets 1 when
    /// a row starts, 2 when it succeeds or is skipped by choice, and 3 when it fails or is skipped
    /// for lack of internet.
    /// </summary>
    private StepList steps;
    private ProgressBar bar;
    private Label lStatus, lBig;
    private TextBox tLog;
    private Button bWifi, bClose, bRestart;
    /// <summary>
    /// Written by WindowsUpdate on the worker thread and read in the final UI lambda, so it is
    /// volatile. Once set to true, nothing resets it.
    /// </summary>
    private volatile bool needReboot;
    /// <summary>
    /// Starts true so OnFormClosing refuses a user close until Work clears it near the end.
    /// </summary>
    private volatile bool busy = true;
    /// <summary>
    /// Filled from the ini file in the constructor. Only the keys key, hw and update are read. If
    /// the file is missing, it stays empty.
    /// </summary>
    private Dictionary<string, string> ini = new Dictionary<string, string>();
    /// <summary>
    /// Built after the updates and shown in the final status text. An empty string means no device
    /// lacks a driver.
    /// </summary>
    private string missingText = "";

    public PostForm()
    {
        Text = "CyreDex - 마무리";
        Font = new Font("Malgun Gothic", 9f);
        BackColor = Color.White;
        ClientSize = new Size(640, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Keeps the window above others while work runs. The final UI step clears it.
        TopMost = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Ui.Header(this, "CyreDex", "새 Windows 마무리 중 · 창을 닫지 마세요");

        lBig = new Label
        {
            Location = new Point(24, 84),
            Size = new Size(592, 36),
            Font = new Font("Malgun Gothic", 14f, FontStyle.Bold),
            ForeColor = Ui.Accent,
            Text = "새 Windows 를 마무리하고 있습니다"
        };
        Controls.Add(lBig);

        steps = new StepList(new[]
        {
            "Wi-Fi · 네트워크 연결 확인",
            "정품 인증 확인",
            "드라이버 · Windows 업데이트",
            "정리 및 완료"
        });
        steps.Location = new Point(24, 128);
        steps.Size = new Size(592, 126);
        Controls.Add(steps);

        // A maximum of 1000 lets Progress take per-mille values.
        bar = new ProgressBar { Location = new Point(24, 262), Size = new Size(592, 18), Maximum = 1000 };
        lStatus = new Label { Location = new Point(24, 286), Size = new Size(592, 36), Text = "" };
        tLog = new TextBox
        {
            Location = new Point(24, 326), Size = new Size(592, 160), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8f), BackColor = Ui.Soft
        };
        bWifi = Ui.Btn("Wi-Fi 연결 열기", false);
        bWifi.Location = new Point(24, 500);
        bWifi.Size = new Size(140, 38);
        bWifi.Visible = false;
        bWifi.Click += (s, e) => Util.OpenWifi();
        bRestart = Ui.Btn("다시 시작", true);
        bRestart.Location = new Point(296, 500);
        bRestart.Size = new Size(160, 38);
        bRestart.Visible = false;
        bRestart.Click += (s, e) => { string o; Util.Run(Path.Combine(Util.Sys32, "shutdown.exe"), "/r /t 0", out o, -1); };
        bClose = Ui.Btn("닫기", false);
        bClose.Location = new Point(466, 500);
        bClose.Size = new Size(150, 38);
        // Stays disabled until Work finishes, matching the busy close guard.
        bClose.Enabled = false;
        bClose.Click += (s, e) => Close();
        Controls.AddRange(new Control[] { bar, lStatus, tLog, bWifi, bRestart, bClose });

        try { Directory.CreateDirectory(@"C:\CyreDex\logs"); } catch { }
        Log.Files.Add(@"C:\CyreDex\logs\post_log.txt");
        // Log lines can come from the worker thread, so appending to the box is routed through
        // OnUi.
        Log.Sink = line => OnUi(() => { tLog.AppendText(line + "\r\n"); });
        try
        {
            foreach (string ln in File.ReadAllLines(@"C:\CyreDex\cyredex.ini", System.Text.Encoding.UTF8))
            {
                // Splits at the first '=' only, so a line such as key=AB=C stores AB=C under key.
                // Lines with no '=' or a leading '=' are skipped, and a repeated key keeps its
                // last value.
                int i = ln.IndexOf('=');
                if (i > 0) ini[ln.Substring(0, i)] = ln.Substring(i + 1);
            }
        }
        catch { }

        // 창이 다 그려진 뒤에 마무리 작업을 시작합니다.
        Shown += (s, e) =>
        {
            // A background thread does not keep the process alive if the form closes. Starting it
            // from Shown lets the window paint first.
            var th = new Thread(Work);
            th.IsBackground = true;
            th.Start();
        };
    }

    private void OnUi(Action a)
    {
        // BeginInvoke queues the action without waiting. Exceptions, such as posting after the
        // handle is gone, are swallowed.
        try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
    }
    private void Say(string s)
    {
        Log.W(s);
        OnUi(() => { lStatus.Text = s; });
    }
    private void Step(int i, int v) { OnUi(() => steps.Set(i, v)); }
    // 라이선스 서버에 진행 단계와 현재 상황을 기록 (키가 없으면 건너뜀)
    private void Report(string code, string msg, bool wait = true)
    {
        string k; string h;
        ini.TryGetValue("key", out k); ini.TryGetValue("hw", out h);
        // With no key in the ini file, nothing is reported. A missing hw value falls back to
        // License.Hwid().
        if (String.IsNullOrEmpty(k)) return;
        License.Step(k, String.IsNullOrEmpty(h) ? License.Hwid() : h, code, msg, wait);
    }
    private void Progress(int v)
    {
        OnUi(() =>
        {
            // A negative value switches to marquee for phases of unknown length. Other values are
            // clamped, so 1200 shows as 1000.
            if (v < 0) bar.Style = ProgressBarStyle.Marquee;
            else
            {
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = Math.Max(0, Math.Min(1000, v));
            }
        });
    }

    private void Work()
    {
        // 설치가 끝나도 unattend.xml 은 그대로 남습니다. 다 썼으니 지우고 자동 로그인도 끕니다.
        try
        {
            foreach (string p in new[] { @"C:\Windows\Panther\unattend.xml",
                @"C:\Windows\Panther\Unattend\unattend.xml", @"C:\Windows\System32\Sysprep\unattend.xml" })
                if (File.Exists(p)) File.Delete(p);
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", true))
            {
                if (k != null)
                {
                    // Passing false makes a missing value not throw. One try covers the file
                    // deletions and the registry edit, so a failed delete skips the registry step.
                    k.DeleteValue("DefaultPassword", false);
                    k.SetValue("AutoAdminLogon", "0");
                }
            }
        }
        catch (Exception ex) { Log.W("무인 설치 흔적 정리: " + ex.Message); }

        // SetupComplete 기록이 없으면 정리 스크립트를 여기서 실행합니다.
        try
        {
            // The script runs only when the setup-complete log is absent and the script file
            // exists.
            if (!File.Exists(@"C:\CyreDex\setupcomplete_log.txt")
                && File.Exists(@"C:\CyreDex\cleanup.ps1"))
            {
                Say("임시 설치 공간을 정리하는 중...");
                Util.RunLog(Path.Combine(Util.Sys32, @"WindowsPowerShell\v1.0\powershell.exe"),
                    @"-NoProfile -ExecutionPolicy Bypass -File C:\CyreDex\cleanup.ps1");
            }
        }
        catch (Exception ex) { Log.W("정리 오류: " + ex.Message); }

        Step(0, 1);
        Progress(-1);
        Report("post", "");
        // 인터넷이 안 되면 저장해 둔 Wi-Fi 프로필을 등록합니다.
        if (!Util.Online())
        {
            try
            {
                // Saved profiles are added only when the first online check fails, and they are
                // added for all users.
                if (Directory.Exists(@"C:\CyreDex\wifi"))
                    foreach (string w in Directory.GetFiles(@"C:\CyreDex\wifi", "*.xml"))
                        Util.RunLog(Path.Combine(Util.Sys32, "netsh.exe"), "wlan add profile filename=\"" + w + "\" user=all");
            }
            catch { }
        }
        // 인터넷 확인 (안 되면 Wi-Fi 연결 버튼)
        int sec = 0;
        // Polls every 5 seconds and gives up once sec reaches 600, which is 120 checks. After
        // that, work continues offline.
        while (!Util.Online())
        {
            OnUi(() => { bWifi.Visible = true; });
            Say("인터넷에 연결되지 않았습니다. [Wi-Fi 연결 열기]로 연결해 주세요. (" + sec + "초 대기)");
            Thread.Sleep(5000);
            sec += 5;
            if (sec >= 600) { Say("인터넷 연결 없이 계속합니다. (업데이트는 나중에 직접 해 주세요)"); break; }
        }
        OnUi(() => { bWifi.Visible = false; });
        // Checks again after the loop, so a connection made at the last moment still counts.
        bool online = Util.Online();
        // 쓰고 남은 Wi-Fi 프로필은 지운다
        try { if (Directory.Exists(@"C:\CyreDex\wifi")) Directory.Delete(@"C:\CyreDex\wifi", true); } catch { }
        Step(0, online ? 2 : 3);
        if (online) { Say("인터넷 연결됨"); Report("net", ""); }

        // 정품 인증 확인
        Step(1, 1);
        bool actd = false;
        try
        {
            // Activation is requested only when online. The WMI query below still runs offline to
            // read the current state.
            if (online)
            {
                Say("정품 인증을 확인하는 중...");
                string o;
                Util.Run(Path.Combine(Util.Sys32, "cscript.exe"),
                    "//nologo " + Path.Combine(Util.Sys32, "slmgr.vbs") + " /ato", out o, 180000);
                Log.W(o.Trim());
            }
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
            {
                // Any matching product with LicenseStatus 1 marks the system activated. A query
                // failure leaves actd false.
                foreach (ManagementObject m in s.Get())
                    if (Convert.ToInt32(m["LicenseStatus"]) == 1) actd = true;
            }
        }
        catch (Exception ex) { Log.W("정품 확인 오류: " + ex.Message); }
        Say(actd ? "정품 인증됨" : "정품 인증이 아직 안 됐습니다. (디지털 라이선스는 인터넷 연결 후 잠시 뒤 자동 인증될 수 있습니다)");
        Report("activate", actd ? "정품 인증됨" : "정품 인증 안 됨");
        Step(1, actd ? 2 : 3);

        // Windows 업데이트 (드라이버 포함)
        bool doUpdate = !ini.ContainsKey("update") || ini["update"] != "0";
        Step(2, 1);
        // Runs whether or not the machine is online, because it uses only local files.
        InstallBackupDrivers();   // ① 백업한 드라이버가 윈도우 업데이트보다 먼저
        if (doUpdate && online) Report("update", "업데이트 찾는 중");
        if (doUpdate && online)
        {
            try
            {
                // The first pass takes every uninstalled, non-hidden update. The driver-only pass
                // below runs only if devices are still missing drivers.
                WindowsUpdate("IsInstalled=0 and IsHidden=0");
                List<string> miss = MissingDevices();
                if (miss.Count > 0)
                {
                    // ② 아직 드라이버가 없는 장치가 있으면 드라이버 업데이트만 한 번 더 찾는다
                    Say("드라이버가 없는 장치가 있어 드라이버 업데이트를 한 번 더 찾습니다...");
                    WindowsUpdate("IsInstalled=0 and Type='Driver'");
                }
                Step(2, 2);
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including the stack, not just the message.
                Log.W("업데이트 오류: " + ex);
                Say("업데이트 중 오류가 났습니다. 나중에 설정 > Windows 업데이트에서 다시 해 주세요.");
                Step(2, 3);
            }
        }
        else
        {
            Say(doUpdate ? "인터넷이 없어 업데이트를 건너뜁니다." : "업데이트는 선택하지 않았습니다.");
            // Skipping by choice marks the row done (2). Skipping for lack of internet marks it
            // failed (3).
            Step(2, doUpdate ? 3 : 2);
        }
        // 드라이버가 없는 장치
        List<string> missing = MissingDevices();
        // Names at most five devices. For 7 missing devices the text says 7, lists five names and
        // adds the suffix.
        missingText = missing.Count == 0 ? "" :
            "드라이버가 없는 장치 " + missing.Count + "개: " + String.Join(", ", missing.Take(5)) + (missing.Count > 5 ? " 외" : "");
        if (missing.Count > 0)
        {
            Log.W(missingText);
            foreach (string mn in missing) Log.W("  - " + mn);
            Report("update", missingText);   // 부족한 드라이버가 몇 개인지가 가장 강력한 진단값
        }
        else Log.W("모든 장치에 드라이버가 설치됨");

        // 백업한 드라이버는 이제 필요 없다
        try { if (Directory.Exists(@"C:\CyreDex\drivers")) Directory.Delete(@"C:\CyreDex\drivers", true); }
        catch { }

        // 마무리
        Step(3, 1);
        // Reported before the done call. It tells the server whether a restart is still pending.
        Report("finish", needReboot ? "업데이트 마무리에 다시 시작 필요" : "");
        string ky; ini.TryGetValue("key", out ky);
        if (!String.IsNullOrEmpty(ky))
        {
            string hh; ini.TryGetValue("hw", out hh);
            LicResult rr = License.Call("done", ky, String.IsNullOrEmpty(hh) ? License.Hwid() : hh);
            Log.W("라이선스 완료 기록: " + (rr.Ok ? "OK" : rr.Msg));
        }
        try
        {
            // Each delete has its own try, so one failure does not stop the other. The ini file
            // goes only after its key was last used above.
            foreach (string f in new[] { @"C:\CyreDex\cleanup.ps1", @"C:\CyreDex\cyredex.ini" })
                try { File.Delete(f); } catch { }
            // A running executable cannot delete its own file, so a RunOnce entry removes it at
            // the next sign-in.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
                if (k != null) k.SetValue("CyreDexClean", "cmd /c del /f /q \"C:\\CyreDex\\CyreDex.exe\"");
        }
        catch { }
        Step(3, 2);
        Progress(1000);
        // Cleared before the UI update is queued, so a close after the button is enabled is never
        // blocked.
        busy = false;
        OnUi(() =>
        {
            lBig.Text = "초기화 완료! 새 Windows 를 사용할 수 있습니다";
            lBig.ForeColor = Ui.Ok;
            lStatus.Text = (missingText.Length > 0 ? missingText + "\n" : "") +
                (needReboot ? "업데이트를 마치려면 다시 시작해 주세요. 기록은 C:\\CyreDex\\logs 에 있습니다." : "기록은 C:\\CyreDex\\logs 에 있습니다.");
            bClose.Enabled = true;
            // The restart button appears only if some installed update asked for a reboot.
            bRestart.Visible = needReboot;
            TopMost = false;
        });
        Log.W("완료");
    }

    // 백업한 드라이버(C:\CyreDex\drivers)를 pnputil 로 설치합니다.
    private void InstallBackupDrivers()
    {
        string dir = @"C:\CyreDex\drivers";
        // If no drivers were backed up, nothing is done and no report is sent.
        if (!Directory.Exists(dir)) return;
        Say("백업한 드라이버를 설치하는 중... (몇 분 걸릴 수 있음)");
        Report("update", "백업한 드라이버 설치");
        Progress(-1);
        // Counted before and after the install, so the status line shows the change, for example 6
        // → 1.
        int before = MissingDevices().Count;
        // Adds every inf file under the folder and its subfolders and installs them on matching
        // devices. The rescan and the pause let devices settle before the recount.
        Util.RunLog(Path.Combine(Util.Sys32, "pnputil.exe"), "/add-driver \"" + dir + "\\*.inf\" /subdirs /install");
        Util.RunLog(Path.Combine(Util.Sys32, "pnputil.exe"), "/scan-devices");
        Thread.Sleep(5000);
        Say("드라이버 설치: 드라이버 없는 장치 " + before + "개 → " + MissingDevices().Count + "개");
    }

    private static List<string> MissingDevices()
    {
        // A WMI failure returns an empty list, so callers treat it as no missing drivers.
        List<string> r = new List<string>();
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
            {
                foreach (ManagementObject m in s.Get())
                {
                    int err = Convert.ToInt32(m["ConfigManagerErrorCode"]);
                    if (err == 22) continue;   // 사용 안 함
                    string name = (m["Name"] ?? "").ToString();
                    // Falls back to DeviceID when Name is empty, and appends the error code, for
                    // example "(코드 28)".
                    r.Add((name.Length > 0 ? name : (m["DeviceID"] ?? "").ToString()) + " (코드 " + err + ")");
                }
            }
        }
        catch { }
        return r;
    }

    private void WindowsUpdate(string criteria)
    {
        Say("업데이트를 찾는 중... (몇 분 걸릴 수 있음)");
        Progress(-1);
        // Late-bound COM through dynamic, so no interop assembly is referenced. A missing ProgID
        // throws, and Work catches it.
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
        session.ClientApplicationID = "CyreDex";
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic result = searcher.Search(criteria);
        dynamic list = result.Updates;
        int total = list.Count;
        Log.W("업데이트 " + total + "개");
        // Returns before any progress value is set, so the bar stays in marquee mode.
        if (total == 0) { Say("설치할 업데이트가 없습니다."); return; }
        int done = 0;
        // 항목마다 하나씩 받고 설치한다
        for (int i = 0; i < total; i++)
        {
            dynamic u = list.Item(i);
            string title = u.Title;
            try
            {
                // EULA 수락
                try { if (!u.EulaAccepted) u.AcceptEula(); } catch { }

                // A single-item collection lets each update download and install on its own, so
                // one failure only skips that item.
                dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
                coll.Add(u);

                Say("(" + (i + 1) + "/" + total + ") 받는 중: " + title);
                Report("update", (i + 1) + "/" + total + " " + title);
                // Progress is the share of items already started, for example item 3 of 8 gives
                // 2*1000/8 = 250.
                Progress(i * 1000 / total);
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = coll;
                downloader.Download();

                Say("(" + (i + 1) + "/" + total + ") 설치 중: " + title);
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = coll;
                dynamic inst = installer.Install();
                int rc = inst.ResultCode;   // 2=Succeeded 3=SucceededWithErrors
                // Set across both passes, so a reboot requested by the first pass is kept.
                if (Convert.ToBoolean(inst.RebootRequired)) needReboot = true;
                Log.W("  " + title + " → " + rc);
                // Only Succeeded and SucceededWithErrors count toward the done total in the
                // summary.
                if (rc == 2 || rc == 3) done++;
            }
            catch (Exception ex)
            {
                Log.W("  " + title + " 실패: " + ex.Message);
            }
        }
        Say("업데이트 " + done + "/" + total + "개 설치" + (needReboot ? " (다시 시작 필요)" : ""));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 마무리 중에는 사용자가 창을 닫지 못하게 막는다
        if (busy && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            MessageBox.Show(this, "마무리 중에는 창을 닫을 수 없습니다. 잠시만 기다려 주세요.", "CyreDex");
            return;
        }
        base.OnFormClosing(e);
    }
}
