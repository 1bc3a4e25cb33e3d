/*
 * Installs an X.509 certificate chain into the current user's certificate stores, starting from a
 * certificate file the user picks. button_choose_Click loads that file, reads the issuer's OGRN
 * from the issuer name and an authority key identifier from the certificate bytes, and keeps both
 * in fields. button_chain_Click then climbs three levels. At each level it downloads a registry
 * page for the current OGRN, finds the thumbprint listed after the current key identifier,
 * downloads that certificate, checks it through LoadDownloadedCertificate and stores it, then
 * reads the next OGRN and key identifier from it. The first two certificates go to the
 * intermediate CA store; the third must be self-signed and goes to the trusted root store.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Working fields shared by both button handlers. Most are overwritten at every chain
        /// level, so their values only mean something between the steps that set and read them.
        /// </summary>
        Oid AuthorityKeyIdentifier;
        AsnEncodedData asndata;
        String Ogrn;
        X509Certificate2 USER_CERTIFICATE;
        X509Store store;
        StreamReader streamReader;
        WebClient webClient;
        FileInfo file;

        DialogResult result;

        /// <summary>
        /// Key identifier of the certificate whose issuer is looked up next, as 40 hex characters.
        /// The registry page is searched for this text and the downloaded certificate's subject key
        /// identifier must match it.
        /// </summary>
        String AKI = "42E1D29615124F6724B09FA662F8B8B0DFFBD432";
        String issuerOgrn = "1061001070041";
        String CERT_DIR = "";
        String USER_CERTIFICATE_FILE = "";
        String SELECT_FILE = "";
        /// <summary>
        /// Holds the key identifier parsed from the chosen file, so button_chain_Click can put AKI
        /// back after it has walked up the chain.
        /// </summary>
        String SELECT_AKI = "42E1D29615124F6724B09FA662F8B8B0DFFBD432";
        String CA_CERTIFICATE_FILE = "42E1D29615124F6724B09FA662F8B8B0DFFBD432.cer";
        String TEMP_FILE = "";
        String TEMP = "";
        String thumbprint = "9E0EADA06935BD237A4472A88D936749AC110247";
        /// <summary>
        /// Base address for both registry requests, /CA/View?ogrn= and
        /// /Shared/DownloadCert?thumbprint=, read from the RegistryUrl app setting.
        /// </summary>
        String REGISTRY_URL = ConfigurationManager.AppSettings["RegistryUrl"];

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        { }

        private void button_close_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Picks a certificate file and derives issuerOgrn and AKI from it, which
        /// button_chain_Click uses as its starting point.
        /// </summary>
        private void button_choose_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog file = new System.Windows.Forms.OpenFileDialog();
            file.InitialDirectory = CERT_DIR;
            file.CheckFileExists = true;
            file.Filter = "Cert Files (*.cer)|*.cer|All Files(*.*)|*.*";
            file.Multiselect = false;


            if (file.ShowDialog() == DialogResult.OK)
            {
                USER_CERTIFICATE_FILE = file.FileName;
                SELECT_FILE = USER_CERTIFICATE_FILE;
                // Cleared first, so an issuer name with none of the three tags leaves it empty.
                // The comparison below then fails and the third-party warning is shown.
                issuerOgrn = "";
                try
                {
                    USER_CERTIFICATE = new X509Certificate2(X509Certificate.CreateFromCertFile(USER_CERTIFICATE_FILE));
                    textBox_CERT.Text = USER_CERTIFICATE.GetSerialNumberString();

                    // Takes the 13 characters after the tag. For example, an issuer name
                    // containing "OGRN=1234567890123, ..." yields "1234567890123". The checks run
                    // in this order, so a later tag that is present overrides an earlier one: the
                    // Cyrillic "ОГРН=" wins over the other two.
                    if (USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") >= 0)
                        issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") + 5, 13);
                    
                    if (USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") >= 0)
                        issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") + 18, 13);

                    if (USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") >= 0)
                        issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") + 5, 13);

                    // Saved so that button_chain_Click can restore the selected certificate's issuer
                    // OGRN after walking up the chain.
                    Ogrn = issuerOgrn;

                    AuthorityKeyIdentifier = new Oid();
                    AuthorityKeyIdentifier.Value = "2.5.29.35";
                    asndata = new AsnEncodedData(AuthorityKeyIdentifier, USER_CERTIFICATE.RawData);

                    // Formats the whole raw certificate under the authority key identifier OID,
                    // then strips spaces and upper-cases the result. This gives the hex text that
                    // the loop below scans for the "8014" marker.
                    AKI = asndata.Format(true).Replace(" ", "").ToUpper();
                    
                    if (!issuerOgrn.Equals("1061001070041"))
                        MessageBox.Show("Сертификат стороннего УЦ! Будь, что будет!", "CertChainsInstall", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // Drops everything up to and including the first "8014" until the six
                    // characters 44 positions after it are "A18201". For "..8014" followed by 40
                    // hex characters and then "A18201..", the first test already matches and the
                    // loop does not run.
                    while ((AKI.Substring(AKI.IndexOf("8014") + 44, 6)).Equals("A18201")==false)
                    {
                        // When the marker is absent the thrown exception ends up in the catch
                        // below, which shows the error message.
                        if (AKI.IndexOf("8014") <= 0)
                            throw new ArgumentNullException();

                        AKI = AKI.Substring(AKI.IndexOf("8014") + 4, AKI.Length - (AKI.IndexOf("8014") + 4));
                    }
                    
                    // The 40 characters right after the matched marker become the key identifier,
                    // which is 20 bytes in hex.
                    AKI = AKI.Substring(AKI.IndexOf("8014") + 4, 40);
                    SELECT_AKI = AKI;
                }
                catch
                {
                    // Clearing the box makes button_chain_Click treat the form as having no
                    // selected certificate.
                    textBox_CERT.Text = "";
                    MessageBox.Show("Что-то пошло не так! Обратитесь в техническую поддержку вашего УЦ.", "CertChainsInstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }            
        }

        private void textBox_CERT_TextChanged(object sender, EventArgs e)
        {
        }

        private void button_chain_Click(object sender, EventArgs e)
        {
            // Empty text means no certificate was loaded or loading failed. In that case the user
            // may install the default chain instead.
            if (textBox_CERT.Text == "")
            {
                result = MessageBox.Show("Не указан пользовательский сертификат! Установить текущую цепочку УЦ ООО Teltelor?", "CertChainsInstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                    return;

                // Default starting point used when no certificate is selected.
                issuerOgrn = "1061001070041";
                AKI = "42E1D29615124F6724B09FA662F8B8B0DFFBD432";
            }

            if (!issuerOgrn.Equals("1061001070041"))
            {
                result = MessageBox.Show("Вероятно сертификат стороннего УЦ! Продолжить?", "CertChainsInstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                {
                    return;
                }
            }

            try
            {
                // The certificate file is named after the key identifier being resolved. The
                // registry page is saved to temp.html.
                CA_CERTIFICATE_FILE = CERT_DIR + AKI + ".cer";
                TEMP_FILE = CERT_DIR + "temp.html";

                webClient = new WebClient();
                webClient.DownloadFile(REGISTRY_URL + "/CA/View?ogrn=" + issuerOgrn, TEMP_FILE);
                streamReader = new StreamReader(TEMP_FILE);
                while (streamReader.EndOfStream == false)
                    TEMP = TEMP + streamReader.ReadLine();
                streamReader.Close();

                // Keeps only the page text after the first occurrence of AKI. For example, with
                // AKI found at position 1000, TEMP keeps everything from position 1040 on.
                TEMP = TEMP.Substring(TEMP.IndexOf(AKI) + 40, TEMP.Length - (TEMP.IndexOf(AKI) + 40));

                // Cuts the text at the next "Идентификатор ключа" heading. Together with the
                // previous cut, this keeps the search for "thumbprint" inside the block that
                // follows AKI.
                if (TEMP.IndexOf("Идентификатор ключа") > 0)
                    TEMP = TEMP.Substring(1, TEMP.IndexOf("Идентификатор ключа"));

                // Skips the word "thumbprint" (10 characters) plus one more character and takes 40
                // characters. That is the length of a SHA-1 thumbprint in hex.
                thumbprint = TEMP.Substring(TEMP.LastIndexOf("thumbprint") + 11, 40);

                webClient.DownloadFile(REGISTRY_URL + "/Shared/DownloadCert?thumbprint=" + thumbprint, CA_CERTIFICATE_FILE);
                // Rejects the download unless its thumbprint and key identifier match what was
                // requested.
                USER_CERTIFICATE = LoadDownloadedCertificate(CA_CERTIFICATE_FILE, thumbprint, AKI);
                // The first two levels go to the current user's intermediate certification
                // authority store.
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(USER_CERTIFICATE);
                store.Close();
                
                // Reads the OGRN of the downloaded certificate's own issuer for the next registry
                // lookup, with the same tag order as in button_choose_Click.
                if (USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") + 5, 13);

                if (USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") + 18, 13);

                if (USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") + 5, 13);

                AuthorityKeyIdentifier = new Oid();
                AuthorityKeyIdentifier.Value = "2.5.29.35";
                asndata = new AsnEncodedData(AuthorityKeyIdentifier, USER_CERTIFICATE.RawData);

                // Derives the next key identifier from the certificate just installed, exactly as
                // in button_choose_Click.
                AKI = asndata.Format(true).Replace(" ", "").ToUpper();
                

                while ((AKI.Substring(AKI.IndexOf("8014") + 44, 6)).Equals("A18201") == false)
                {
                    if (AKI.IndexOf("8014") <= 0)
                        throw new ArgumentNullException();

                    AKI = AKI.Substring(AKI.IndexOf("8014") + 4, AKI.Length - (AKI.IndexOf("8014") + 4));
                }

                AKI = AKI.Substring(AKI.IndexOf("8014") + 4, 40);                

                // The downloaded file is no longer needed once it has been loaded and stored.
                file = new FileInfo(CA_CERTIFICATE_FILE);
                if (file.Exists)
                    file.Delete();

                CA_CERTIFICATE_FILE = CERT_DIR + AKI + ".cer";

                // Second level: the same lookup with the OGRN and key identifier of the
                // certificate just installed.
                webClient.DownloadFile(REGISTRY_URL + "/CA/View?ogrn=" + issuerOgrn, TEMP_FILE);
                streamReader = new StreamReader(TEMP_FILE);
                while (streamReader.EndOfStream == false)
                    TEMP = TEMP + streamReader.ReadLine();
                streamReader.Close();

                TEMP = TEMP.Substring(TEMP.IndexOf(AKI) + 40, TEMP.Length - (TEMP.IndexOf(AKI) + 40));

                if (TEMP.IndexOf("Идентификатор ключа") > 0)
                    TEMP = TEMP.Substring(1, TEMP.IndexOf("Идентификатор ключа"));

                thumbprint = TEMP.Substring(TEMP.LastIndexOf("thumbprint") + 11, 40);

                webClient.DownloadFile(REGISTRY_URL + "/Shared/DownloadCert?thumbprint=" + thumbprint, CA_CERTIFICATE_FILE);
                USER_CERTIFICATE = LoadDownloadedCertificate(CA_CERTIFICATE_FILE, thumbprint, AKI);
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(USER_CERTIFICATE);
                store.Close();


                if (USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OGRN=") + 5, 13);

                if (USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("OID.1.2.643.100.1=") + 18, 13);

                if (USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") >= 0)
                    issuerOgrn = USER_CERTIFICATE.GetIssuerName().Substring(USER_CERTIFICATE.GetIssuerName().IndexOf("ОГРН=") + 5, 13);

                AuthorityKeyIdentifier = new Oid();
                AuthorityKeyIdentifier.Value = "2.5.29.35";
                asndata = new AsnEncodedData(AuthorityKeyIdentifier, USER_CERTIFICATE.RawData);

                AKI = asndata.Format(true).Replace(" ", "").ToUpper();


                while ((AKI.Substring(AKI.IndexOf("8014") + 44, 6)).Equals("A18201") == false)
                {
                    if (AKI.IndexOf("8014") <= 0)
                        throw new ArgumentNullException();

                    AKI = AKI.Substring(AKI.IndexOf("8014") + 4, AKI.Length - (AKI.IndexOf("8014") + 4));
                }

                AKI = AKI.Substring(AKI.IndexOf("8014") + 4, 40);

                file = new FileInfo(CA_CERTIFICATE_FILE);
                if (file.Exists)
                    file.Delete();

                CA_CERTIFICATE_FILE = CERT_DIR + AKI + ".cer";

                // Third level: the certificate fetched here is expected to be the root.
                webClient.DownloadFile(REGISTRY_URL + "/CA/View?ogrn=" + issuerOgrn, TEMP_FILE);
                streamReader = new StreamReader(TEMP_FILE);
                while (streamReader.EndOfStream == false)
                    TEMP = TEMP + streamReader.ReadLine();
                streamReader.Close();

                TEMP = TEMP.Substring(TEMP.IndexOf(AKI) + 40, TEMP.Length - (TEMP.IndexOf(AKI) + 40));

                if (TEMP.IndexOf("Идентификатор ключа") > 0)
                    TEMP = TEMP.Substring(1, TEMP.IndexOf("Идентификатор ключа"));

                thumbprint = TEMP.Substring(TEMP.LastIndexOf("thumbprint") + 11, 40);

                webClient.DownloadFile(REGISTRY_URL + "/Shared/DownloadCert?thumbprint=" + thumbprint, CA_CERTIFICATE_FILE);
                X509Certificate2 rootCertificate = LoadDownloadedCertificate(CA_CERTIFICATE_FILE, thumbprint, AKI);
                // Only a certificate whose subject equals its issuer is accepted for the root
                // store. Otherwise the exception routes to the error message.
                if (!String.Equals(rootCertificate.Subject, rootCertificate.Issuer, StringComparison.Ordinal))
                    throw new CryptographicException();

                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(rootCertificate);
                store.Close();

                // Reached only when every step succeeded. Both the last certificate file and the
                // saved registry page are then removed.
                file = new FileInfo(CA_CERTIFICATE_FILE);
                if (file.Exists)
                    file.Delete();

                file = new FileInfo(TEMP_FILE);
                if (file.Exists)
                    file.Delete();

                MessageBox.Show("Цепочка успешно построена и установлена!", "CertChainsInstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                // Any exception from downloading, parsing, checking or storing lands here.
                // Certificates stored before the failure stay in their stores.
                MessageBox.Show("Что-то пошло не так! Обратитесь в техническую поддержку вашего УЦ.", "CertChainsInstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Restores the defaults and the selected certificate's OGRN and key identifier whether or
            // not the install succeeded, so pressing the button again starts from the same state.
            USER_CERTIFICATE_FILE = SELECT_FILE;
            AKI = SELECT_AKI;
            thumbprint = "9E0EADA06935BD237A4472A88D936749AC110247";

            issuerOgrn = Ogrn;
        }

        /// <summary>
        /// Loads a downloaded certificate and throws CryptographicException unless its thumbprint
        /// equals expectedThumbprint, ignoring case. If the certificate carries a subject key
        /// identifier, that must also equal expectedKeyId. A certificate without that extension
        /// passes on its thumbprint alone.
        /// </summary>
        private static X509Certificate2 LoadDownloadedCertificate(String path, String expectedThumbprint, String expectedKeyId)
        {
            X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromCertFile(path));

            if (!String.Equals(certificate.Thumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException();

            X509SubjectKeyIdentifierExtension keyId = certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
            if (keyId != null && !String.Equals(keyId.SubjectKeyIdentifier, expectedKeyId, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException();

            return certificate;
        }
    }
}
