/*
 * Log levels by severity: DEBUG 0, NORMAL_OPERATION 1 and ERROR 2, with DEBUG as the default.
 */
namespace DockManger.DealHelper
{
    public enum logTypeEnum
    {
        /// <summary>
        /// 调试.
        /// </summary>
        DEBUG = 0,
        /// <summary>
        /// 正常操作.
        /// </summary>
        NORMAL_OPERATION = 1,
        /// <summary>
        /// 错误.
        /// </summary>
        ERROR = 2
    }
}
