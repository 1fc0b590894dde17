/*
 * Supplies the fixed display text for the program's labels, buttons, menu entries and connection
 * or provisioning error messages. LanguageBase declares each text as an abstract read-only
 * property, and Language1033 overrides every one of them with an English literal. Code holding a
 * LanguageBase reference gets the strings of whichever subclass it was given, so another set of
 * texts means another subclass overriding the same properties.
 */
namespace DockManger.DealHelper {
    /// <summary>
    /// Each property is get-only and abstract, so a concrete subclass must override all of them or
    /// it will not compile; adding a property here forces every subclass to supply its text.
    /// </summary>
    abstract class LanguageBase {
        public abstract string LB_About_Text { get; }
        public abstract string LB_Firmware_Text { get; }
        public abstract string LB_Provisioning_Text { get; }
        public abstract string Lb_ExitMenuText { get; }
        public abstract string LB_INFO_Device_Model { get; }
        public abstract string LB_INFO_Serial_Number { get; }
        public abstract string LB_INFO_Adaptor_Power { get; }
        public abstract string LB_INFO_Delivery_Power { get; }
        public abstract string LB_INFO_Dock_Power_Usage { get; }
        public abstract string LB_VER_Release_Date { get; }
        public abstract string LB_VER_Newest_Version { get; }
        public abstract string LB_VER_Current_Version { get; }
        public abstract string Btn_Update_Firmware { get; }
        public abstract string Lb_Update_History_Details { get; }
        public abstract string Add_Config_File { get; }
        public abstract string Btn_Generate_Config_File { get; }
        public abstract string Btn_Configure { get; }
        public abstract string Lb_Network_Configuration { get; }
        public abstract string Lb_Provide_Log_Info { get; }
        public abstract string Lb_Internet_Connecting_Error_00 { get; }
        public abstract string Lb_Internet_Connecting_Error_01 { get; }
        public abstract string Lb_Internet_Connecting_Error_02 { get; }
        public abstract string Lb_Fail_Access_Internet { get; }
        public abstract string Fail_Connect_Cloud_Server { get; }
        public abstract string Lb_Device_Registering_Timeout { get; }
        public abstract string Lb_Provisioning_Timeout { get; }
        public abstract string Lb_Provisioning_Failed { get; }
        public abstract string Lb_Device_Registering_Failed { get; }
    }

    /// <summary>
    /// Every property is an expression-bodied override returning a string literal, so each read
    /// yields the same text and nothing is looked up at run time.
    /// </summary>
    class Language1033 : LanguageBase {
        public override string LB_About_Text => "About";

        public override string LB_Firmware_Text => "Firmware Updates";

        public override string LB_Provisioning_Text => "Provisioning";

        public override string Lb_ExitMenuText => "Exit";

        public override string LB_INFO_Device_Model => "Device Model:";

        public override string LB_INFO_Serial_Number => "Serial Number:";

        public override string LB_INFO_Adaptor_Power => "Adaptor Power:";

        public override string LB_INFO_Delivery_Power => "Delivery Power:";

        public override string LB_INFO_Dock_Power_Usage => "Dock Power Usage:";

        public override string LB_VER_Release_Date => "Release Date:";

        public override string LB_VER_Newest_Version => "Newest Version:";

        public override string LB_VER_Current_Version => "Current Version:";

        public override string Btn_Update_Firmware => "Update";

        public override string Lb_Update_History_Details => "Update History Details";

        public override string Add_Config_File => "Add Config File";

        public override string Btn_Generate_Config_File => "Generate Config File";

        public override string Btn_Configure => "Configure";

        public override string Lb_Network_Configuration => "Network Configuration";

        /// <summary>
        /// Unlike the other error texts, this one starts in lowercase and carries no surrounding
        /// quotation marks.
        /// </summary>
        public override string Lb_Internet_Connecting_Error_00 => "internet connecting timeout.";

        public override string Lb_Provide_Log_Info => "If your organization does not have a supported network type, please create one to enable Smart Docks to connect.";

        /// <summary>
        /// From here on the literals open and close with escaped double quotes, so the quotation
        /// marks are part of the returned text; the 120s in some of them is wording only, and no
        /// timer is involved here.
        /// </summary>
        public override string Lb_Internet_Connecting_Error_01 => "\"Internet Connecting-Fail by not find Wi-Fi SSlD with 120s timeout.\"";

        public override string Lb_Internet_Connecting_Error_02 => "\"Internet Connecting-Fail by Wi-Fi password or CA fail.\"";

        public override string Lb_Fail_Access_Internet => "\"Connecting to Cloud- Fail by not able to access Internet with120s timeout (Wi-Fi or LAN offline).\"";

        public override string Fail_Connect_Cloud_Server => "\"Connecting to Cloud- Fail by not able to connect cloud with120s timeout (Possible Server Down).\"";

        public override string Lb_Device_Registering_Timeout => "\"device registering timeout!\"";

        public override string Lb_Provisioning_Failed => "\"provisioning failed!\"";

        public override string Lb_Provisioning_Timeout => "\"device provisioning timeout!\"";

        /// <summary>
        /// The longest message; it tells the user to delete the device from its original
        /// organization before it can be registered elsewhere.
        /// </summary>
        public override string Lb_Device_Registering_Failed => "\"Device registration failed because it has already been registered with another organization. You need to delete the device from the original organization.\"";
    }

}
