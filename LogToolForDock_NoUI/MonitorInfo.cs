/*
 * Holds the descriptive details of one monitor (brand, model, firmware version, connection type,
 * dock port, product code and serial number) as bindable properties. Each setter stores the value
 * and then raises PropertyChanged with the property's own name, so a bound view can refresh that
 * one field. Every new instance gets a running number from a counter shared by all instances.
 */
using System.Windows;
using System.ComponentModel;

namespace LogToolForDock_NoUI
{
    internal class MonitorInfo : INotifyPropertyChanged
    {
        #region Public 变量
        /// <summary>
        /// Shared by all instances and raised only by the constructor, so it counts every
        /// MonitorInfo created; nothing shown ever resets it.
        /// </summary>
        public static int iCount = 0;

        private int number;
        /// <summary>
        /// Running number handed out by the constructor; it can still be overwritten later like any
        /// other property.
        /// </summary>
        public int iNumber
        {
            get => number;
            set
            {
                number = value;
                // With no subscribers the event is null, and invoking it would throw a
                // NullReferenceException, so the notification is skipped.
                if (PropertyChanged != null)
                {
                    // Raised on every assignment, even when the new value equals the old one.
                    this.PropertyChanged(this, new PropertyChangedEventArgs("iNumber"));
                }
            }
        }

        private string brand;
        public string Brand
        {
            get => brand;
            set
            {
                brand = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Brand"));
                }
            }
        }

        private string model;
        public string Model
        {
            get => model;
            set
            {
                model = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Model"));
                }
            }
        }

        private string fwVersion;
        public string FWVersion
        {
            get => fwVersion;
            set
            {
                fwVersion = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("FWVersion"));
                }
            }
        }

        private string connectionType;
        public string ConnectionType
        {
            get => connectionType;
            set
            {
                connectionType = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ConnectionType"));
                }
            }
        }

        private string dockPort;
        public string DockPort
        {
            get => dockPort;
            set
            {
                dockPort = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("DockPort"));
                }
            }
        }

        private string productCode;
        public string ProductCode
        {
            get => productCode;
            set
            {
                productCode = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ProductCode"));
                }
            }
        }

        private string serialNumber;
        public string SerialNumber
        {
            get => serialNumber;
            set
            {
                serialNumber = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("SerialNumber"));
                }
            }
        }
        #endregion Public 变量

        #region Constructors
        public MonitorInfo()
        {
            // Pre-increment means the first instance gets 1, the second 2, and so on. No handler
            // can be attached yet during construction, so this assignment raises no event.
            this.iNumber = ++iCount;
        }

        #endregion Constructors

        #region Notify Windows Update

        /// <summary>
        /// Each setter passes its own property name as the argument, letting a listener tell which
        /// field changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Notify Windows Update
    }
}
