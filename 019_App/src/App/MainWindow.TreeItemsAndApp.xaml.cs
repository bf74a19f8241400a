using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using jalnenex.serverdb.Models;
using Telerik.Licensing;
using Telerik.Windows.Controls;

namespace App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        internal delegate void ConnectionChangedHandler(bool value);
    }

    internal sealed class ManufacturerFilter : INotifyPropertyChanged
    {
        private string filterName;

        private List<ManufacturerItem> manufacturerItems;

        private int index;

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                if (value == index)
                {
                    return;
                }

                index = value;
                RaisePropertyChanged("Index");
            }
        }

        public string FilterName
        {
            get
            {
                return filterName;
            }
            set
            {
                if (value == filterName)
                {
                    return;
                }

                filterName = value;
                RaisePropertyChanged("FilterName");
            }
        }

        public List<ManufacturerItem> ManufacturerItems
        {
            get
            {
                return manufacturerItems;
            }
            set
            {
                if (object.Equals(value, manufacturerItems))
                {
                    return;
                }

                manufacturerItems = value;
                RaisePropertyChanged("ManufacturerItems");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ManufacturerFilter()
        {
            ManufacturerItems = new List<ManufacturerItem>();
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    internal sealed class DeviceItem : INotifyPropertyChanged
    {
        private DeviceTable deviceTableRow;

        public DeviceTable DeviceTableRow
        {
            get
            {
                return deviceTableRow;
            }
            set
            {
                if (object.Equals(value, deviceTableRow))
                {
                    return;
                }

                deviceTableRow = value;
                RaisePropertyChanged("DeviceTableRow");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    internal sealed class ManufacturerItem : INotifyPropertyChanged
    {
        private List<DeviceItem> manufacturerDeviceItems;
        private Manufacturer manufacturerRow;

        public List<DeviceItem> ManufacturerDeviceItems
        {
            get
            {
                return manufacturerDeviceItems;
            }
            set
            {
                if (object.Equals(value, manufacturerDeviceItems))
                {
                    return;
                }

                manufacturerDeviceItems = value;
                RaisePropertyChanged("ManufacturerDeviceItems");
            }
        }

        public Manufacturer ManufacturerRow
        {
            get
            {
                return manufacturerRow;
            }
            set
            {
                if (object.Equals(value, manufacturerRow))
                {
                    return;
                }

                manufacturerRow = value;
                RaisePropertyChanged("ManufacturerRow");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ManufacturerItem()
        {
            ManufacturerDeviceItems = new List<DeviceItem>();
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed class App2 : Application
    {
        private bool contentLoaded;

        public App2()
        {
            InitializeComponent();
            RegisterTelerikLicense();
            ApplyTheme();
            ConfigureAutomation();
            try
            {
                Z.EntityFramework.Extensions.LicenseManager.AddLicense("EFCore", "YOUR_EF_EXTENSIONS_LICENSE_KEY");
            }
            catch (Exception)
            {
            }
        }

        private void ApplyTheme()
        {
            global::jalnenex.master.Classes.ThemeHelper.EnsureApplicationExists();
            StyleManager.ApplicationTheme = new GreenTheme();
        }

        private void RegisterTelerikLicense()
        {
            if (!string.IsNullOrEmpty("YOUR_TELERIK_LICENSE_KEY"))
            {
                TelerikLicensing.Register("YOUR_TELERIK_LICENSE_KEY");
            }
        }

        private void ConfigureAutomation()
        {
            global::Telerik.Windows.Automation.Peers.AutomationManager.AutomationMode = default(global::Telerik.Windows.Automation.Peers.AutomationMode);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "8.0.30.0")]
        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }

            contentLoaded = true;
            base.StartupUri = new Uri("Application_/MainWindow.xaml", UriKind.Relative);
        }

        [STAThread]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "8.0.30.0")]
        public static void Main()
        {
            App2 app = new App2();
            app.InitializeComponent();
            app.Run();
        }
    }
}
