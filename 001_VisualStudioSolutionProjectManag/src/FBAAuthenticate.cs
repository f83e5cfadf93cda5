/*
 * Runs a forms login against a configured ASP.NET membership provider and drives a login page
 * built from five panels. The host first sets pageControls, which looks up every named control and
 * lists the panels; each display method hides all of them and shows one, so pageControls must be
 * set before any display or login call. processAuthentication validates the typed name and
 * password, fills the User on success and then runs the authorization implementation either way,
 * while createUser registers a new account from the registration fields. The membership provider
 * is looked up again by its configured name on each of those two calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Reflection;
using System.Web.UI; 
using System.DirectoryServices;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace edu.fensania.cyvetia.auth
{
    class FBAAuthenticate : IAuthenticate
    {
        private IAuthorize _authorizationImplementation;        
        private System.Resources.ResourceManager rm;
        private AuthFBAUtil authFBAUtil;
        
        // member fields
        public SortedDictionary<string, string> _configurationProperties;
        /// <summary>
        /// Reassigned from the configured provider name at the start of createUser and
        /// processAuthentication.
        /// </summary>
        private System.Web.Security.MembershipProvider currentMembershipProvider;
        private System.Web.Security.MembershipUser currentMembershipUser;
        public AuthenticationApplicationCollection _authenticationApplicationCollection;
        private ControlCollection _pageControls;
        /// <summary>
        /// The five panels the display methods toggle, rebuilt each time pageControls is set.
        /// </summary>
        private List<Panel> pagePanels;

        // Web Controls
        private TextBox UserName;
        private Label FailureText;
        private Panel LoginTypeSelectionPanel;
        private Panel LoginFormPanel;
        private Panel RegisterFormPanel;
        private Panel LoginHelpPanel;
        private Panel PasswordRecoveryPanel;
        private TextBox Password;
        private LinkButton LoginHelpLinkButton;
        private LinkButton RegisterLinkButton;
        private TextBox RegisterUserName;
        private TextBox RegisterPassword;
        private TextBox RegisterEmail;
        private TextBox RegisterQuestion;
        private TextBox RegisterAnswer;
        private Label LoginHelpContentLabel;
        private PasswordRecovery LostPasswordRecovery;
        private LinkButton PasswordRecoveryLinkButton;

        /// <summary>
        /// Unlike CASAuthenticate, stores no Active Directory bind path or domain name, so those
        /// keys are absent from configurationProperties; a missing resource name makes Add throw on
        /// a null key.
        /// </summary>
        public FBAAuthenticate(string classTypeName, string membershipProviderName, string displayName, string id, IAuthorize authorizationImplementation, string loginHelpContent, AuthenticationApplicationCollection authenticationApplicationCollection)
        {
            authFBAUtil = new AuthFBAUtil();

            Assembly a = Assembly.GetExecutingAssembly();
            rm = new System.Resources.ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

            _configurationProperties = new SortedDictionary<string, string>();
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Class_Type_Name"), classTypeName);            
			_configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Membership_Provider_Name"), membershipProviderName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Display_Name"), displayName);
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_ID"), id);            
            _authorizationImplementation = authorizationImplementation;
            _configurationProperties.Add(rm.GetString("Application_Config_Property_Name_Login_Help_Content"), loginHelpContent);
            _authenticationApplicationCollection = authenticationApplicationCollection;
        }

        #region Methods
        public IAuthorize authorizationImplementation
        {
            get { return _authorizationImplementation; }
            set { _authorizationImplementation = value; }
        }

        public System.Web.UI.ControlCollection pageControls
        {
            get { return _pageControls; }
            set 
            { 
                _pageControls = value;
                // Controls must be found before the panel list is built, because the list captures
                // the field values at this moment and would not see a later lookup.
                iterateWebControls(ref _pageControls);
                pagePanels = new List<Panel>();
                pagePanels.Add(this.LoginTypeSelectionPanel);
                pagePanels.Add(this.LoginFormPanel);
                pagePanels.Add(this.RegisterFormPanel);
                pagePanels.Add(this.LoginHelpPanel);
                pagePanels.Add(this.PasswordRecoveryPanel);
            }
        }

        private void iterateWebControls(ref ControlCollection controls)
        {
            // Each control is found by type and ID under the page's controls; the display and
            // login methods use these fields directly, so every ID must exist on the page.
            this.UserName = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "UserName");
            this.FailureText = (Label)authFBAUtil.findNestedControl(ref controls, typeof(Label), "FailureText");
            this.LoginTypeSelectionPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginTypeSelectionPanel");
            this.LoginFormPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginFormPanel");
            this.RegisterFormPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "RegisterFormPanel");            
            this.LoginHelpPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginHelpPanel");            
            this.PasswordRecoveryPanel = (Panel)authFBAUtil.findNestedControl(ref controls, typeof(Panel), "PasswordRecoveryPanel");            
            this.Password = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "Password");            
            this.RegisterLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "RegisterLinkButton");                        
            this.LoginHelpLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "LoginHelpLinkButton");
            this.PasswordRecoveryLinkButton = (LinkButton)authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "PasswordRecoveryLinkButton");
            this.LoginHelpContentLabel = (Label)authFBAUtil.findNestedControl(ref controls, typeof(Label), "LoginHelpContentLabel");
            this.RegisterUserName = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "RegisterUserName");
            this.RegisterPassword = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "RegisterPassword");
            this.RegisterEmail = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "RegisterEmail");
            this.RegisterQuestion = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "RegisterQuestion");
            this.RegisterAnswer = (TextBox)authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "RegisterAnswer");
            this.LostPasswordRecovery = (PasswordRecovery)authFBAUtil.findNestedControl(ref controls, typeof(PasswordRecovery), "LostPasswordRecovery");        }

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

        // implements a way to create users of FBA mode against this specific implementation
        public bool createUser() 
        {
            bool returnValue = false;
            
            // Membership.Providers returns null for a name that is not registered.
            currentMembershipProvider = Membership.Providers[this.configurationProperties[rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];
            string exceptionMessage = null;
            // The registration fields are passed as typed, along with a newly generated Guid;
            // errors come back as a message string rather than an exception.
            authFBAUtil.createMembershipUser(currentMembershipProvider, RegisterUserName.Text, RegisterPassword.Text, RegisterEmail.Text, RegisterQuestion.Text, RegisterAnswer.Text, true, out exceptionMessage, Guid.NewGuid());
         
            // Success means no message. On failure the text is set but FailureText's visibility is
            // left as it was, so a hidden label stays hidden.
            if ((exceptionMessage != null) && (!exceptionMessage.Equals(string.Empty)))
            {
                this.FailureText.Text = exceptionMessage;
            }
            else
            {
                returnValue = true;
            }
            
            return returnValue;
        }

        public void displayRegistration() 
        {
            // switch to the selected view
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }

            this.RegisterFormPanel.Visible = true;
        }

        public void displayLoginHelp()
        {
            // switch to the selected view
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }

            // Help text is the loginHelpContent passed to the constructor, read back by its
            // resource-named key.
            this.LoginHelpContentLabel.Text = configurationProperties[rm.GetString("Application_Config_Property_Name_Login_Help_Content")];

            this.LoginHelpPanel.Visible = true;
            this.FailureText.Text = "";
            this.FailureText.Visible = false;
        }

        public void displaySelectedAuthentication()
        {
            // switch to the selected view
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }

            this.LoginFormPanel.Visible = true;
            // The help link stays hidden on the plain login form; processLoginError shows it after
            // a failed attempt.
            this.LoginHelpLinkButton.Visible = false;
            this.RegisterLinkButton.Visible = true;
            this.PasswordRecoveryLinkButton.Visible = true;
            this.FailureText.Text = "";
            this.FailureText.Visible = false;
        }

        public void displayPasswordRecovery()
        {
            // switch to the selected view
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }

            this.PasswordRecoveryPanel.Visible = true;
            this.FailureText.Text = "";
            this.FailureText.Visible = false;
            // Sender and subject come from appSettings keys whose names are held in resources; a
            // missing key gives null.
            this.LostPasswordRecovery.MailDefinition.From = ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Application_Email_Sender_Address")];
            this.LostPasswordRecovery.MailDefinition.Priority = MailPriority.High;
            this.LostPasswordRecovery.MailDefinition.Subject = ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Password_Recovery_Email_Subject")];
        }

        // main method for authenticating FBA mode users
        public bool processAuthentication(ref User currentUser)
        {
            bool returnValue = false;

            currentMembershipProvider = Membership.Providers[this.configurationProperties[rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];

            // ValidateUser gets the raw text of both boxes, with no trimming.
            if (currentMembershipProvider.ValidateUser(this.UserName.Text, this.Password.Text))
            {
                returnValue = true;
                currentUser.userName = this.UserName.Text;
                // The true argument marks the user as online, so the provider updates its
                // last-activity time.
                currentMembershipUser = currentMembershipProvider.GetUser(currentUser.userName, true);
                currentUser.userNameInRole = currentUser.userName;
                // Every successful login gets the Visitors role from resources, added without a
                // duplicate check.
                currentUser.rolesToAssign.Add(rm.GetString("Application_Role_Name_Visitors"));
            }
            else
            {
                this.processLoginError();
            }
  
            // Authorization runs whether or not validation passed, with currentUser unfilled after
            // a failure; a message it returns replaces the "Invalid login" text set by
            // processLoginError.
            string exceptionMessage = null;
            this.authorizationImplementation.authenticationImplementation = this;
            this.authorizationImplementation.processAuthorization(this, currentUser, ref exceptionMessage);

            if ((exceptionMessage != null) && (!exceptionMessage.Equals(string.Empty)))
            {
                FailureText.Text = exceptionMessage;
                FailureText.Visible = true;
            }

            // Only the validation result is returned; authorization messages do not change it.
            return returnValue;
        }

        // process login error and display the common login form
        private void processLoginError()
        {
            // Resets to the login form with the help link shown and an error message; the register
            // and recovery links keep whatever visibility they had.
            foreach (Panel p in pagePanels)
            {
                p.Visible = false;
            }

            this.FailureText.Text = "Invalid login. Please try again.";
            this.FailureText.Visible = true;

            this.LoginHelpLinkButton.Visible = true;
            this.LoginFormPanel.Visible = true;
        }


        #endregion Methods
    }
}
