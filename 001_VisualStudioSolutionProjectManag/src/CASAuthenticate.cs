/*
 * Authenticates a user from the "ticket" value in the request's query string, then hands the
 * result to an authorization implementation. The host sets pageControls first, which finds the
 * FailureText label; displaySelectedAuthentication then clears that label, records a login-request
 * command in the session and calls processAuthentication. That method signs out any forms login,
 * validates the ticket through AuthFBAUtil, and on success fills the User and runs authorization,
 * showing any message it returns in FailureText. Registration, login help and password recovery do
 * nothing here, and createUser always returns false.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Resources;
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
    class CASAuthenticate : Page, IAuthenticate
    {
        private IAuthorize _authorizationImplementation;
        private System.Resources.ResourceManager rm;
        private AuthFBAUtil authFBAUtil;

        // member fields
        public SortedDictionary<string, string> _configurationProperties;
        private string currentCASTicket;
        private System.Web.Security.MembershipUser currentMembershipUser;
        public AuthenticationApplicationCollection _authenticationApplicationCollection;
        private ControlCollection _pageControls;

        // Web Controls
        private Label FailureText;

        public CASAuthenticate(string classTypeName, string activeDirectoryBindPath, string domainName, string membershipProviderName, string displayName, string id, IAuthorize authorizationImplementation, string loginHelpContent, AuthenticationApplicationCollection authenticationApplicationCollection)
        {
            authFBAUtil = new AuthFBAUtil();

            Assembly a = Assembly.GetExecutingAssembly();
            rm = new System.Resources.ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

            // Keys come from resource strings; SortedDictionary.Add throws if a resource is
            // missing and so yields a null key, or if two keys are equal.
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
                // Setting the collection searches it for FailureText at once, so this must happen
                // before any method that touches that label.
                _pageControls = value;
                iterateWebControls(ref _pageControls);
            }
        }

        private void iterateWebControls(ref ControlCollection controls)
        {
            this.FailureText = (Label)authFBAUtil.findNestedControl(ref controls, typeof(Label), "FailureText"); 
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

        }

        public void displayLoginHelp()
        {

        }

        public void displaySelectedAuthentication()
        {
            // clear and hide web controls
            this.FailureText.Text = "";
            this.FailureText.Visible = false;
            // Stores the login-request command under the session key named in resources before
            // authentication runs.
            Session.Add(rm.GetString("Session_Variable_Name_Current_Application_Command"), rm.GetString("Application_Command_Name_Login_Request"));
            User currentUser = new User();
            this.processAuthentication(ref currentUser);
        }

        public void displayPasswordRecovery()
        {

        }

        // main method for authenticating Common Domain mode users
        public bool processAuthentication(ref User currentUser)
        {
            bool returnValue = false;

            // just in case the user's token is still valid
            FormsAuthentication.SignOut();

            // A request without a ticket gives null here; only a non-null, non-empty ID from
            // casAuthenticate counts as success.
            this.currentCASTicket = HttpContext.Current.Request.QueryString["ticket"];
            string exceptionMessage = null;
            string netID = this.authFBAUtil.casAuthenticate(currentCASTicket);            

            if ((netID != null) && (!netID.Equals(string.Empty)))
            {
                returnValue = true;
                currentUser.userName = netID;
                // Fills currentUser and currentMembershipUser through the common domain login
                // helper; the authorization object then gets a back-reference to this instance
                // before it runs.
                authFBAUtil.processCommonDomainLogin(this, ref currentUser, ref currentMembershipUser);
                this.authorizationImplementation.authenticationImplementation = this;
                this.authorizationImplementation.processAuthorization(this, currentUser, ref exceptionMessage);
            }

            // exceptionMessage stays null when the ticket is rejected, so a failed ticket shows no
            // message and the method just returns false.
            if ((exceptionMessage != null) && (!exceptionMessage.Equals(string.Empty)))
            {
                FailureText.Text = exceptionMessage;
                FailureText.Visible = true;
            }

            return returnValue;
        }

        #endregion Methods   
    }
}
