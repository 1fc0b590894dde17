using DockManger.Data;

namespace DockManger.ViewModel
{
    /// <summary>
    /// The firmware page's face while no dock is attached.
    /// </summary>
    internal class No_Device_ConnectedPageViewModel : PageBaseViewModel
    {
        public override PageEnumStatus PageStatus => PageEnumStatus.No_Device_Connected;
    }
}
