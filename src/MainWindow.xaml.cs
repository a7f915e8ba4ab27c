/*
 * Drives the main window's licensing and link controls. On construction, and again after each
 * activation dialog closes, it asks a fresh LicenseController for the status, shows or hides the
 * activate and buy buttons, and pushes the version to the shared MainViewModel instance. Link
 * buttons open CToolDetails URLs through the shell, one handler writes a license request file, and
 * closing the window asks for confirmation first.
 */
using LicenseApi;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;
using PstSplit.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PstSplit;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = CToolDetails.ToolTile;
        // Runs after InitializeComponent, so btnActivate and btnBuynow already exist when their
        // visibility is set.
        RefreshLicenseStatus();
    }
    public void RefreshLicenseStatus()
    {
        // Initialize License Controller
        var objLicense = new LicenseController(
            CToolDetails.ToolId,
            CToolDetails.ToolName
        );

        // 1️⃣ Check status with the long period
        var secureStatus = objLicense.GetLicenceStatus(150000);

        // This first result only hides the buttons and never sets the view model status. The
        // second query below still decides the version, and it makes the buttons visible again if
        // it returns Trial or anything other than Full.
        if (secureStatus == ToolVersion.Full)
        {
            btnActivate.Visibility = Visibility.Collapsed;
            btnBuynow.Visibility = Visibility.Collapsed;
        }

        // 2️⃣ Check status with the short period
        var licenceStatus = objLicense.GetLicenceStatus(15);

        if (licenceStatus == ToolVersion.Full)
        {
            btnActivate.Visibility = Visibility.Collapsed;
            btnBuynow.Visibility = Visibility.Collapsed;
            MainViewModel.Instance.SetVersionStatus(ToolVersion.Full);
            return;
        }

        if (licenceStatus == ToolVersion.Trial)
        {
            btnActivate.Visibility = Visibility.Visible;
            btnBuynow.Visibility = Visibility.Visible;
            MainViewModel.Instance.SetVersionStatus(ToolVersion.Trial);
            return;
        }

        // 3️⃣ Default Fallback → Free Version
        btnActivate.Visibility = Visibility.Visible;
        btnBuynow.Visibility = Visibility.Visible;
        MainViewModel.Instance.SetVersionStatus(ToolVersion.Free);
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        HelpPopup.IsOpen = true;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        var url = CToolDetails.BuyNowLink;

        // UseShellExecute true hands the URL to the shell, which opens it with the default
        // handler; with it false, Process.Start would try to run the URL as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
    {
        var url = CToolDetails.ContactLink;

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void HowtoWork_Click(object sender, RoutedEventArgs e)
    {
        var url = CToolDetails.HomeMainLink;

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Builds a one-item yearly subscription list for this module and asks the controller to write
    /// a request file. The returned path is shown so the user can pass the file to support.
    /// </summary>
    private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
    {
        var objLicense = new LicenseController(
        CToolDetails.ToolId,
        CToolDetails.ToolName
    );

        // Create a single instance for your tool
        var subscriptionRequest = new SubscriptionRequestModel
        {
            ModuleIndex = CToolDetails.ModuleId,
            // Module index for your tool
            ModelName = CToolDetails.ModuleName, // Friendly module name
            pricingType = PricingType.yearly
        };

        // Add it to a list (API expects a list, even if only one tool)
        var subscriptionList = new List<SubscriptionRequestModel> { subscriptionRequest };

        // Generate the license request file
        var requestFilePath = objLicense.GenerateCustomLicenceRequest(subscriptionList);

        // Show message to share with support
        MessageBox.Show(
            "Please share this file with our customer support. \n" + requestFilePath,
            CToolDetails.ToolTile,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void btnActivate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ShowDialog blocks until the dialog closes, and only then is the status recomputed,
            // so an activation made in the dialog updates the buttons and version at once.
            license Obj_license = new license { Owner = this };
            Obj_license.ShowDialog();
            RefreshLicenseStatus();
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Runs the same dialog-then-refresh sequence as btnActivate_Click.
    /// </summary>
    private void btnActive_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            license Obj_license = new license { Owner = this };
            Obj_license.ShowDialog();
            RefreshLicenseStatus();

        }
        catch (Exception)
        {
        }
    }
    private void btnbuy_Click(object sender, RoutedEventArgs e)
    {
        var url = CToolDetails.BuyNowLink;

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void MainWindow1_Closing(object? sender, CancelEventArgs e)
    {
        try
        {
            MessageBoxResult result = MessageBox.Show("Are you sure you want to exit from the Application?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Only an explicit No cancels the close; Yes, or a failure while showing the box, lets
            // the window close.
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
        catch (Exception)
        {
        }
    }
}
