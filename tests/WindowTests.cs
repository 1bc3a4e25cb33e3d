/*
 * Checks that Form1 opens with its expected texts, read-only serial box and resource icon, and
 * that its close button ends the whole program by way of Application.Exit.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds its own Form1 and shows it on the test thread.
/// </summary>
public class WindowTests
{
    [Fact]
    public void MainWindowOpensWithItsControlsAndIcon()
    {
        using (Form1 form = new Form1())
        {
            form.Show();
            Assert.True(form.Visible);
            Assert.Equal("Установка цепочек сертификации удостоверяющего центра ООО \"Teltelor\"", form.Text);
            Assert.Equal("Выбрать сертификат", form.Controls["button_choose"].Text);
            Assert.Equal("Установить цепочку сертификации до Головного УЦ", form.Controls["button_chain"].Text);
            Assert.Equal("Закрыть", form.Controls["button_close"].Text);
            Assert.True(((TextBox)form.Controls["textBox_CERT"]).ReadOnly);
            // The icon is read from Form1's resources, not from the shown form.
            Assert.IsType<Icon>(new ComponentResourceManager(typeof(Form1)).GetObject("$this.Icon"));
        }
    }

    [Fact]
    public void CloseButtonEndsTheProgram()
    {
        // Started as Program starts it; the timer clicks «Закрыть» once the message loop runs. If the
        // click does not end the program, the guard closes the form after ten seconds with another reason.
        Form1 form = new Form1();
        // Stays None if the form never starts closing.
        CloseReason reason = CloseReason.None;
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { reason = e.CloseReason; };
        Timer click = new Timer { Interval = 200 };
        // Stops first so the click fires once.
        click.Tick += delegate { click.Stop(); ((Button)form.Controls["button_close"]).PerformClick(); };
        click.Start();
        Timer guard = new Timer { Interval = 10000 };
        guard.Tick += delegate { guard.Stop(); form.Close(); };
        guard.Start();
        // Blocks until the form closes, as in Program.
        Application.Run(form);
        guard.Stop();
        // Only Application.Exit gives ApplicationExitCall, not the guard's form.Close.
        Assert.Equal(CloseReason.ApplicationExitCall, reason);
        Assert.True(form.IsDisposed);
    }
}
