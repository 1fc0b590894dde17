namespace DockManger.Model
{
    /// <summary>
    /// The network settings read from a config file, for the provisioning page.
    /// </summary>
    internal class NetworkConfigModel : ModelBase
    {
        public NetConfig NetConfig { get; private set; }

        public void SetNetConfig(NetConfig config)
        {
            NetConfig = config;
            OnPropertyChanged(string.Empty);
        }
    }
}
