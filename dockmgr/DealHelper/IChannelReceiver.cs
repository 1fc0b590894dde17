/*
 * Internal contract for classes that set up their message listeners in RegisterChannel.
 */
using DockManger.Mvvmlight;

namespace DockManger.DealHelper
{
    interface IChannelReceiver
    {
        /// <summary>
        /// 注册监听的方法.
        /// </summary>
        void RegisterChannel();
    }
}
