/*
 * Holds the main window's state: the page object shown, the commands bound to it and the licence
 * status line. The constructor publishes the instance in a static property, shows a new
 * HomeViewModel and then registers the Aspose licences from one shared licence text.
 * SetVersionStatus is called from outside to turn a LicenseApi.ToolVersion into a status text and
 * its brush, which reach the view through change notifications.
 */
using PstSplit.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace PstSplit
{
    namespace ViewModels
    {
        public class MainViewModel : ViewModelBase
        {
        /// <summary>
        /// Reassigned by every constructor run, so it points at the most recently built view model.
        /// </summary>
        public static MainViewModel Instance { get; private set; }

        private object _currentView;
        private int _currentIndex; 
        private List<object> _pages; 

        public HomeViewModel HomePage { get; private set; }
        public ViewPageViewModel ViewPage { get; set; }

        public RelayCommand NavigateCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public RelayCommand BackCommand { get; set; }
        public RelayCommand AboutCommand { get; set; }


        public object CurrentView
        {
            get => _currentView;
            // Raises the change notification on every assignment, even when the same page object
            // is set again.
            set { _currentView = value; OnPropertyChanged(nameof(CurrentView)); }
        }

       
        private void About(object parameter)
        {
            // Owner keeps the dialog tied to the main window, and ShowDialog blocks until the user
            // closes it.
            var aboutWindow = new PstSplit.Views.aboutus
            {
                Owner = Application.Current.MainWindow,
                ShowInTaskbar = false
            };

            aboutWindow.ShowDialog();
        }


        public MainViewModel()
        {
            Instance = this;

            HomePage = new HomeViewModel();
            _currentIndex = 0;
            CurrentView = HomePage;
            AboutCommand = new RelayCommand(About);
            // Runs last, so a licence failure cannot stop the home page or the About command from
            // being set up.
            setAsposeLic();
        }
        private void setAsposeLic()
        {
            // Each product's License reads its own MemoryStream built over the same UTF-8 licence
            // text. The first SetLicense that throws skips every later one, only the exception
            // message is logged, and the constructor goes on normally.
            try
            {

                var license = new Aspose.Email.License();

                var asposeLicense = Lib.AsposeLicense.Get();

                var licenseStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(asposeLicense));

                license.SetLicense(licenseStream);


                using (var mstream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(asposeLicense)))
                {
                    var asposelicense = new Aspose.Email.License();
                    asposelicense.SetLicense(mstream);
                }

                using (var mstream_1 = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(asposeLicense)))
                {
                    var asposelicense_1 = new Aspose.Pdf.License();
                    asposelicense_1.SetLicense(mstream_1);
                }

                using (var mstream_2 = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(asposeLicense)))
                {
                    var asposelicense_2 = new Aspose.Cells.License();
                    asposelicense_2.SetLicense(mstream_2);
                }

            }

            catch (Exception ex)
            {
                PstSplit.loggers.CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        private string _versionStatusText;
        private Brush _versionStatusBrush;
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        public Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        /// <summary>
        /// Only Professional and Expired get their own text; every other value falls to the demo
        /// case, so DEMO, Trial or Full all show "You are using Demo Version." in red.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            if (toolVersion == LicenseApi.ToolVersion.Professional)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = Brushes.Green;
            }
            else if (toolVersion == LicenseApi.ToolVersion.Expired)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = Brushes.Blue;
            }
            else
            {
                VersionStatusText = "You are using Demo Version.";
                VersionStatusBrush = Brushes.Red;
            }
        }

        }
    }
}
