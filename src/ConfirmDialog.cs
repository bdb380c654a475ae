/*
 * A Windows Forms consent dialog whose OK result can only be set by the start button. That button
 * stays disabled until the checkbox is ticked. Cancel, Escape or closing the window leaves the
 * result as Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

class ConfirmDialog : Form {
  public ConfirmDialog() {
    Text = "CyreDex - 시작 확인";
    Font = new Font("Malgun Gothic", 9f);
    BackColor = Color.White;
    ClientSize = new Size(460, 280);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    // CenterParent only positions the form relative to its owner when it is shown with one, such
    // as through ShowDialog.
    StartPosition = FormStartPosition.CenterParent;

    Controls.Add(new Label {
      Location = new Point(20, 16), Size = new Size(420, 30),
      ForeColor = Color.White, BackColor = Ui.Bad,
      Font = new Font("Malgun Gothic", 12f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter,
      Text = "⚠ C: 드라이브의 자료가 전부 삭제됩니다"
    });
    Controls.Add(new Label {
      Location = new Point(20, 56), Size = new Size(420, 120), ForeColor = Ui.Bad,
      Text = "바탕화면 · 문서 · 다운로드 · 사진 · 설치한 프로그램 모두 삭제되며 되돌릴 수 없습니다.\n\n"
           + "필요한 파일은 미리 외장하드·USB·클라우드에 옮겨 두세요.\n"
           + "진행 중에는 전원을 끄지 마세요. (Wi-Fi·드라이버만 자동 복원)"
    });

    var agree = new CheckBox {
      Text = "위 내용을 확인했고, C: 의 모든 자료를 지우는 데 동의합니다",
      Location = new Point(20, 186), AutoSize = true,
      Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold)
    };
    Controls.Add(agree);

    Button ok = Ui.Btn("지우고 시작", true);
    ok.Location = new Point(240, 226); ok.Size = new Size(200, 38);
    ok.Enabled = false;  // 동의 체크 전까지 잠금
    Button cancel = Ui.Btn("취소", false);
    cancel.Location = new Point(130, 226); cancel.Size = new Size(100, 38);

    // Mirrors the checkbox both ways, so unticking locks the start button again.
    agree.CheckedChanged += delegate { ok.Enabled = agree.Checked; };
    cancel.Click += delegate {
      DialogResult = DialogResult.Cancel;
    };
    // In a form shown with ShowDialog, assigning DialogResult also closes the form.
    ok.Click += delegate {
      DialogResult = DialogResult.OK;
    };
    Controls.Add(ok); Controls.Add(cancel);
    // Escape triggers the cancel button's Click handler, so it returns Cancel.
    CancelButton = cancel;
  }
}
