/*
 * A WPF window for signing Remote Desktop (.rdp) files with a certificate from a Windows
 * certificate store. Files come in by drag-drop or a file dialog. The two store combo boxes pick a
 * store location and store name, and that pair fills the certificate list. When signing, the
 * certificate is found again by its "Subject : SerialNumber" text to get its thumbprint, and
 * rdpsign.exe is run once per listed file. The output of each run is read to count failures, which
 * decide the banner shown at the end.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;

namespace RDPSign
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the rdpsign.exe process that is running; btn_Sign_Click replaces it for each file
        /// and CleanUp resets it to null.
        /// </summary>
        private Process process;
        private StoreLocation storeLocation = StoreLocation.CurrentUser;
        private StoreName storeName;
        /// <summary>
        /// Counts the files whose signing failed. It grows across one signing run, is read to
        /// choose the banner, and is reset by CleanUp after that.
        /// </summary>
        private int failedCount;
        /// <summary>
        /// Holds only the paths from the most recent drop, including any that were not .rdp files.
        /// </summary>
        private string[] files;

        Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();
        /// <summary>
        /// Maps each signed file path to the raw output of rdpsign.exe. If a path is listed twice,
        /// the later run overwrites the earlier entry, and CleanUp empties the map at the end of
        /// each signing run.
        /// </summary>
        Dictionary<string, string> results = new Dictionary<string, string>();

        public MainWindow()
        {
            InitializeComponent();
            PrepareUI();
        }

        /// <summary>
        /// Runs once from the constructor, after InitializeComponent has created the named controls
        /// it uses.
        /// </summary>
        private void PrepareUI()
        {
            lst_Files.AllowDrop = true;
            stkpnl_Response.Visibility = System.Windows.Visibility.Collapsed;

            // Cert Store Locations
            CertStores();

            // Cert Stores
            SubCertStores();

            // Window Layout
            SizeToContent = System.Windows.SizeToContent.Manual;
        }

        /// <summary>
        /// Build Cert Store locations
        /// </summary>
        private void CertStores()
        {
            // Stores Locations
            cbx_CertStores.Items.Add(StoreLocation.CurrentUser);
            cbx_CertStores.Items.Add(StoreLocation.LocalMachine);
        }

        /// <summary>
        /// build Cert Store Sub-Locations
        /// </summary>
        private void SubCertStores()
        {
            // Clearing first lets this method be called again on every location change without
            // adding the store names twice.
            cbx_Sub_CertStores.Items.Clear();
            cbx_Sub_CertStores.Items.Add(StoreName.AddressBook);
            cbx_Sub_CertStores.Items.Add(StoreName.AuthRoot);
            cbx_Sub_CertStores.Items.Add(StoreName.CertificateAuthority);
            cbx_Sub_CertStores.Items.Add(StoreName.Disallowed);
            cbx_Sub_CertStores.Items.Add(StoreName.My);
            cbx_Sub_CertStores.Items.Add(StoreName.Root);
            cbx_Sub_CertStores.Items.Add(StoreName.TrustedPeople);
            cbx_Sub_CertStores.Items.Add(StoreName.TrustedPublisher);
        }

        #region Cert Stuff
        private void lst_Files_DragDrop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // A drop that is not a file list adds nothing.
                files = e.Data.GetData(System.Windows.DataFormats.FileDrop, false) as string[] ?? new string[0];

                foreach (var file in files)
                {
                    // Only the text after the last dot is compared, ignoring case, so
                    // "file.RDP" is taken and names without a dot are ignored.
                    if (file.Split('.').Last().Equals("rdp", StringComparison.OrdinalIgnoreCase))
                        lst_Files.Items.Add(file);
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Lists every certificate in the chosen store as "Subject : SerialNumber". Later handlers
        /// find the certificate again by comparing against this exact text, so the two formats must
        /// stay identical.
        /// </summary>
        private void PopulateCertificates(StoreName storeN, StoreLocation storeL)
        {
            cbx_Certificates.Items.Clear();

            X509Store store = new X509Store(storeN, storeL);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates)
                {
                    cbx_Certificates.Items.Add(cert.Subject + " : " + cert.SerialNumber);
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                store.Close();
            }
        }

        #region Methods

        /// <summary>
        /// The dialog filter only offers *.rdp files, so unlike a drop these names are added
        /// without an extension check.
        /// </summary>
        private void btn_Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog oDialog = new OpenFileDialog();
            oDialog.Filter = "RDP Files (*.rdp)|*.rdp";
            oDialog.Title = "Select the RDP files to sign";
            oDialog.Multiselect = true;

            if (oDialog.ShowDialog() == true)
            {
                foreach (var item in oDialog.FileNames)
                    lst_Files.Items.Add(item);
            }
        }

        private void btn_CertDetails_Click(object sender, RoutedEventArgs e)
        {
            if (cbx_Certificates.SelectedIndex == -1)
                return;

            // Cert Details Window: an open details window is reused, else a new one is made.
            CertDetails certWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is CertDetails) as CertDetails ?? new CertDetails();

            /*certificate*/
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // Every certificate whose text matches is passed to the same details window, so
                // when two certificates share a subject and serial, the last one is the one left
                // showing.
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject + " : " + cert.SerialNumber == cbx_Certificates.SelectedValue.ToString())
                    {
                        certWindow.PopulateCertDetails(cert);
                        certWindow.Show();
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                store.Close();
            }
        }

        private void btn_Sign_Click(object sender, RoutedEventArgs e)
        {
            // Cert selected?
            if (cbx_Certificates.SelectedIndex == -1)
            {
                System.Windows.MessageBox.Show("Please select a certicicate to sign against");
                return;
            }

            // Stays empty if no certificate in the store matches the selected text any longer; in
            // that case the empty value goes into the command line unchanged.
            string thumbprint = "";

            // Clear Rsults
            lst_Results.Items.Clear();

            // Get Certificate for Signing
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // With several matches, the thumbprint of the last one is kept.
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject + " : " + cert.SerialNumber == cbx_Certificates.SelectedValue.ToString())
                    {
                        thumbprint = cert.Thumbprint;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                store.Close();
            }

            // Files are signed one at a time, and the UI thread waits for each run. Each result
            // line is added in the same order as lst_Files.
            foreach (string file in lst_Files.Items)
            {
                try
                {
                    // The certificate is chosen by its SHA-1 thumbprint. The path is quoted so
                    // that paths with spaces stay a single argument, for example /sha1 AB12…
                    // "C:\My Files\a.rdp".
                    string sArgument = String.Format("/sha1 {0} \"{1}\"", thumbprint, file);
                    process = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.FileName = "rdpsign.exe";
                    startInfo.Arguments = sArgument;

                    process.StartInfo = startInfo;
                    process.Start();

                    // The output is read to the end before WaitForExit. Waiting first could block
                    // for good if the child fills the redirected output pipe.
                    string result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    process.Dispose();

                    // Success is decided only by this phrase in the output, spelled exactly as
                    // written here. The exit code is not read, so any other output counts as a
                    // failure.
                    if (result.Contains("succesfully signed"))
                    {
                        lst_Results.Items.Add("Success");
                    }
                    else
                    {
                        lst_Results.Items.Add("Failed");
                        failedCount++;
                    }

                    results[file] = result;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // The colour strings are #AARRGGBB values that ShowResponse parses.
            if (failedCount > 0)
                ShowResponse("Some files were not signed successfully", "#FFD43838");
            else
                ShowResponse("All RDP files have been successfully signed", "#FF60A0C5");

            // Cleanup
            CleanUp();

            store = null;

        }

        private void cbx_CertStores_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // User or Machine Selected
            storeLocation = (StoreLocation)cbx_CertStores.SelectedValue;
            // Clearing the certificates and store names means a store has to be picked again
            // before any certificate is listed for the new location.
            cbx_Certificates.Items.Clear();
            SubCertStores();
        }

        private void cbx_Sub_CertStores_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the store list in SubCertStores also raises this event with no selection,
            // and this check ignores that case.
            if (cbx_Sub_CertStores.SelectedIndex == -1)
                return;

            // storeLocation starts as CurrentUser until a location is picked, so a store chosen
            // first is opened there.
            storeName = (StoreName)cbx_Sub_CertStores.SelectedValue;

            PopulateCertificates(storeName, storeLocation);
        }

        /// <summary>
        /// ShowResponse
        /// </summary>
        /// <param name="result"></param>
        private void ShowResponse(string result, string colour)
        {
            // ColorConverter parses the hex string into a Color, which becomes the solid
            // background of the banner.
            Color color = (Color)ColorConverter.ConvertFromString(colour);

            lbl_ResponseText.Background = new SolidColorBrush(color);
            lbl_ResponseText.Content = result;
            stkpnl_Response.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Clear window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Clear_Click(object sender, RoutedEventArgs e)
        {
            lst_Files.Items.Clear();
            stkpnl_Response.Visibility = System.Windows.Visibility.Collapsed;
            lst_Results.Items.Clear();
        }

        private void CleanUp()
        {
            // Clean Up
            Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();
            process = null;
            results.Clear();
            // Resetting this here is what keeps one signing run's failures from carrying into the
            // next.
            failedCount = 0;

        }

        private void btn_Remove_Click(object sender, RoutedEventArgs e)
        {
            List<string> itemsToRemove = new List<string>();

            // The selected items are copied first because removing them from Items while
            // enumerating SelectedItems would change the collection during the loop.
            foreach (string item in lst_Files.SelectedItems)
            {
                itemsToRemove.Add(item);
            }

            foreach (string item in itemsToRemove)
            {
                lst_Files.Items.Remove(item);
            }
        }
        #endregion






        #endregion
    }
}
