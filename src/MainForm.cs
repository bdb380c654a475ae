/*
 * Builds the single main window of the reinstall tool: the left panel collects the image source,
 * edition, language, new account, options and license key, while the right panel shows eight
 * steps, a progress bar, status and log. PC details are read on a background thread and handed to
 * ShowPc, which seeds the edition and language lists. Start then validates input, checks and
 * commits the key, fills a Job with the choices and runs it on a worker thread. The job reports
 * back through delegates marshalled to the UI thread, and Finished either arms a 30-second reboot
 * countdown or offers cleanup.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// === 메인 창 ===
class MainForm : Form
{
    /// <summary>
    /// Stays null until the background read in the Load handler hands its result to ShowPc; Start
    /// and EdChanged both refuse to act while it is null.
    /// </summary>
    PcInfo pc;
    Label lInfo;
    RadioButton rDl, rFile;
    ComboBox cVer, cLang, cEd;
    Label lEd;
    TextBox tFile;
    Button bBrowse;
    TextBox tUser, tPw;
    CheckBox cKeep, cDrv, cWifi, cUpd;
    Button bStart, bStop, bWifi, bReboot, bUndo, bKey;
    TextBox tKey;
    Label lKey;

    /// <summary>
    /// Hardware id cached by Hwid so License.Hwid is called at most once per run.
    /// </summary>
    string hw;
    StepList steps;
    ProgressBar bar;
    Label lStatus;
    TextBox tLog;
    Panel left;

    /// <summary>
    /// Set by Start and kept after the run ends, because Finished, Reboot and UndoReboot still read
    /// its key, hardware id and workspace.
    /// </summary>
    Job job;
    Thread worker;
    /// <summary>
    /// True from SetBusy(true) until Finished calls SetBusy(false); Start, the stop button and
    /// OnFormClosing all branch on it.
    /// </summary>
    volatile bool busy;
    System.Windows.Forms.Timer rebootTimer;
    /// <summary>
    /// Seconds left on the reboot countdown, starting at 30 and dropped by one per timer tick.
    /// </summary>
    int rebootLeft;
    /// <summary>
    /// Guards AutoDash against re-entry, since assigning tKey.Text inside it raises TextChanged
    /// again.
    /// </summary>
    bool dashBusy;
    /// <summary>
    /// Text length seen on the previous AutoDash call; a shorter length now means the user is
    /// deleting.
    /// </summary>
    int dashPrev;
    /// <summary>
    /// Set just before Reboot closes the window, so OnFormClosing lets that close through while the
    /// reboot button is still visible.
    /// </summary>
    bool rebootDone;

    public MainForm()
    {
        Text = "LeoFmt v1.3.2 - 원클릭 자동 포맷 초기화";
        Font = new Font("Malgun Gothic", 9f);
        BackColor = Color.White;
        ClientSize = new Size(940, 740);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The icon is taken from the executable itself; any failure leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Panel top = Ui.Header(this,"LeoFmt","원클릭 자동 포맷 초기화");
        var warn = new Panel { Location = new Point(250, 8), Size = new Size(466, 54), BackColor = Color.FromArgb(253, 236, 234) };
        // Draws a 2-pixel border inset by one pixel so the whole stroke stays inside the panel.
        warn.Paint += delegate(object s, PaintEventArgs e){ using (Pen p = new Pen(Ui.Bad, 2f)) e.Graphics.DrawRectangle(p, 1, 1, warn.Width - 3, warn.Height - 3); };
        warn.Controls.Add(new Label {
            Text = "⚠ 포맷하면 C: 드라이브의 모든 자료가 삭제됩니다",
            Font = new Font("Malgun Gothic",10.5f, FontStyle.Bold), ForeColor = Ui.Bad, BackColor = Color.Transparent,
            Location = new Point(10,6), AutoSize=true });
        warn.Controls.Add(new Label { Text = "바탕화면·문서·사진·프로그램 모두 되돌릴 수 없습니다. 먼저 백업하세요.", Font = new Font("Malgun Gothic",8.5f),
            ForeColor = Ui.Bad, BackColor = Color.Transparent, Location = new Point(12,31), AutoSize=true });
        top.Controls.Add(warn); warn.BringToFront();

        // SetBusy, Finished and UndoReboot toggle every control on this panel together, so user
        // inputs belong here and not on the right panel.
        left = new Panel { Location = new Point(0, 70), Size = new Size(470, 670), BackColor = Color.White };
        Controls.Add(left);

        Ui.Section(left, "이 PC", 20, 14);
        lInfo = new Label { Location = new Point(22, 40), Size = new Size(430, 100), ForeColor = Ui.Text, Text = "PC 정보를 읽는 중..." };
        left.Controls.Add(lInfo);

        Ui.Section(left, "설치할 Windows", 20, 146);
        rDl = new RadioButton { Text = "자동 다운로드 (Microsoft 공식)", Location = new Point(24, 172), AutoSize = true, Checked = true };
        cVer = new ComboBox { Location = new Point(44, 197), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        cVer.Items.AddRange(new object[] { "Windows 11", "Windows 10" }); cVer.SelectedIndex = 0;
        left.Controls.Add(new Label { Text="언어", Location=new Point(176,201), AutoSize=true });
        // Stays empty until ShowPc fills it from Editions.Langs once the PC info arrives.
        cLang = new ComboBox { Location = new Point(212, 197), Width = 238, DropDownStyle = ComboBoxStyle.DropDownList };

        rFile = new RadioButton { Text = "이미지 파일 사용 (ISO / WIM / ESD)", Location = new Point(24, 262), AutoSize = true };
        tFile = new TextBox { Location = new Point(44, 287), Width = 320, ReadOnly = true, BackColor = Ui.Soft };
        bBrowse = Ui.Btn("찾아보기", false); bBrowse.Location = new Point(370, 285); bBrowse.Size = new Size(80, 26);
        left.Controls.Add(new Label { Text = "에디션", Location = new Point(44, 233), AutoSize = true });
        cEd = new ComboBox { Location = new Point(96, 229), Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
        lEd = new Label { Location = new Point(284, 227), Size = new Size(172, 30), ForeColor = Ui.Sub,
            Font = new Font("Malgun Gothic", 8f), Text = "기본값은 지금 PC 와 같은 에디션·언어" };
        // Any edition change re-runs the activation hint in EdChanged.
        cEd.SelectedIndexChanged += delegate { EdChanged(); };
        left.Controls.Add(cLang); left.Controls.Add(cEd); left.Controls.Add(lEd);
        bBrowse.Click += delegate
        {
            // Picking a file also switches the source to the file option, so Start validates that
            // path.
            using (OpenFileDialog f = new OpenFileDialog { Filter = "Windows 이미지 (*.iso;*.wim;*.esd)|*.iso;*.wim;*.esd" })
                if (f.ShowDialog(this) == DialogResult.OK) { tFile.Text = f.FileName; rFile.Checked = true; }
        };
        left.Controls.Add(rDl); left.Controls.Add(cVer); left.Controls.Add(rFile); left.Controls.Add(tFile); left.Controls.Add(bBrowse);

        Ui.Section(left, "새 Windows 계정", 20, 326);
        left.Controls.Add(new Label { Text = "계정 이름", Location = new Point(24, 356), AutoSize=true });
        tUser = new TextBox { Location=new Point(100, 352), Width=150 };
        left.Controls.Add(new Label { Text = "비밀번호", Location = new Point(24, 386), AutoSize=true });
        tPw = new TextBox { Location=new Point(100, 382), Width=150, UseSystemPasswordChar = true };
        left.Controls.Add(new Label { Text="비워 두면 이름 User, 암호 없음", Location=new Point(258,356), AutoSize=true, ForeColor=Ui.Sub });
        cKeep = new CheckBox { Text="컴퓨터 이름 유지", Location=new Point(258, 384), AutoSize=true, Checked=true };
        left.Controls.Add(tUser); left.Controls.Add(tPw); left.Controls.Add(cKeep);

        Ui.Section(left, "옵션", 20, 420);
        cDrv = new CheckBox { Text="드라이버 백업 후 새 Windows 에 넣기", Location=new Point(24,446), AutoSize=true, Checked=true };
        cWifi = new CheckBox { Text="Wi-Fi 설정 백업 · 복원", Location=new Point(24,470), AutoSize=true, Checked=true };
        cUpd = new CheckBox { Text="설치 후 Windows 업데이트 자동 실행", Location=new Point(24,494), AutoSize=true, Checked=true };
        left.Controls.Add(cDrv); left.Controls.Add(cWifi); left.Controls.Add(cUpd);
        bStart = Ui.Btn("원클릭 자동 포맷 시작", true);

        Ui.Section(left, "라이선스 키", 20, 524);
        // Input is forced to upper case and capped at 30 characters, which leaves room for 20 key
        // characters plus their four dashes.
        tKey = new TextBox { Location = new Point(24, 552), Width = 300, Font = new Font("Consolas", 11f), CharacterCasing = CharacterCasing.Upper };
        bKey = Ui.Btn("키 확인", false); bKey.Location = new Point(332, 551); bKey.Size = new Size(118, 27);
        bKey.Click += delegate { CheckKey(true); };
        tKey.MaxLength = 30;
        // Reformats the key with dashes on each edit; see AutoDash.
        tKey.TextChanged += delegate(object s, EventArgs e) { AutoDash(); };
        // Enter runs the same check as the button, and the key press is swallowed.
        tKey.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CheckKey(true); } };
        lKey = new Label { Location = new Point(24, 581), Size = new Size(426, 18), ForeColor = Ui.Sub,
            Text = "구매한 키(LEOF-XXXX-XXXX) 또는 관리자 비밀번호를 입력하세요" };
        left.Controls.Add(tKey); left.Controls.Add(bKey); left.Controls.Add(lKey);

        bStart.Location = new Point(20, 604); bStart.Size = new Size(430, 50);
        bStart.Click += delegate { Start(); };
        left.Controls.Add(bStart);

        Panel right = new Panel { Location = new Point(470, 70), Size = new Size(470, 670), BackColor = Ui.Soft };
        right.Paint += delegate(object s, PaintEventArgs e) { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, 0, 670); };
        Controls.Add(right);
        Ui.Section(right, "진행", 20, 14);
        // Step indices 0 to 7 follow this array order; Finished and UndoReboot refer to steps 5
        // and 6 by index.
        string[] names = { "사전 점검 (정품 · 전원 · 공간 · BitLocker)", "임시 설치 공간 만들기", "드라이버 · Wi-Fi 백업",
            "Windows 이미지 받기 / 복사", "설치 환경(WinPE) 준비", "부팅 설정 후 재부팅",
            "자동 설치 (재부팅 후 설치 화면, 20~40분)", "마무리 (네트워크 · 업데이트 · 완료 화면)" };
        steps = new StepList(names);
        steps.Location = new Point(20, 42); steps.Size = new Size(430, 245); steps.BackColor = Ui.Soft;
        right.Controls.Add(steps);
        // Maximum 1000 matches the clamp in the job's Progress callback, so each unit is a tenth
        // of a percent.
        bar = new ProgressBar { Location = new Point(20, 296), Size = new Size(430, 18), Maximum = 1000 };
        lStatus = new Label { Location = new Point(20, 320), Size = new Size(430, 40), ForeColor = Ui.Text, Text = "대기 중" };
        right.Controls.Add(bar); right.Controls.Add(lStatus);
        tLog = new TextBox { Location = new Point(20, 364), Size = new Size(430, 226), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("Consolas", 8f) };
        right.Controls.Add(tLog);
        bStop = Ui.Btn("중지", false); bStop.Location = new Point(20, 604); bStop.Size = new Size(90, 34); bStop.Enabled = false;
        // Only sets job.Cancel and does not interrupt the worker thread; a cancel that surfaces as
        // OperationCanceledException reaches Finished as canceled.
        bStop.Click += delegate { if (job != null && busy) { job.Cancel = true; lStatus.Text = "중지하는 중... (지금 하는 일이 끝나면 멈춥니다)"; } };
        bWifi = Ui.Btn("Wi-Fi 연결 열기", false); bWifi.Location = new Point(118, 604); bWifi.Size = new Size(130, 34);
        bWifi.Visible = false; bWifi.Click += delegate { Util.OpenWifi(); };
        bReboot = Ui.Btn("지금 재부팅", true); bReboot.Location = new Point(250, 604); bReboot.Size = new Size(200, 34);
        bReboot.Visible = false; bReboot.Click += delegate { Reboot(); };
        // Shares its location with the Wi-Fi button; SetBusy(false) hides the Wi-Fi button before
        // Finished shows this one.
        bUndo = Ui.Btn("재부팅 취소", false); bUndo.Location = new Point(118, 604); bUndo.Size = new Size(124, 34);
        bUndo.Visible = false; bUndo.Click += delegate { UndoReboot(); };
        right.Controls.Add(bStop); right.Controls.Add(bWifi); right.Controls.Add(bReboot); right.Controls.Add(bUndo);

        // Log lines may come from the worker thread, so each is appended via BeginInvoke; if that
        // throws, for example before the window handle exists or after it is gone, the line is
        // dropped.
        Log.Sink = delegate(string line)
        {
            try { BeginInvoke(new Action(delegate { tLog.AppendText(line + "\r\n"); })); } catch { }
        };

        // PC 정보는 별도 스레드에서 읽기
        Load += delegate
        {
            // Reading PC info off the UI thread keeps the window responsive; the result is
            // marshalled back to ShowPc, and until then Start refuses to run.
            new Thread(delegate ()
            {
                PcInfo p = PcInfo.Read();
                try { BeginInvoke(new Action(delegate { ShowPc(p); })); } catch { }
            }) { IsBackground = true }.Start();
        };
    }

    /// <summary>
    /// Fills the summary label, then rebuilds the edition and language lists from Editions, marking
    /// and selecting the entry that matches this PC. A current value that is missing from the list
    /// but non-empty is inserted at the top and selected.
    /// </summary>
    void ShowPc(PcInfo p)
    {
        pc = p;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Windows   " + p.ProductName + "  " + p.DisplayVersion + "  (빌드 " + p.Build + ")");
        sb.AppendLine("에디션     " + p.EditionId + "   ·   언어 " + p.Lang + "   ·   " + (p.X64 ? "64비트" : "32비트 (지원 안 함)"));
        sb.AppendLine("부팅 방식  " + (p.Uefi ? "UEFI (GPT)" : "레거시 BIOS (MBR)") + "   ·   자동 판별");
        sb.AppendLine("정품 인증  " + p.ActText);
        sb.AppendLine("C: 드라이브  여유 " + Util.Gb(p.CFree) + " / " + Util.Gb(p.CSize) + "   ·   BitLocker " + p.BitText);
        sb.AppendLine("전원       " + (p.OnBattery ? "배터리 사용 중 (충전기를 꽂아 주세요)" : "전원 연결됨"));
        lInfo.Text = sb.ToString();

        // Defaults the download version to what the PC runs now: index 0 is Windows 11, index 1 is
        // Windows 10.
        cVer.SelectedIndex = p.Win11 ? 0 : 1;
        cEd.Items.Clear(); bool found = false;
        foreach (string[] ed in Editions.List)
        {
            bool cur = ed[0].Equals(p.EditionId, StringComparison.OrdinalIgnoreCase);
            cEd.Items.Add(new Pick { Id = ed[0], Text = ed[1] + (cur ? "  (현재)" : "") });
            if (cur) { cEd.SelectedIndex = cEd.Items.Count - 1; found = true; }
        }
        if (!found && p.EditionId.Length > 0) { cEd.Items.Insert(0, new Pick { Id = p.EditionId, Text = p.EditionId + "  (현재)" }); cEd.SelectedIndex = 0; }
        // With no match and no current edition there is no selection, so the third list entry
        // becomes the default.
        if (cEd.SelectedIndex < 0) cEd.SelectedIndex = 2;
        cLang.Items.Clear(); found = false;
        foreach (string[] lg in Editions.Langs)
        {
            bool cur = lg[0].Equals(p.Lang, StringComparison.OrdinalIgnoreCase);
            cLang.Items.Add(new Pick { Id = lg[0], Text = lg[1] + " (" + lg[0] + ")" + (cur ? "  (현재)" : "") });
            if (cur) { cLang.SelectedIndex = cLang.Items.Count - 1; found = true; }
        }
        if (!found && p.Lang.Length > 0) { cLang.Items.Insert(0, new Pick { Id = p.Lang, Text = p.Lang + "  (현재)" }); cLang.SelectedIndex = 0; }
        if (cLang.SelectedIndex < 0) cLang.SelectedIndex = 0;
        // Refreshes the edition hint for the final selection now that pc is set.
        EdChanged();
    }

    // 고른 에디션이 이 PC 의 에디션과 다르면 정품 인증 안내
    void EdChanged()
    {
        // Returns early before ShowPc has stored pc or while no edition is selected, leaving the
        // default hint.
        Pick pk = cEd.SelectedItem as Pick;
        if (pk == null || pc == null) return;
        bool same = pk.Id.Equals(pc.EditionId, StringComparison.OrdinalIgnoreCase);
        lEd.Text = same ? "기본값은 지금 PC 와 같은 에디션·언어"
                        : "지금과 다른 에디션은 정품 인증이 안 될 수 있음 (제품 키 필요)";
        lEd.ForeColor = same ? Ui.Sub : Ui.Warn;
    }

    /// <summary>
    /// Computes the hardware id on first use and returns the cached value afterwards.
    /// </summary>
    string Hwid() { if (hw == null) hw = License.Hwid(); return hw; }

    // 키 입력칸 자동 대시: LEOF-XXXX-XXXX-XXXX-XXXX
    void AutoDash()
    {
        // Ignores the TextChanged raised by its own assignment further down.
        if (dashBusy) return;
        string t = tKey.Text;
        int selStart = tKey.SelectionStart;
        int nb = 0;
        StringBuilder raw = new StringBuilder();
        // Keeps only ASCII letters and digits, upper-cased, up to 20; nb counts kept characters
        // left of the caret so the caret can be placed in the new text. Example: leof-abcd with
        // the caret after b gives raw LEOFABCD and nb 6.
        for (int i = 0; i < t.Length; i++)
        {
            char c = char.ToUpperInvariant(t[i]);
            if (!char.IsLetterOrDigit(c) || c > 'z') continue;
            if (raw.Length >= 20) break;
            raw.Append(c);
            if (i < selStart) nb++;
        }
        string r = raw.ToString();
        // Text shorter than last time means deletion, which suppresses the automatic trailing dash
        // below so backspace can remove it.
        bool erasing = t.Length < dashPrev;
        dashPrev = t.Length;
        // Empty input also returns here, and in both cases the text is left exactly as typed.
        if (r.Length == 0 || char.IsDigit(r[0])) return;     // 숫자로 시작 = 관리자 비밀번호

        StringBuilder sb = new StringBuilder();
        int caret = 0;
        for (int i = 0; i < r.Length; i++)
        {
            // Inserts a dash before every fourth character, and the caret lands just after the
            // nb-th kept character; LEOFABCD with nb 6 gives LEOF-ABCD with the caret at 7, after
            // B.
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(r[i]);
            if (i + 1 == nb) caret = sb.Length;
        }
        bool atEnd = nb == r.Length;
        // When typing at the end of a full group, a dash is added ahead for the next group, except
        // at 12 or 20 characters: LEOFABCD becomes LEOF-ABCD-, while LEOFABCDEFGH stays
        // LEOF-ABCD-EFGH.
        if (!erasing && atEnd && r.Length % 4 == 0 && r.Length < 20 && r.Length != 12) { sb.Append('-'); caret = sb.Length; }
        // Keeps the caret after any added dash when the user was typing at the end.
        if (atEnd && caret < sb.Length) caret = sb.Length;

        string p = sb.ToString();
        // No rewrite when nothing changed, which also ends the chain of TextChanged events.
        if (p == t) return;
        // dashPrev takes the formatted length so the next call compares against what is actually
        // shown.
        dashBusy = true;
        dashPrev = p.Length;
        tKey.Text = p;
        tKey.SelectionStart = Math.Min(caret, p.Length);
        tKey.SelectionLength = 0;
        dashBusy = false;
    }

    // 키 확인. fromButton=false 이면 실패 사유를 대화창으로 안내
    bool CheckKey(bool fromButton)
    {
        // The admin check runs on the raw text before normalising and makes no License.Call.
        if (License.IsAdmin(tKey.Text))
        {
            lKey.Text = "관리자 비밀번호 확인됨 (키 없이 실행)";
            lKey.ForeColor = Ui.Ok;
            return true;
        }
        string k = License.Normalize(tKey.Text);
        if (k.Length == 0) { lKey.Text = "키를 입력해 주세요."; lKey.ForeColor = Ui.Bad; return false; }
        // With licensing not configured, only the admin password can pass.
        if (!License.Configured)
        {
            lKey.Text = "이 버전은 관리자 비밀번호로만 실행됩니다.";
            lKey.ForeColor = Ui.Bad;
            return false;
        }
        // Writing back the normalised key raises TextChanged, so AutoDash formats it again.
        tKey.Text = k;
        lKey.Text = "키를 확인하는 중...";
        lKey.ForeColor = Ui.Sub;
        // Forces the label to repaint before License.Call below holds the UI thread until it
        // returns.
        lKey.Refresh();
        Cursor = Cursors.WaitCursor;
        // Uses the check action; Start repeats this check before it sends begin.
        LicResult r = License.Call("check", k, Hwid());
        Cursor = Cursors.Default;
        if (r.Ok)
        {
            lKey.Text = "사용 가능한 키 · " + License.Describe(r) + (r.Resume ? " · 이 PC 이어서 진행" : "");
            lKey.ForeColor = Ui.Ok;
        }
        else
        {
            lKey.Text = r.Msg;
            lKey.ForeColor = Ui.Bad;
            // Only Start passes false, so a key rejected during start also gets a dialog; the
            // button and Enter paths show just the label.
            if (!fromButton) MessageBox.Show(this, r.Msg, "LeoFmt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return r.Ok;
    }

    /// <summary>
    /// Runs every check in order, stopping at the first failure or declined warning, and only then
    /// commits the key and launches the worker. The key is checked before the confirm dialog, and
    /// begin is sent only after the user confirms.
    /// </summary>
    void Start()
    {
        if (busy) return;
        // pc stays null until the background read finishes.
        if (pc == null) { MessageBox.Show(this, "PC 정보를 아직 읽는 중입니다. 잠시 후 다시 눌러 주세요.", "LeoFmt"); return; }
        if (!pc.X64) { MessageBox.Show(this, "64비트(x64) Windows 만 지원합니다.", "LeoFmt", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (rFile.Checked && (tFile.Text.Length == 0 || !File.Exists(tFile.Text))) { MessageBox.Show(this, "이미지 파일(ISO/WIM/ESD)을 골라 주세요.", "LeoFmt"); return; }
        string user = tUser.Text.Trim();
        // An empty name defaults to User, as the hint beside the field says.
        if (user.Length == 0) user = "User";
        // Rejects a name that contains any BadName character, is longer than 20, or matches a
        // built-in account name ignoring case.
        if (user.IndexOfAny(BadName) >= 0 || user.Length > 20 || new[] { "administrator", "guest", "defaultaccount", "wdagutilityaccount" }.Contains(user.ToLowerInvariant()))
        { MessageBox.Show(this, "쓸 수 없는 계정 이름입니다. (20자 이하, 특수문자 / \\ [ ] : ; | = , + * ? < > \" @ 제외)", "LeoFmt"); return; }
        if (pc.OnBattery && MessageBox.Show(this, "배터리로 작동 중입니다. 진행 중 전원이 꺼지면 PC 가 부팅되지 않을 수 있습니다.\n충전기를 꽂고 진행하세요.\n\n그래도 계속할까요?", "LeoFmt", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (!pc.Activated && MessageBox.Show(this, "이 PC 의 Windows 가 정품 인증되어 있지 않습니다(" + pc.ActText + ").\n초기화 후에도 정품 인증이 되지 않으며, 제품 키를 따로 넣어야 할 수 있습니다.\n\n그래도 계속할까요?", "LeoFmt", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        Pick ed = cEd.SelectedItem as Pick;
        // Warns only when the PC is activated and the chosen edition differs; an unactivated PC
        // already got the warning above.
        if (ed != null && pc.Activated && !ed.Id.Equals(pc.EditionId, StringComparison.OrdinalIgnoreCase) &&
            MessageBox.Show(this, "지금 PC 는 " + Editions.Show(pc.EditionId) + " 로 정품 인증되어 있습니다.\n" + Editions.Show(ed.Id) + " 로 설치하면 정품 인증이 되지 않을 수 있고, 그 에디션의 제품 키가 필요할 수 있습니다.\n\n그래도 " + Editions.Show(ed.Id) + " 로 설치할까요?", "LeoFmt", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // In admin mode lk stays empty, so job.LicKey and job.Hw are both empty.
        bool admin = License.IsAdmin(tKey.Text);
        string lk = admin ? "" : License.Normalize(tKey.Text);
        if (!admin)
        {
            if (lk.Length == 0) { MessageBox.Show(this, "라이선스 키를 입력해 주세요.", "LeoFmt"); tKey.Focus(); return; }
            // Passing false makes a rejected key show a dialog as well as the label text.
            if (!CheckKey(false)) return;
        }

        using (ConfirmDialog dlg = new ConfirmDialog())
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

        if (!admin)
        {
            Cursor = Cursors.WaitCursor;
            LicResult b = License.Call("begin", lk, Hwid());
            Cursor = Cursors.Default;
            if (!b.Ok) { MessageBox.Show(this, b.Msg, "LeoFmt", MessageBoxButtons.OK, MessageBoxIcon.Warning); lKey.Text = b.Msg; lKey.ForeColor = Ui.Bad; return; }
            // A resume result means this PC continues an earlier run, which the label notes.
            lKey.Text = "키 사용 처리됨 · " + License.Describe(b) + (b.Resume ? " (이 PC 이어서 진행, 추가 차감 없음)" : "");
            lKey.ForeColor = Ui.Ok;
            // Only the first four key characters go into the text; the rest is masked.
            Log.W("라이선스: " + lk.Substring(0, Math.Min(4, lk.Length)) + "-**** / " + b.Msg + " / " + License.Describe(b));
        }
        else Log.W("관리자 비밀번호로 실행");

        job = new Job();
        job.Pc = pc;
        job.Download = rDl.Checked;
        job.DlWin11 = cVer.SelectedIndex == 0;
        job.LocalImage = tFile.Text;
        // Both lists were filled by ShowPc, which ran before pc became non-null.
        job.Edition = ((Pick)cEd.SelectedItem).Id;
        job.Lang = ((Pick)cLang.SelectedItem).Id;
        job.User = user;
        job.Password = tPw.Text;
        job.KeepName = cKeep.Checked;
        job.Drivers = cDrv.Checked;
        job.Wifi = cWifi.Checked;
        job.Update = cUpd.Checked;
        job.LicKey = lk;
        job.Hw = admin ? "" : Hwid();

        // These callbacks are called from the worker thread; each queues its UI change through OnUi
        // and returns without waiting.
        job.Step = delegate(int i, int s) { OnUi(delegate { steps.Set(i, s); }); };
        job.Status = delegate(string s) { OnUi(delegate { lStatus.Text = s; }); };
        job.Progress = delegate(int v)
        {
            OnUi(delegate
            {
                // A negative value switches to marquee; other values are clamped to 0..1000, so
                // 1500 shows as full and -1 shows the marquee.
                if (v < 0) bar.Style = ProgressBarStyle.Marquee;
                else { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(1000, v)); }
            });
        };
        job.NeedNet = delegate(bool on) { OnUi(delegate { bWifi.Visible = on; }); };
        // Ask must return the user's answer, so it uses blocking Invoke instead of OnUi, and the
        // worker waits for the dialog.
        job.Ask = delegate(string q, string ti)
        {
            bool r = false;
            Invoke(new Action(delegate { r = MessageBox.Show(this, q, ti, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }));
            return r;
        };

        // Resets every step to state 0 so a repeated run starts from a clean list.
        for (int i = 0; i < steps.State.Length; i++) steps.Set(i, 0);
        SetBusy(true);
        worker = new Thread(delegate ()
        {
            bool ok = false; bool canceled = false;
            // ok is set only when Run returns normally; any other exception leaves both flags
            // false, and Finished treats that as a failure.
            try { job.Run(); ok = true; }
            catch (OperationCanceledException) { canceled = true; }
            catch (Exception) { }
            OnUi(delegate { Finished(ok, canceled); });
        }) { IsBackground = true };
        worker.Start();
    }

    /// <summary>
    /// Runs an action on the UI thread, queueing it when called from another thread; any exception,
    /// such as from a disposed window, is dropped.
    /// </summary>
    void OnUi(Action a)
    {
        try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
    }

    /// <summary>
    /// Enables the whole left panel opposite to b and the stop button with b; leaving busy also
    /// hides the Wi-Fi button the job may have shown.
    /// </summary>
    void SetBusy(bool b)
    {
        busy = b;
        foreach (Control c in left.Controls) c.Enabled = !b;
        bStop.Enabled = b;
        if (!b) bWifi.Visible = false;
    }

    /// <summary>
    /// Runs on the UI thread after the worker ends. A failure that was not a cancel shows the last
    /// status text that the job's Status callback left in the label.
    /// </summary>
    void Finished(bool ok, bool canceled)
    {
        SetBusy(false);
        bar.Style = ProgressBarStyle.Continuous;
        if (ok)
        {
            // SetBusy(false) just re-enabled these; they are disabled again so the choices cannot
            // change while a reboot is pending.
            foreach (Control c in left.Controls) c.Enabled = false;
            bStop.Visible = false;
            steps.Set(6, 1);
            bReboot.Visible = true;
            bUndo.Visible = true;
            rebootLeft = 30;
            rebootTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            rebootTimer.Tick += delegate
            {
                // Each one-second tick lowers the counter and updates the button; at 0, Reboot
                // stops the timer and restarts the PC.
                rebootLeft--;
                bReboot.Text = "지금 재부팅 (" + rebootLeft + ")";
                if (rebootLeft <= 0) Reboot();
            };
            bReboot.Text = "지금 재부팅 (30)";
            rebootTimer.Start();
            lStatus.Text = "준비 완료. 30초 뒤 자동으로 재부팅되고 설치가 이어집니다. 이후 전원을 끄지 마세요.";
        }
        else if (canceled && job != null && job.Work != null)
        {
            // A canceled run with no workspace falls through without any message.
            if (MessageBox.Show(this, "중지했습니다.\n\n받아 둔 파일은 다음에 다시 실행하면 이어서 씁니다.\n임시 설치 공간을 지금 지우고 원래대로 돌릴까요?",
                "LeoFmt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                try { job.RemoveWorkspace(); lStatus.Text = "임시 설치 공간을 지우고 원래대로 돌렸습니다."; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "LeoFmt"); }
        }
        else if (!canceled)
            MessageBox.Show(this, lStatus.Text + "\n\n다시 실행하면 끝난 단계는 건너뛰고 이어서 합니다.", "LeoFmt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Order matters: the timer stops first so no later tick calls Reboot again, the license step
    /// is reported before the restart, and rebootDone is set before Close so OnFormClosing lets the
    /// window close.
    /// </summary>
    void Reboot()
    {
        if (rebootTimer != null) rebootTimer.Stop();
        Log.W("재부팅 (Windows 업데이트 설치 없이 바로 다시 시작)");
        if (job != null) License.Step(job.LicKey, job.Hw, "reboot", "", true);
        Util.RebootNoUpdates();
        string o;
        // shutdown /r /t 0 /f restarts at once and forces running applications to close.
        Util.Run(Path.Combine(Util.Sys32, "shutdown.exe"), "/r /t 0 /f", out o, -1);
        rebootDone = true;
        Close();
    }

    /// <summary>
    /// On No the timer resumes from the remaining seconds. On Yes it reverts the boot setup,
    /// reports a cancel step through License.Step, swaps the reboot buttons back for the stop
    /// button, resets steps 5 and 6 and re-enables the inputs so the user can start again.
    /// If reverting fails it shows the error and stops there, with the timer still stopped.
    /// </summary>
    void UndoReboot()
    {
        if (rebootTimer != null) rebootTimer.Stop();
        if (MessageBox.Show(this, "재부팅을 취소하고 부팅 설정을 원래대로 돌릴까요?\n(받아 둔 파일은 남겨 두어 다음에 이어서 씁니다)", "LeoFmt", MessageBoxButtons.YesNo) != DialogResult.Yes)
        { rebootTimer.Start(); return; }
        // A failure keeps the reboot buttons, so the user can try again or reboot.
        try { job.UndoBoot(); }
        catch (Exception ex) { Log.W("되돌리기 오류: " + ex.Message); lStatus.Text = "부팅 설정을 되돌리지 못했습니다."; MessageBox.Show(this, ex.Message, "LeoFmt"); return; }
        License.Step(job.LicKey, job.Hw, "cancel", "재부팅 취소", false);
        bReboot.Visible = false; bUndo.Visible = false; bStop.Visible = true;
        steps.Set(5, 0); steps.Set(6, 0);
        foreach (Control c in left.Controls) c.Enabled = true;
        lStatus.Text = "취소했습니다. 부팅 설정을 원래대로 돌렸습니다.";
    }

    /// <summary>
    /// Blocks only user-initiated closes, both while the job runs and after a successful run until
    /// Reboot sets rebootDone; other close reasons go straight to the base handler.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (busy && e.CloseReason == CloseReason.UserClosing)
        { e.Cancel = true; MessageBox.Show(this, "작업 중에는 창을 닫을 수 없습니다.\n멈추려면 [중지]를 누르세요.", "LeoFmt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (!rebootDone && bReboot.Visible && e.CloseReason == CloseReason.UserClosing)
        { e.Cancel = true; MessageBox.Show(this, "재부팅하면 설치가 시작됩니다. [지금 재부팅] 또는 [재부팅 취소]를 눌러 주세요.", "LeoFmt"); return; }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Characters Start refuses in the new account name; its error message lists the same set.
    /// </summary>
    static readonly char[] BadName = "/\\[]:;|=,+*?<>\"@".ToCharArray();
}
