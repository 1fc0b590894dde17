/*
 * Turns a dock detection record into display strings for the pages. TransfromToDockInfo copies the
 * dock name and the power values, and copies the serial and firmware fields only when a dock
 * device is present. Every value passes through Text, so a null, empty or blank value shows as
 * "--".
 */
namespace DockManger.Model
{
    /// <summary>
    /// The attached dock's details as the pages show them; "--" where nothing is known.
    /// </summary>
    internal class DockInfoModel : ModelBase
    {
        public string DeviceModel { get; set; } = "--";
        public string SerialNumber { get; set; } = "--";
        public string AdaptorPower { get; set; } = "--";
        public string DeliveryPower { get; set; } = "--";
        public string CurrentVersion { get; set; } = "--";
        public string NewestVersion { get; set; } = "--";
        public string ReleaseDate { get; set; } = "--";

        public static DockInfoModel TransfromToDockInfo(DockDeviceInDockDetection dock)
        {
            var model = new DockInfoModel();
            model.DeviceModel = Text(dock.dockDeviceName);
            model.AdaptorPower = Text(dock.adapterPower);
            model.DeliveryPower = Text(dock.deliveryPower);
            // Without dockDevice, the serial, version and release-date fields keep their "--"
            // defaults.
            if (dock.dockDevice != null)
            {
                model.SerialNumber = Text(dock.dockDevice.SerialNumber);
                model.CurrentVersion = Text(dock.dockDevice.FWVersion);
                model.NewestVersion = Text(dock.dockDevice.AvailableFWVersion);
                model.ReleaseDate = Text(dock.dockDevice.AvailableFWReleaseDate);
            }
            return model;
        }

        /// <summary>
        /// For example, "   " becomes "--", while "1.2" stays "1.2".
        /// </summary>
        private static string Text(string value) => string.IsNullOrWhiteSpace(value) ? "--" : value;
    }
}
