/*
 * Authenticates a user against an ASP.NET membership provider and switches which login panels a
 * page shows. The constructor stores its settings in a sorted dictionary whose keys are strings
 * from the assembly's resource file, so every later lookup must use the same resource names.
 * Setting pageControls finds the page's controls by ID and builds the panel list. Each display
 * method hides the panels in that list before showing one, so pageControls must be set before any
 * display or authentication call. processAuthentication checks the typed credentials, fills the
 * user on success, and then passes this object to the authorization implementation whether or not
 * the check passed.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.DirectoryServices;
using System.Security.Policy;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Web.Security;
using System.Web;

namespace edu.fensania.cyvetia.auth
{
    class ADAuthenticate : IAuthenticate
    {
        private IAuthorize _authorizationImplementation;
        private ResourceManager rm;
        AuthFBAUtil authFBAUtil;
        /// <summary>
        /// Keys are resource-string values, so two resource entries that resolve to the same text
        /// would make the second Add throw an ArgumentException.
        /// </summary>
        public SortedDictionary<string, string> _configurationProperties;
        MembershipProvider currentMembershipProvider;
        MembershipUser currentMembershipUser;
        public AuthenticationApplicationCollection _authenticationApplicationCollection;

        public ADAuthenticate(string classTypeName, string activeDirectoryBindPath, string domainName, string membershipProviderName, string displayName, string id, IAuthorize authorizationImplementation, string loginHelpContent, AuthenticationApplicationCollection authenticationApplicationCollection)
        {
            authFBAUtil = new AuthFBAUtil();
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            // GetString returns null for an absent resource name, and SortedDictionary.Add rejects
            // a null key, so each resource name used below must exist.
            rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", asm);

            _configurationProperties = new SortedDictionary<string, string>();
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Class_Type_Name"), classTypeName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path"), activeDirectoryBindPath);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Domain_Name"), domainName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Membership_Provider_Name"), membershipProviderName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Display_Name"), displayName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_ID"), id);
            _authorizationImplementation = authorizationImplementation;
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Login_Help_Content"), loginHelpContent);
            _authenticationApplicationCollection = authenticationApplicationCollection;
        }

        public IAuthorize authorizationImplementation
        {
            get { return _authorizationImplementation; }
            set { _authorizationImplementation = value; }
        }

        private ControlCollection _pageControls;
        List<Panel> pagePanels;

        public ControlCollection pageControls
        {
            get { return _pageControls; }
            set
            {
                // Controls are resolved before the panel list is built, so the list holds the
                // panels found in this collection rather than ones from an earlier page.
                _pageControls = value;
                iterateWebControls(ref _pageControls);
                pagePanels = new List<Panel>();
                pagePanels.Add(LoginTypeSelectionPanel);
                pagePanels.Add(LoginFormPanel);
                pagePanels.Add(RegisterFormPanel);
                pagePanels.Add(LoginHelpPanel);
                pagePanels.Add(PasswordRecoveryPanel);
            }
        }

        private void iterateWebControls(ref ControlCollection controls)
        {
            // Each control is matched by type and ID; the results fill the private fields declared
            // at the end of the class.
            UserName = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "UserName");
            FailureText = (Label)authFBAUtil.findNestedControl(ref controls, typeof(Label), "FailureText");
            LoginTypeSelectionPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginTypeSelectionPanel");
            LoginFormPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginFormPanel");
            RegisterFormPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "RegisterFormPanel");
            LoginHelpPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginHelpPanel");
            PasswordRecoveryPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "PasswordRecoveryPanel");
            Password = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "Password");
            RegisterLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "RegisterLinkButton");
            LoginHelpLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "LoginHelpLinkButton");
            PasswordRecoveryLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "PasswordRecoveryLinkButton");
            LoginHelpContentLabel = (Label)authFBAUtil.findNestedControl(ref controls, typeof(Label), "LoginHelpContentLabel");
        }

        public SortedDictionary<string, string> configurationProperties
        {
            get { return _configurationProperties; }
            set { _configurationProperties = value; }
        }

        public AuthenticationApplicationCollection authenticationApplicationCollection
        {
            get { return _authenticationApplicationCollection; }
            set { _authenticationApplicationCollection = value; }
        }

        public bool createUser()
        {
            return false;
        }

        public void displayRegistration()
        {
            return;
        }

        public void displayLoginHelp()
        {
            // Every panel is hidden first, so the help panel ends up as the only visible one.
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }
            // The help text is the loginHelpContent value given to the constructor.
            LoginHelpContentLabel.Text = configurationProperties[rm.GetString("Application_Config_Property_Name_Login_Help_Content")];
            LoginHelpPanel.Visible = true;
            FailureText.Text = "";
            FailureText.Visible = false;
        }

        public void displaySelectedAuthentication()
        {
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }
            // Only the login form remains visible, and the register, help and recovery links are
            // hidden while it shows.
            LoginFormPanel.Visible = true;
            LoginHelpLinkButton.Visible = false;
            RegisterLinkButton.Visible = false;
            PasswordRecoveryLinkButton.Visible = false;
            FailureText.Text = "";
            FailureText.Visible = false;
        }

        public void displayPasswordRecovery()
        {
            return;
        }

        public bool processAuthentication(ref User currentUser)
        {
            bool isAuthenticated = false;
            // The provider is chosen by the membershipProviderName value from the constructor,
            // through the Membership.Providers collection.
            currentMembershipProvider = Membership.Providers[configurationProperties[rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];
            if (currentMembershipProvider.ValidateUser(UserName.Text, Password.Text))
            {
                isAuthenticated = true;
                currentUser.userName = UserName.Text; 
                // The shared helper receives this object, the user and the currentMembershipUser
                // field, with the user and the field passed by reference.
                authFBAUtil.processCommonDomainLogin(this, ref currentUser, ref currentMembershipUser);
            }
            else
            {
                processLoginError();
            }
            // processAuthorization can set this through its ref parameter; a non-empty message
            // replaces whatever FailureText holds, including the invalid-login text set above.
            String exceptionMessage = null;
            // The authorizer gets a back-reference to this authenticator before it runs, and it
            // runs even after a failed login.
            authorizationImplementation.authenticationImplementation = this;
            authorizationImplementation.processAuthorization(this, currentUser, ref exceptionMessage);
            if (exceptionMessage != null && !exceptionMessage.Equals (string.Empty))
            {
                FailureText.Text = exceptionMessage;
                FailureText.Visible = true;
            }
            // The result reflects only the credential check, not the outcome of authorization.
            return isAuthenticated;
        }

        private void processLoginError()
        {
            // Every panel is hidden and then the login form is shown again, so the user can retry
            // with the error message and help link visible.
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }
            FailureText.Text = "Invalid login. Please try again.";
            FailureText.Visible = true;
            LoginHelpLinkButton.Visible = true;
            LoginFormPanel.Visible = true;
        }

        private TextBox UserName;
        private Label FailureText;
        private Panel LoginTypeSelectionPanel;
        private Panel LoginFormPanel;
        private Panel RegisterFormPanel;
        private Panel LoginHelpPanel;
        private Panel PasswordRecoveryPanel;
        private TextBox Password;
        private LinkButton LoginHelpLinkButton, RegisterLinkButton;
        private Label LoginHelpContentLabel;
        private LinkButton PasswordRecoveryLinkButton;
    }
}
