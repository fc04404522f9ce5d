using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Status dialog with no control box, so the user cannot close it; it is closed only through
/// CloseSafe.
/// </summary>
internal sealed class ProgressWindow : Form
{
    internal int ExitCode;
    private volatile bool closeRequested;

    internal ProgressWindow(string text)
    {
        this.Text = "兔白字幕更新";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 110);
        this.Font = new Font("Microsoft YaHei UI", 9f);
        Label label = new Label();
        label.Text = text;
        label.AutoSize = false;
        label.SetBounds(20, 18, 380, 40);
        this.Controls.Add(label);
        ProgressBar bar = new ProgressBar();
        bar.Style = ProgressBarStyle.Marquee;
        bar.SetBounds(20, 64, 380, 18);
        this.Controls.Add(bar);
        this.Load += delegate { if (closeRequested) this.Close(); };
    }

    internal void CloseSafe()
    {
        try
        {
            // Without a handle, BeginInvoke would throw, so a close requested before display is
            // carried out by Load. The request is recorded before the handle is checked, so a
            // handle created in between still sees it in Load.
            closeRequested = true;
            if (this.IsHandleCreated)
                this.BeginInvoke(new MethodInvoker(delegate { this.Close(); }));
        }
        catch {}
    }
}
