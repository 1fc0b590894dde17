/*
 * Exposes localized UI strings as a bindable object. The helper is itself a LanguageBase, and each
 * of its string properties forwards to a concrete LanguageBase subclass chosen by a numeric
 * language ID. SetDefaultLanguage must run first: it builds the supported-ID list, picks the ID
 * from the user's UI language and sets culture defaults. GetLanguage then lazily creates the
 * subclass named "Language" plus that ID by reflection and publishes the shared instance under the
 * "Language" application resource for bindings. ReSetUserDefaultUILanguage re-reads the user
 * setting, swaps the subclass and raises change notifications for every property, so bound text
 * updates without a restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace DockManger.DealHelper
{
    /// <summary>
    /// Its overrides hold no text themselves. Each one reads the current language object, so the
    /// same property returns different strings once that object is replaced.
    /// </summary>
    class LanguageHelper : LanguageBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Supported language IDs. This stays null until SetDefaultLanguage runs, and
        /// ReSetUserDefaultUILanguage reads it without a null check, so calling that method first
        /// throws. Only 1033 is ever added, so both a match and the fallback end at 1033.
        /// </summary>
        static List<ushort> systemLanguageID;
        /// <summary>
        /// Holds 0 until SetDefaultLanguage assigns it, so a GetLanguage call made earlier would
        /// look up a type named "Language0".
        /// </summary>
        static ushort languageID;//默认language选择为英文
        static LanguageHelper _instance = new LanguageHelper();
        /// <summary>
        /// The current concrete string provider. It is null until GetLanguage first creates it and
        /// is replaced on every ReSetUserDefaultUILanguage call. It is read and written only
        /// through _instance.
        /// </summary>
        LanguageBase language;

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort GetUserDefaultUILanguage();
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort SetThreadUILanguage(ushort LangId);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort GetSystemDefaultLangID();
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort GetUserDefaultLangID();
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort GetThreadUILanguage();


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// FreshLanguage raises this once per property, so WPF bindings on the "Language" resource
        /// query the getters again.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region 语言版本改变关键点

        /// <summary>
        /// Example: with languageID 1033 this returns LB_About_Text from a
        /// DockManger.DealHelper.Language1033 instance. Every property below follows the same
        /// pattern.
        /// </summary>
        public override string LB_About_Text
        {
            get { return GetLanguage().LB_About_Text; }
        }
        public override string LB_Firmware_Text
        {
            get { return GetLanguage().LB_Firmware_Text; }
        }
        public override string LB_Provisioning_Text
        {
            get { return GetLanguage().LB_Provisioning_Text; }
        }
        public override string Lb_ExitMenuText
        {
            get { return GetLanguage().Lb_ExitMenuText; }
        }
        public override string LB_INFO_Device_Model
        {
            get { return GetLanguage().LB_INFO_Device_Model; }
        }

        public override string LB_INFO_Serial_Number
        {
            get { return GetLanguage().LB_INFO_Serial_Number; }
        }

        public override string LB_INFO_Adaptor_Power
        {
            get { return GetLanguage().LB_INFO_Adaptor_Power; }
        }

        public override string LB_INFO_Delivery_Power
        {
            get { return GetLanguage().LB_INFO_Delivery_Power; }
        }

        public override string LB_INFO_Dock_Power_Usage
        {
            get { return GetLanguage().LB_INFO_Dock_Power_Usage; }
        }
        public override string LB_VER_Release_Date
        {
            get { return GetLanguage().LB_VER_Release_Date; }
        }

        public override string LB_VER_Newest_Version
        {
            get { return GetLanguage().LB_VER_Newest_Version; }
        }
        public override string LB_VER_Current_Version
        {
            get { return GetLanguage().LB_VER_Current_Version; }
        }
        public override string Btn_Update_Firmware
        {
            get { return GetLanguage().Btn_Update_Firmware; }
        }
        public override string Lb_Update_History_Details
        {
            get { return GetLanguage().Lb_Update_History_Details; }
        }
        public override string Add_Config_File
        {
            get { return GetLanguage().Add_Config_File; }
        }
        public override string Btn_Generate_Config_File
        {
            get { return GetLanguage().Btn_Generate_Config_File; }
        }
        public override string Btn_Configure
        {
            get { return GetLanguage().Btn_Configure; }
        }
        public override string Lb_Network_Configuration
        {
            get { return GetLanguage().Lb_Network_Configuration; }
        }
        public override string Lb_Provide_Log_Info
        {
            get { return GetLanguage().Lb_Provide_Log_Info; }
        }
        public override string Lb_Internet_Connecting_Error_00
        {
            get { return GetLanguage().Lb_Internet_Connecting_Error_00; }
        }
        public override string Lb_Internet_Connecting_Error_01
        {
            get { return GetLanguage().Lb_Internet_Connecting_Error_01; }
        }
        public override string Lb_Internet_Connecting_Error_02
        {
            get { return GetLanguage().Lb_Internet_Connecting_Error_02; }
        }
        public override string Lb_Fail_Access_Internet
        {
            get { return GetLanguage().Lb_Fail_Access_Internet; }
        }
        public override string Fail_Connect_Cloud_Server
        {
            get { return GetLanguage().Fail_Connect_Cloud_Server; }
        }
        public override string Lb_Device_Registering_Timeout
        {
            get { return GetLanguage().Lb_Device_Registering_Timeout; }
        }
        public override string Lb_Provisioning_Failed
        {
            get { return GetLanguage().Lb_Provisioning_Failed; }
        }
        public override string Lb_Provisioning_Timeout
        {
            get { return GetLanguage().Lb_Provisioning_Timeout; }
        }
        public override string Lb_Device_Registering_Failed
        {
            get { return GetLanguage().Lb_Device_Registering_Failed; }
        }
        #endregion

        public void FreshLanguage()
        {
            // GetProperties returns the public properties of the runtime type, including inherited
            // ones, so every label above is announced, not only those declared here.
            PropertyInfo[] propertys = this.GetType().GetProperties();
            foreach (PropertyInfo p in propertys)
            {
                OnPropertyChanged(p.Name);
            }
        }

        /// <summary>
        /// 先获取当前系统的默认UI语言，再进行判断当前系统的语言属于哪个语言列表
        /// </summary>
        public static void SetDefaultLanguage()
        {
            // The null check makes this setup run once. Later calls do nothing, even if the user's
            // language has since changed.
            if (systemLanguageID == null)
            {
                systemLanguageID = new List<ushort>();
                systemLanguageID.Add(1033);//英语-1033 US

                ushort defaultLanguageID = GetUserDefaultUILanguage();//GetUserDefaultUILanguage 与GetUserDefaultLangID区别在于UILanguage关系控制面板中选择的显示语言，Lang关系控制面板-区域选项卡中格式的设置。
                // Example: a user UI language of 1033 is kept, and any other ID falls back to the
                // first list entry, which is also 1033.
                if (systemLanguageID.Contains(defaultLanguageID))
                {
                    languageID = defaultLanguageID;
                }
                else
                {
                    languageID = systemLanguageID[0];
                }

                // Affects only the calling thread. Other threads keep their own UI language.
                SetThreadUILanguage(languageID);//设置线程语言，该线程内生效

                // Sets the default culture and UI culture for the application's threads to en-US
                // whatever ID was chosen, so number and date formats do not follow the system
                // setting.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");//其他语言，货币金额整数小数点，日期　等形式定义
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en-US");//语言
            }
        }


        /// <summary>
        /// 取得系统语言
        /// </summary>
        /// <returns></returns>
        public static LanguageBase GetLanguage()
        {
            if (_instance.language == null)
            {
                string proName = "Language" + languageID.ToString();
                // Type.GetType with only a namespace-qualified name searches the calling assembly
                // and the core library. If no class has this name, it returns null and
                // CreateInstance throws.
                Type pro = Type.GetType("DockManger.DealHelper." + proName);
                _instance.language = (LanguageBase)Activator.CreateInstance(pro);
                // This entry is stored only when the provider is first created.
                // ReSetUserDefaultUILanguage swaps the provider without touching it, so bindings
                // reach the new text through the _instance already stored here.
                Application.Current.Resources["Language"] = _instance; //赋给静态资源->实现动态效果
            }
            return _instance.language;
        }


        /// <summary>
        /// 重新设定语言以适应系统语言,实现语言实时切换,去除只能重启工具才可切换语言的bug
        /// </summary>
        public static void ReSetUserDefaultUILanguage()
        {
            ushort defaultLanguageID = GetUserDefaultUILanguage();//GetUserDefaultUILanguage 与GetUserDefaultLangID区别在于UILanguage关系控制面板中选择的显示语言，Lang关系控制面板-区域选项卡中格式的设置。
            // Repeats the selection made in SetDefaultLanguage but without its null guard, so
            // systemLanguageID must already exist.
            if (systemLanguageID.Contains(defaultLanguageID))
            {
                languageID = defaultLanguageID;
            }
            else
            {
                languageID = systemLanguageID[0];
            }
            string proName = "Language" + languageID.ToString();
            Type pro = Type.GetType("DockManger.DealHelper." + proName);
            // The provider is replaced every time, even when the ID has not changed, so each call
            // builds a new object.
            _instance.language = (LanguageBase)Activator.CreateInstance(pro);

            // Must follow the assignment above: the notifications make bindings call the getters,
            // which reach the new provider through GetLanguage.
            _instance.FreshLanguage();

            // Runs after the notifications and changes the UI language only for the calling
            // thread.
            SetThreadUILanguage(languageID);//设置线程语言，该线程内生效
        }
    }
}
