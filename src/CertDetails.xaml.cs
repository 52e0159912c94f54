using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace RDPSign
{
    /// <summary>
    /// Interaction logic for CertDetails.xaml
    /// </summary>
    public partial class CertDetails : Window
    {
        public CertDetails()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills every field from the certificate, so an open window can be refilled for another one.
        /// </summary>
        /// <param name="cert"></param>
        public void PopulateCertDetails(X509Certificate2 cert)
        {
            txt_Subject.Text = cert.Subject;
            txt_Issuer.Text = cert.Issuer;
            txt_SerialNumber.Text = cert.SerialNumber;
            txt_Thumbprint.Text = cert.Thumbprint;
            txt_ValidFrom.Text = cert.NotBefore.ToString();
            txt_ValidTo.Text = cert.NotAfter.ToString();
        }
    }
}
