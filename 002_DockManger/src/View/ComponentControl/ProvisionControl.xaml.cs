using DockManger.Model;
using DockManger.Mvvm;
using DockManger.Mvvm.Message;
using DockManger.Utilitys;
using DockManger.Utility;
using DockManger.ViewModel;
using Microsoft.VisualBasic;
using System.Security.Policy;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;

using DockManger.Mvvm.ViewModel;
using System.Media;
namespace DockManger.View.ComponentControl
{
    /// <summary>
    /// ProvisionControl.xaml 的交互逻辑
    /// </summary>
    public partial class ProvisionControl : UserControl
    {
        public ProvisionControl()
        {
            InitializeComponent();
        }
        #region =====列表Item鼠标事件点击UserControl===========
        /// <summary>
        /// 鼠标点击 获取焦点事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrameworkElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Runs on PreviewMouseDown and leaves e.Handled unset, so the click still reaches the
            // item. Senders that are not focusable, like the template TextBlocks, are skipped.
            if (fe.Focusable)
            {
                fe.Focus();
            }
        }
        #endregion

        /// <summary>
        /// ComboBox的Item选择后同比变化触发的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // tbfocus is a TextBlock marked Focusable in the XAML. Without that flag Focus() would
            // do nothing and focus would stay on the ComboBox.
            tbfocus.Focus();//获取焦点的控件
        }
    }
}
