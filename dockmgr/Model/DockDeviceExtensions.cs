namespace DockManger.Model
{
    internal static class DockDeviceExtensions
    {
        /// <summary>
        /// The service reports a power it could not read as 0 W: show it as unknown.
        /// </summary>
        public static void CheckPower(this DockDeviceInDockDetection dock)
        {
            if (dock.adapterPower == "0W")
            {
                dock.adapterPower = null;
            }
            if (dock.deliveryPower == "0W")
            {
                dock.deliveryPower = null;
            }
        }
    }
}
