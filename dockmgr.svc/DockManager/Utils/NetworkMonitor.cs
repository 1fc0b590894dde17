/*
 * Polls a host with ping on a background task until one ping succeeds, then raises
 * NetworkStatusChanged with true and stops itself. StartMonitoring creates a fresh
 * CancellationTokenSource and launches the loop with its token. StopMonitoring clears the running
 * flag and cancels that source, which also ends a pending delay. The running flag is static, so
 * every instance of the class shares it.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DockManager.Utils
{
    public class NetworkMonitor
    {
        public static bool isRuning { get; private set; }
        private readonly TimeSpan _checkInterval;
        private CancellationTokenSource _cancellationTokenSource;
        public event EventHandler<bool> NetworkStatusChanged;

        public NetworkMonitor(TimeSpan checkInterval)
        {
            _checkInterval = checkInterval;
        }

        public void StartMonitoring()
        {
            // isRuning is set before the task starts, so a second call made before the loop runs
            // does not start another loop.
            if (!isRuning)
            {
                isRuning = true;
                Logger.InfoLogs("NetworkMonitor.StartMonitoring", "Start detecting network status");
                _cancellationTokenSource = new CancellationTokenSource();
                // The loop gets the token of the source created just above; a later start replaces
                // _cancellationTokenSource, so StopMonitoring cancels only the most recent one.
                Task.Run(() => MonitorNetworkAsync(_cancellationTokenSource.Token));
            }
        }

        public void StopMonitoring()
        {
            isRuning = false;
            _cancellationTokenSource?.Cancel();
            Logger.InfoLogs("NetworkMonitor.StopMonitoring", "Stop detecting network status");
        }

        private async Task MonitorNetworkAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                isRuning = true;
                // Each pass pings the default host with a 3000 ms timeout; failures fall through
                // to the delay and the loop tries again.
                if (await CheckNetworkWithPingAsync())
                {
                    Console.WriteLine($"[{DateTime.Now}] 网络连接成功！");
                    Logger.InfoLogs("NetworkMonitor.MonitorNetworkAsync", "Check if the network is functioning properly");
                    NetworkStatusChanged?.Invoke(this, true); // 触发事件
                    // After a success the loop cancels its own source through StopMonitoring and
                    // breaks, so subscribers get one true per start and this loop never raises
                    // false.
                    StopMonitoring();
                    break;
                }
                // Passing the token lets StopMonitoring end the wait early instead of after the
                // full interval.
                await Task.Delay(_checkInterval, cancellationToken);
            }
        }

        public async Task<bool> CheckNetworkWithPingAsync(string host = "evritra.com", int timeout = 3000)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(host, timeout);
                    // Only IPStatus.Success counts, so timeouts and unreachable replies give
                    // false; exceptions also give false, so callers never see a throw.
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
