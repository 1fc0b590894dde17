namespace DockManger.Model
{
    /// <summary>
    /// Named by UpdateFirmwareVersionControl's "using static"; it holds nothing the window uses.
    /// </summary>
    internal static class DataSave
    {
    }
}
