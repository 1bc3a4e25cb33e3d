// Stand-in for the CA registry web site, which these machines can't reach. It serves the .cer files of
// one folder on an HttpListener prefix: GET /CA/View?ogrn=N lists the key identifier and the download
// link of each certificate whose subject OGRN is N, GET /Shared/DownloadCert?thumbprint=T returns the
// certificate with that thumbprint, anything else is 404. Usage: Registry.exe FOLDER PREFIX
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace RegistryStub
{
    public class Registry : IDisposable
    {
        // DER encoding of the OID 1.2.643.100.1 (OGRN) as it stands in a name.
        static readonly byte[] OgrnOid = { 0x06, 0x05, 0x2A, 0x85, 0x03, 0x64, 0x01 };

        readonly String folder;
        readonly HttpListener listener = new HttpListener();

        public Registry(String folder, String prefix)
        {
            this.folder = folder;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(String[] args)
        {
            using (new Registry(args[0], args[1]))
            {
                Console.WriteLine("Serving " + args[0] + " at " + args[1] + "; press Enter to stop.");
                Console.ReadLine();
            }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                using (HttpListenerResponse response = context.Response)
                {
                    byte[] body = Answer(context.Request, response);
                    if (body == null)
                        response.StatusCode = 404;
                    else
                        response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            String ogrn = request.QueryString["ogrn"], thumbprint = request.QueryString["thumbprint"];
            StringBuilder page = new StringBuilder("<html><body>\n");
            foreach (String path in Directory.GetFiles(folder, "*.cer"))
            {
                X509Certificate2 certificate = new X509Certificate2(path);
                if (request.Url.AbsolutePath == "/Shared/DownloadCert" && String.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    response.ContentType = "application/pkix-cert";
                    return certificate.RawData;
                }
                X509SubjectKeyIdentifierExtension keyId = certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
                if (request.Url.AbsolutePath == "/CA/View" && ogrn != null && ogrn == SubjectOgrn(certificate) && keyId != null)
                    page.Append("<p>Идентификатор ключа: " + keyId.SubjectKeyIdentifier + "</p>\n<a href=\"/Shared/DownloadCert?thumbprint=" + certificate.Thumbprint + "\">Скачать сертификат</a>\n");
            }
            if (request.Url.AbsolutePath != "/CA/View")
                return null;
            response.ContentType = "text/html; charset=utf-8";
            return Encoding.UTF8.GetBytes(page.Append("</body></html>\n").ToString());
        }

        // The value that follows the OGRN attribute type in the subject name: a string tag, a short
        // length and that many ASCII digits.
        static String SubjectOgrn(X509Certificate2 certificate)
        {
            byte[] name = certificate.SubjectName.RawData;
            for (int i = 0; i + OgrnOid.Length + 2 <= name.Length; i++)
            {
                int j = 0;
                while (j < OgrnOid.Length && name[i + j] == OgrnOid[j])
                    j++;
                if (j == OgrnOid.Length)
                    return Encoding.ASCII.GetString(name, i + j + 2, name[i + j + 1]);
            }
            return null;
        }
    }
}
