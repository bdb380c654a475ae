using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void ShowPcMarksTheCurrentEntriesAndTheHintFollowsTheEdition()
    {
        using (MainForm f = new MainForm())
        {
            PcInfo p = PcInfo.Read();
            p.EditionId = "Professional"; p.Lang = "ko-KR";
            Here.Call(f, "ShowPc", p);
            ComboBox ed = Here.Get<ComboBox>(f, "cEd"), lang = Here.Get<ComboBox>(f, "cLang");
            Label hint = Here.Get<Label>(f, "lEd");
            Assert.Contains("Windows", Here.Get<Label>(f, "lInfo").Text);
            Assert.Equal("Pro  (현재)", ed.Text);
            Assert.Equal("한국어 (ko-kr)  (현재)", lang.Text);
            Assert.Equal(Ui.Sub, hint.ForeColor);
            ed.SelectedIndex = 0;
            Assert.Equal(Ui.Warn, hint.ForeColor);
            Assert.Contains("정품 인증이 안 될 수 있음", hint.Text);
        }
    }

    static string Check(MainForm f, string key)
    {
        Here.Get<TextBox>(f, "tKey").Text = key;
        bool ok = (bool)Here.Call(f, "CheckKey", true);
        Label l = Here.Get<Label>(f, "lKey");
        Assert.False(ok);
        Assert.Equal(Ui.Bad, l.ForeColor);
        return l.Text;
    }

    [Fact]
    public void CheckKeyRefusesEmptyUnconfiguredRefusedAndUnreachable()
    {
        using (Here h = new Here())
        using (MainForm f = new MainForm())
        {
            License.Server = "";
            Assert.Equal("키를 입력해 주세요.", Check(f, " - "));
            // A wrong admin password is no admin password, and without a server nothing else passes.
            Assert.Equal("이 버전은 관리자 비밀번호로만 실행됩니다.", Check(f, "1234"));
            License.Server = h.Serve("", true);
            Assert.Contains("거절", Check(f, "leof-abcd-efgh"));
            Assert.Contains("check\t\t\tLEOF-ABCD-EFGH", h.Read("licserver.log"));
            License.Server = "http://127.0.0.1:9/";
            Assert.Contains("연결할 수 없습니다", Check(f, "LEOFABCDEFGH"));
            License.Server = "";
        }
    }

    [Fact]
    public void NormalizeAndStep()
    {
        Assert.Equal("LEOF-ABCD-EFGH-IJKL-MNOP", License.Normalize("leof abcd-efgh_ijklmnopQRS"));
        Assert.Equal("", License.Normalize("-- --"));
        using (Here h = new Here())
        {
            License.Server = h.Serve("", true);
            License.Step("", "HW", "post", "", true);
            License.Step("LEOF-ABCD", "HW", "net", "연결됨", true);
            Assert.Equal("step\tnet\t연결됨\tLEOF-ABCD\n", h.Read("licserver.log"));
            License.Server = "";
        }
    }

    [Fact]
    public void CancelingTheRebootKeepsItWhenTheBootEntryCannotBeRemoved()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        using (Here h = new Here())
        using (MainForm f = new MainForm())
        {
            Job job = new Job { Work = @"W:\" };
            string id = h.Write(@"W:\/CyreDex/boot.id", "{0e0e0e0e-0000-0000-0000-000000000001}");
            typeof(MainForm).GetField("job", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, job);
            Control input = Here.Get<Panel>(f, "left").Controls[0];
            input.Enabled = false;
            // bcdedit can't be started; the timer answers Yes to the question and closes the error.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            Timer t = new Timer { Interval = 300 };
            t.Tick += (o, e) => { for (int i = Application.OpenForms.Count - 1; i >= 0; i--) if (Application.OpenForms[i] != f) Application.OpenForms[i].DialogResult = DialogResult.Yes; };
            t.Start();
            try { Here.Call(f, "UndoReboot"); }
            finally { t.Stop(); Environment.SetEnvironmentVariable("PATH", path); }
            Assert.True(File.Exists(id));
            Assert.False(input.Enabled);
            Assert.Equal("부팅 설정을 되돌리지 못했습니다.", Here.Get<Label>(f, "lStatus").Text);
            // Tried again, an entry that bcdedit no longer lists counts as removed.
            t.Start();
            try { Here.Call(f, "UndoReboot"); } finally { t.Stop(); }
            Assert.False(File.Exists(id));
            Assert.True(input.Enabled);
        }
    }
}
