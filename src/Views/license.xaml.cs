/*
 * Activation window: the user either enters a key for online activation or picks a license file
 * for offline activation, and the chosen path goes through a LicenseController built from the
 * tool's ID and name. On success, the shared MainViewModel is switched to the full version and the
 * main window refreshes its license display before this window closes. The window can also write a
 * license request file at lifetime pricing, to be sent for manual activation. Two radio buttons
 * toggle which inputs are editable.
 */
using LicenseApi;
using Microsoft.Win32;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for license.xaml
    /// </summary>
    public partial class license : Window
    {
        public license()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Input problems show a notice and return, leaving the window open for a retry; any
        /// exception from the controller is shown as an error message instead of escaping the
        /// click.
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isActivated = false;
                string sLicenseResponse = string.Empty;

                LicenseController controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                // IsChecked is a nullable bool, so comparing it with true treats an unset state as
                // offline.
                if (radiobuttonOnline.IsChecked == true)
                {
                    string licenseKey = tbLicenseKey.Text.Trim();
                    if (string.IsNullOrWhiteSpace(licenseKey))
                    {
                        MessageBox.Show("Please enter a license key.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    isActivated = controller.ActivateLicenseByKey(licenseKey, CToolDetails.ModuleId, out sLicenseResponse);
                }
                else
                {
                    string licenseFilePath = LicenseFilePathTextBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(licenseFilePath) || !File.Exists(licenseFilePath))
                    {
                        MessageBox.Show("Please select a valid license file.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    isActivated = controller.ActivateLicense(licenseFilePath, out sLicenseResponse);
                }
                // When the controller gives no response text, a generic failure message is shown
                // instead.
                if (!isActivated)
                {
                    MessageBox.Show(string.IsNullOrWhiteSpace(sLicenseResponse) ? "License activation failed." : sLicenseResponse, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show("License activated successfully", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);

                // Both updates are guarded: if the view model singleton is null or the main window
                // is of another type, that step is skipped.
                if (MainViewModel.Instance != null)
                {
                    MainViewModel.Instance.SetVersionStatus(ToolVersion.Full);
                }

                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.RefreshLicenseStatus();
                }

                // Closing only after the status updates keeps the window open on every failure
                // path.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // The filter lists .lic files first, with an All Files fallback.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                LicenseFilePathTextBox.Text = openFileDialog.FileName;
            }
        }

        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            // Any failure here is caught and no message is shown.
            try
            {
                LicenseController controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                // One request entry for this tool's module at lifetime pricing; the controller
                // returns the name of the file it generated, which the user is told to send to
                // support.
                SubscriptionRequestModel subscriptionRequestModel = new SubscriptionRequestModel()
                {
                    ModuleIndex = CToolDetails.ModuleId,
                    ModelName = CToolDetails.ModuleName,
                    pricingType = PricingType.Lifetime
                };
                List<SubscriptionRequestModel> requestDataModels = new List<SubscriptionRequestModel>();
                requestDataModels.Add(subscriptionRequestModel);
                var fileName = controller.GenerateCustomLicenceRequest(requestDataModels);
                MessageBox.Show("Please share this file wihe our support team: " + fileName, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
               
            }
        }

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOffline.IsChecked == true)
            {
                // The null checks cover Checked firing while InitializeComponent is still building
                // the controls, before later fields are assigned.
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = true;

                // The path box stays read-only in both modes, so a path can only get in through
                // Browse.
                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;

                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {
                // Online mode makes the key box editable and disables browsing.
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = false;

                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;

                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}
