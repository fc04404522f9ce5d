using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Status dialog with no control box, so the user cannot close it; it is closed only through
/// CloseSafe.
/// </summary>
internal sealed class ProgressWindow : Form
{
    internal int ExitCode;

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
    }

    internal void CloseSafe()
    {
        try
        {
            // Without a handle, BeginInvoke would throw, so a close requested before display is
            // deferred until Load fires.
            if (this.IsHandleCreated)
                this.BeginInvoke(new MethodInvoker(delegate { this.Close(); }));
            else
                this.Load += delegate { this.Close(); };
        }
        catch {}
    }
}
