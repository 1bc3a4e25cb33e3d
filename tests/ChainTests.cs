/*
 * Each test clicks Form1's buttons, lets a timer answer the dialogs they open, then checks the
 * messages shown, the serial number box and the current user's CA and Root stores. The constructor
 * and Dispose both clear the chain certificates, so a test sees only what its own clicks
 * installed; the stores, working folder and prefix are shared by all tests, hence no parallel
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using RegistryStub;
using WindowsFormsApplication1;
using Xunit;

// Choosing a certificate and installing its chain through Form1, with the stand-in registry serving the
// certificates of stubs/registry/certs on the address that App.config's RegistryUrl names.
public class ChainTests : IDisposable
{
    /// <summary>
    /// Compared whole against the message box texts.
    /// </summary>
    const String Warning = "Сертификат стороннего УЦ! Будь, что будет!";
    const String Error = "Что-то пошло не так! Обратитесь в техническую поддержку вашего УЦ.";
    const String Success = "Цепочка успешно построена и установлена!";
    const String NoCertificate = "Не указан пользовательский сертификат! Установить текущую цепочку УЦ ООО Teltelor?";

    /// <summary>
    /// Test binary folder holding the certs and data folders.
    /// </summary>
    static readonly String Base = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// HttpListener prefixes must end with a slash.
    /// </summary>
    static readonly String Prefix = ConfigurationManager.AppSettings["RegistryUrl"] + "/";

    readonly Form1 form = new Form1();
    /// <summary>
    /// Not readonly: one test replaces it with a listener on another folder.
    /// </summary>
    Registry registry = new Registry(Path.Combine(Base, "certs"), Prefix);

    public ChainTests()
    {
        // Clears leftovers of earlier runs so InStore checks start from false.
        RemoveChain();
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        registry.Dispose();
        RemoveChain();
        // What a failed install leaves in the working folder.
        foreach (String left in Directory.GetFiles(".", "*.cer"))
            File.Delete(left);
        // File.Delete does not throw when the file is absent.
        File.Delete("temp.html");
    }

    [Fact]
    public void ChoosingATeltelorCertificateShowsItsSerialNumber()
    {
        // Empty means no message box opened.
        Assert.Empty(Press("button_choose", Data("teltelor-user.cer")));
        Assert.Equal(new X509Certificate2(Data("teltelor-user.cer")).GetSerialNumberString(), form.Controls["textBox_CERT"].Text);
    }

    [Theory]
    [InlineData("other-user.cer", Warning, "4006")]
    [InlineData("not-a-certificate.cer", Error, "")]
    public void ChoosingAnotherCertificateSaysSo(String file, String message, String serial)
    {
        // Exactly one message; an unreadable file leaves the box empty.
        Assert.Equal(new[] { message }, Press("button_choose", Data(file)));
        Assert.Equal(serial, form.Controls["textBox_CERT"].Text);
    }

    [Fact]
    public void InstallPutsTheChainOfTheChosenCertificateIntoTheStores()
    {
        Press("button_choose", Data("teltelor-user.cer"));
        Assert.Equal(new[] { Success }, Press("button_chain"));
        // Intermediates go to the CA store, the root to Root.
        Assert.True(InStore(StoreName.CertificateAuthority, "teltelor"));
        Assert.True(InStore(StoreName.CertificateAuthority, "head"));
        Assert.True(InStore(StoreName.Root, "root"));
        // Success leaves no downloads or temp.html in the working folder.
        Assert.Empty(Directory.GetFiles(".", "*.cer"));
        Assert.False(File.Exists("temp.html"));
    }

    [Fact]
    public void InstallingAgainStartsOnceMoreFromTheChosenCertificate()
    {
        // Issued under the Teltelor CA's renewed key, so its key identifier is not the built-in one.
        Press("button_choose", Data("teltelor-renewed-user.cer"));
        Assert.Equal(new[] { Success }, Press("button_chain"));
        // The second press again succeeds from the same chosen certificate.
        Assert.Equal(new[] { Success }, Press("button_chain"));
        // The renewed intermediate is installed, not the original, so the chain was built from the
        // chosen certificate.
        Assert.True(InStore(StoreName.CertificateAuthority, "teltelor-renewed"));
        Assert.False(InStore(StoreName.CertificateAuthority, "teltelor"));
    }

    [Theory]
    [InlineData(DialogResult.Yes, new[] { NoCertificate, Success })]
    [InlineData(DialogResult.No, new[] { NoCertificate })]
    public void InstallWithNoCertificateChosenAsksFirst(DialogResult answer, String[] messages)
    {
        // The answer goes to the question box; only Yes installs.
        Assert.Equal(messages, Press("button_chain", answer));
        Assert.Equal(answer == DialogResult.Yes, InStore(StoreName.CertificateAuthority, "teltelor"));
        Assert.Equal(answer == DialogResult.Yes, InStore(StoreName.CertificateAuthority, "head"));
        Assert.Equal(answer == DialogResult.Yes, InStore(StoreName.Root, "root"));
    }

    [Fact]
    public void InstallFailsWhenTheRegistryLacksALevel()
    {
        // No root.cer, so the top level cannot be downloaded.
        String folder = Path.Combine(Path.GetTempPath(), "registry-without-root");
        Directory.CreateDirectory(folder);
        foreach (String name in new[] { "head.cer", "teltelor.cer" })
            File.Copy(Path.Combine(Base, "certs", name), Path.Combine(folder, name), true);
        // Closed first: two listeners cannot register one prefix.
        registry.Dispose();
        registry = new Registry(folder, Prefix);

        Press("button_choose", Data("teltelor-user.cer"));
        Assert.Equal(new[] { Error }, Press("button_chain"));
        // The failed install adds no root.
        Assert.False(InStore(StoreName.Root, "root"));
        Directory.Delete(folder, true);
    }

    static String Data(String name)
    {
        return Path.Combine(Base, "data", name);
    }

    /// <summary>
    /// Expected chain certificates, the same files the registry serves.
    /// </summary>
    static X509Certificate2 Chain(String name)
    {
        return new X509Certificate2(Path.Combine(Base, "certs", name + ".cer"));
    }

    static bool InStore(StoreName name, String certificate)
    {
        X509Store store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // validOnly false: an invalid certificate still counts.
        bool found = store.Certificates.Find(X509FindType.FindByThumbprint, Chain(certificate).Thumbprint, false).Count > 0;
        store.Close();
        return found;
    }

    static void RemoveChain()
    {
        foreach (StoreName name in new[] { StoreName.CertificateAuthority, StoreName.Root })
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (String certificate in new[] { "root", "head", "teltelor", "root-renewed", "head-renewed", "teltelor-renewed" })
                store.Remove(Chain(certificate));
            store.Close();
        }
    }

    // Clicks the button and answers each dialog that it opens, in order: a file dialog with the next
    // answer as the file name, a message box with the next answer or else OK. Returns the messages shown.
    List<String> Press(String button, params Object[] answers)
    {
        List<String> messages = new List<String>();
        List<Form> answered = new List<Form>();
        Queue<Object> next = new Queue<Object>(answers);
        // A Forms timer ticks on the UI thread, and the modal dialogs the click opens pump
        // messages, so ticks arrive before PerformClick returns.
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            foreach (Form dialog in Application.OpenForms)
            {
                // Each dialog is answered once, though it may stay in OpenForms for later ticks.
                if (dialog == form || !dialog.Visible || answered.Contains(dialog))
                    continue;
                answered.Add(dialog);
                // The private msgbox_text field marks a message box; any other dialog is taken for
                // a file dialog.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text == null)
                {
                    // Dequeue throws if no answer was given for a file dialog.
                    Find(dialog, c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = (String)next.Dequeue();
                    ((Button)Find(dialog, c => c is Button && c.Text.Contains("Open"))).PerformClick();
                }
                else
                {
                    messages.Add((String)text.GetValue(dialog));
                    // Setting DialogResult closes the modal form.
                    dialog.DialogResult = next.Count > 0 ? (DialogResult)next.Dequeue() : DialogResult.OK;
                }
                // At most one dialog per tick; later dialogs wait for later ticks.
                return;
            }
        };
        timer.Start();
        ((Button)form.Controls[button]).PerformClick();
        // The click returns only once its modal dialogs have closed.
        timer.Dispose();
        return messages;
    }

    static Control Find(Control parent, Predicate<Control> match)
    {
        foreach (Control child in parent.Controls)
        {
            // Depth first, child before descendants; first match in Controls order, else null.
            Control found = match(child) ? child : Find(child, match);
            if (found != null)
                return found;
        }
        return null;
    }
}
