namespace edu.fensania.cyvetia.auth
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("edu.fensania.cyvetia.auth.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string Application_Active_Directory_Attribute_Common_Name
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Common_Name", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Department
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Department", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Display_Name
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Display_Name", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Distinguished_Name
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Distinguished_Name", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Mail
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Mail", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Member
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Member", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Member_Of
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Member_Of", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Object_Class
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Object_Class", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_SAM_Account_Name
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_SAM_Account_Name", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_Title
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_Title", resourceCulture); }
        }

        internal static string Application_Active_Directory_Attribute_User_Principal_Name
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Attribute_User_Principal_Name", resourceCulture); }
        }

        internal static string Application_Active_Directory_Schema_Class_Name_Group
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Schema_Class_Name_Group", resourceCulture); }
        }

        internal static string Application_Active_Directory_Schema_Class_Name_User
        {
            get { return ResourceManager.GetString("Application_Active_Directory_Schema_Class_Name_User", resourceCulture); }
        }

        internal static string Application_Authentication_Method_Type_Name_AD
        {
            get { return ResourceManager.GetString("Application_Authentication_Method_Type_Name_AD", resourceCulture); }
        }

        internal static string Application_Authentication_Method_Type_Name_CAS
        {
            get { return ResourceManager.GetString("Application_Authentication_Method_Type_Name_CAS", resourceCulture); }
        }

        internal static string Application_Authentication_Method_Type_Name_FBA
        {
            get { return ResourceManager.GetString("Application_Authentication_Method_Type_Name_FBA", resourceCulture); }
        }

        internal static string Application_Authorization_Method_Type_Name_FBA
        {
            get { return ResourceManager.GetString("Application_Authorization_Method_Type_Name_FBA", resourceCulture); }
        }

        internal static string Application_Command_Name_Authentication_Method_Selection_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Authentication_Method_Selection_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Cancel_Login_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Cancel_Login_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Cancel_Registration_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Cancel_Registration_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Create_User_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Create_User_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Login_Help_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Login_Help_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Login_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Login_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Password_Recovery_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Password_Recovery_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Registration_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Registration_Request", resourceCulture); }
        }

        internal static string Application_Command_Name_Return_To_Site_Request
        {
            get { return ResourceManager.GetString("Application_Command_Name_Return_To_Site_Request", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Active_Directory_Bind_Path
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Class_Type_Name
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Class_Type_Name", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Display_Name
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Display_Name", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Domain_Name
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Domain_Name", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_ID
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_ID", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Login_Help_Content
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Login_Help_Content", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Membership_Provider_Name
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Membership_Provider_Name", resourceCulture); }
        }

        internal static string Application_Config_Property_Name_Role_Manager_Provider_Name
        {
            get { return ResourceManager.GetString("Application_Config_Property_Name_Role_Manager_Provider_Name", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Application_Group_Identifier
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Application_Group_Identifier", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Application_Group_Name
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Application_Group_Name", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Application_Name
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Application_Name", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Application_Role_Identifier
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Application_Role_Identifier", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Login_Help_Content
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Login_Help_Content", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Method_Class_Type
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Method_Class_Type", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Method_Display_Name
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Method_Display_Name", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Method_ID
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Method_ID", resourceCulture); }
        }

        internal static string Application_Default_Authentication_Method_Membership_Provider
        {
            get { return ResourceManager.GetString("Application_Default_Authentication_Method_Membership_Provider", resourceCulture); }
        }

        internal static string Application_Default_Authorization_Method_Class_Type
        {
            get { return ResourceManager.GetString("Application_Default_Authorization_Method_Class_Type", resourceCulture); }
        }

        internal static string Application_Default_Authorization_Method_ID
        {
            get { return ResourceManager.GetString("Application_Default_Authorization_Method_ID", resourceCulture); }
        }

        internal static string Application_Default_Authorization_Method_Role_Provider
        {
            get { return ResourceManager.GetString("Application_Default_Authorization_Method_Role_Provider", resourceCulture); }
        }

        internal static string Application_Role_Name_Admins
        {
            get { return ResourceManager.GetString("Application_Role_Name_Admins", resourceCulture); }
        }

        internal static string Application_Role_Name_Visitors
        {
            get { return ResourceManager.GetString("Application_Role_Name_Visitors", resourceCulture); }
        }

        internal static string Application_Type_Name_AspNet
        {
            get { return ResourceManager.GetString("Application_Type_Name_AspNet", resourceCulture); }
        }

        internal static string Application_Type_Name_SharePoint
        {
            get { return ResourceManager.GetString("Application_Type_Name_SharePoint", resourceCulture); }
        }

        internal static string Cache_Authenticate_Collection_Key
        {
            get { return ResourceManager.GetString("Cache_Authenticate_Collection_Key", resourceCulture); }
        }

        internal static string Cache_Authorize_Collection_Key
        {
            get { return ResourceManager.GetString("Cache_Authorize_Collection_Key", resourceCulture); }
        }

        internal static string Configuration_Name_Application_Auth_Config_File_Path_And_Name
        {
            get { return ResourceManager.GetString("Configuration_Name_Application_Auth_Config_File_Path_And_Name", resourceCulture); }
        }

        internal static string Configuration_Name_Application_Email_Sender_Address
        {
            get { return ResourceManager.GetString("Configuration_Name_Application_Email_Sender_Address", resourceCulture); }
        }

        internal static string Configuration_Name_Application_Enable_User_Processing
        {
            get { return ResourceManager.GetString("Configuration_Name_Application_Enable_User_Processing", resourceCulture); }
        }

        internal static string Configuration_Name_Application_Type
        {
            get { return ResourceManager.GetString("Configuration_Name_Application_Type", resourceCulture); }
        }

        internal static string Configuration_Name_CAS_Server_Name
        {
            get { return ResourceManager.GetString("Configuration_Name_CAS_Server_Name", resourceCulture); }
        }

        internal static string Configuration_Name_Domain_Authorization_Role_Provider
        {
            get { return ResourceManager.GetString("Configuration_Name_Domain_Authorization_Role_Provider", resourceCulture); }
        }

        internal static string Configuration_Name_FBA_Login_Failed_Attempt_Limit
        {
            get { return ResourceManager.GetString("Configuration_Name_FBA_Login_Failed_Attempt_Limit", resourceCulture); }
        }

        internal static string Configuration_Name_FBA_Membership_User_Default_Email_Address_Domain
        {
            get { return ResourceManager.GetString("Configuration_Name_FBA_Membership_User_Default_Email_Address_Domain", resourceCulture); }
        }

        internal static string Configuration_Name_FBA_Role_Names
        {
            get { return ResourceManager.GetString("Configuration_Name_FBA_Role_Names", resourceCulture); }
        }

        internal static string Configuration_Name_Password_Recovery_Email_Subject
        {
            get { return ResourceManager.GetString("Configuration_Name_Password_Recovery_Email_Subject", resourceCulture); }
        }

        internal static string Configuration_Name_Secure_Port
        {
            get { return ResourceManager.GetString("Configuration_Name_Secure_Port", resourceCulture); }
        }

        internal static string Session_Variable_Name_Current_Application_Command
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Current_Application_Command", resourceCulture); }
        }

        internal static string Session_Variable_Name_Current_Authenticated_User
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Current_Authenticated_User", resourceCulture); }
        }

        internal static string Session_Variable_Name_Current_Authentication_Method_ID
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Current_Authentication_Method_ID", resourceCulture); }
        }

        internal static string Session_Variable_Name_Last_Authentication_Method_ID
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Last_Authentication_Method_ID", resourceCulture); }
        }

        internal static string Session_Variable_Name_Login_Error_Count
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Login_Error_Count", resourceCulture); }
        }

        internal static string Session_Variable_Name_Original_Request_Query_String
        {
            get { return ResourceManager.GetString("Session_Variable_Name_Original_Request_Query_String", resourceCulture); }
        }
    }
}
