/*
 * Shows only the settings forms that fit the network connection type picked in cb_type. When the
 * selection changes, focus moves to tbfocus, FormsOf maps the chosen INTERNET_CONNECT_TYPE to an
 * array of form types, and each child of the forms panel is set Visible when its runtime type is
 * in that array and Collapsed otherwise. The forms are never created or removed here, only shown
 * or hidden, so every possible form must already be a child of forms. A mouse-down on a focusable
 * element also gives that element keyboard focus.
 */
using DockManger.Data;
using DockManger.Model;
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
            // Focus is only requested when Focusable is true; clicking an element that is not
            // focusable leaves focus unchanged.
            FrameworkElement fe = sender as FrameworkElement;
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
            tbfocus.Focus();//获取焦点的控件
            // When SelectedValue is null or not an INTERNET_CONNECT_TYPE, the pattern fails and
            // every form keeps its current visibility.
            if (cb_type.SelectedValue is INTERNET_CONNECT_TYPE type)
            {
                System.Type[] shown = FormsOf(type);
                foreach (UIElement form in forms.Children)
                {
                    // Matching is on the exact runtime type. For example,
                    // WPA3_ENTERPRISE_ONLY_PEAP shows Pro_WIFI_802_1X_Control and
                    // Pro_WPA2_ENTERPRISE_PEAP_Control and collapses the rest; the on-screen order
                    // follows forms.Children, not the array.
                    form.Visibility = System.Array.IndexOf(shown, form.GetType()) >= 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The forms of a network type: the enterprise (802.1X) types show the SSID and token of
        /// Pro_WIFI_802_1X_Control above their EAP method's form.
        /// </summary>
        private static System.Type[] FormsOf(INTERNET_CONNECT_TYPE type)
        {
            switch (type)
            {
                case INTERNET_CONNECT_TYPE.WPA2_OPEN:
                    return new[] { typeof(Pro_WPA2_OPEN_Control) };
                case INTERNET_CONNECT_TYPE.WPA2_PERSONAL:
                case INTERNET_CONNECT_TYPE.WPA3_PERSONAL:
                case INTERNET_CONNECT_TYPE.WPA2_3_MIXED_MODE:
                    return new[] { typeof(Pro_WPA2_3_MIXED_MODE_Control) };
                case INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_EAP_TLS:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_ONLY_TLS:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_192BIT_MODE_TLS:
                    return new[] { typeof(Pro_WIFI_802_1X_Control), typeof(Pro_WPA2_ENTERPRISE_EAP_TLS_Control) };
                case INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_PEAP:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_ONLY_PEAP:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_192BIT_MODE_PEAP:
                    return new[] { typeof(Pro_WIFI_802_1X_Control), typeof(Pro_WPA2_ENTERPRISE_PEAP_Control) };
                case INTERNET_CONNECT_TYPE.WPA2_ENTERPRISE_TTLS:
                case INTERNET_CONNECT_TYPE.WPA3_ENTERPRISE_ONLY_TTLS:
                    return new[] { typeof(Pro_WIFI_802_1X_Control), typeof(Pro_WPA2_ENTERPRISE_TTLS_Control) };
                // Every value without its own case, not only LAN, gets the Ethernet form alone.
                default: // LAN
                    return new[] { typeof(Pro_Ethernt_Control) };
            }
        }
    }
}
