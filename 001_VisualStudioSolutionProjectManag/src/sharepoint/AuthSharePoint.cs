/*
 * Drives a SharePoint login page that offers one or more configured authentication
 * implementations. The constructor loads the authentication and authorization collections. The
 * host then assigns pageHttpContext and pageControls, which locates the named controls in the
 * nested control tree and gathers the five panels, and calls proxyPageLoad. proxyPageLoad rebuilds
 * the method-selection links. It reads the session's chosen method ID and pending command, then
 * authenticates, shows the chosen method's form, or shows the selection list.
 * proxyWebControl_Command dispatches button commands by name, updating session state and
 * delegating display and user creation to the matching IAuthenticate.
 */
namespace edu.fensania.cyvetia.auth.sharepoint
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint;
    using System.Resources;
    using System.Reflection;
    
    /// <summary>
    /// Class file which contains behavior for the login page.
    /// </summary>
    internal class AuthSharePoint : UnsecuredLayoutsPageBase, IAuth
    {
        #region Declarations

        /// <summary>
        /// Null until the constructor passes them by ref to processAuthConfiguration.
        /// </summary>
        private IAuthenticateCollection iAuthenticateCollection = null;
        private IAuthorizeCollection iAuthorizeCollection = null;
        private AuthFBAUtil authFBAUtil = null;
        private ResourceManager rm = null;
        /// <summary>
        /// Loaded from session on each proxyPageLoad and compared against the login command name to
        /// decide whether to authenticate.
        /// </summary>
        private String currentApplicationCommand = null;
        
        /// <summary>
        /// Used only by the return-to-site command, so the host must set it before that command can
        /// redirect.
        /// </summary>
        private HttpContext _pageHttpContext = null;
        private ControlCollection _pageControls = null;
        /// <summary>
        /// Built in the pageControls setter; displayAuthenticationMethods hides every panel in it
        /// before showing one.
        /// </summary>
        private List<Panel> pagePanels = null;
        private TextBox UserName = null;
        private Label FailureText = null;
        private Panel LoginTypeSelectionPanel = null;
        private Panel LoginFormPanel = null;
        private Panel RegisterFormPanel = null;
        private Panel LoginHelpPanel = null;
        private Panel PasswordRecoveryPanel = null;
        private TextBox Password = null;
        private Button LoginButton = null;
        private LinkButton RegisterLinkButton = null;
        private Button RegisterCreateUser = null;
        private LinkButton LoginHelpLinkButton = null;
        private LinkButton PasswordRecoveryLinkButton = null;
        private Table LoginTypeSelectionsTable = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the AuthSharePoint class.
        /// </summary>
        public AuthSharePoint()
        {
            this.authFBAUtil = new AuthFBAUtil();
            Assembly _assembly = Assembly.GetExecutingAssembly();
            this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", _assembly);

            this.authFBAUtil.processAuthConfiguration(ref this.iAuthenticateCollection, ref this.iAuthorizeCollection);           
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets Indicates whether anonymous users are allowed to browse this page
        /// even if it is denied in the web.config. This is for Anonymous users who are logging in
        /// using FBA credentials.
        /// </summary>
        protected override bool AllowAnonymousAccess
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether allow the user to browse this page even if
        /// the given context is null.
        /// </summary>
        protected override bool AllowNullWeb
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the HttpContext of the Page
        /// </summary>
        public HttpContext pageHttpContext
        {
            get { return _pageHttpContext; }
            set { _pageHttpContext = value; }
        }

        /// <summary>
        /// Gets or sets the controls collection of the Page
        /// </summary>
        public ControlCollection pageControls
        {
            get { return _pageControls; }
            set
            {
                _pageControls = value;
                // Controls must be located first so the panel fields hold the found panels before
                // they are added to pagePanels; reversing these steps would fill the list with the
                // previous values.
                this.iterateWebControls(ref this._pageControls);

                this.pagePanels = new List<Panel>();
                this.pagePanels.Add(this.LoginTypeSelectionPanel);
                this.pagePanels.Add(this.LoginFormPanel);
                this.pagePanels.Add(this.RegisterFormPanel);
                this.pagePanels.Add(this.LoginHelpPanel);
                this.pagePanels.Add(this.PasswordRecoveryPanel);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Finds nested controls by ID when the control is contained by several levels of 
        /// ContentPlaceHolder controls.
        /// </summary>
        /// <param name="controls">A collection of controls.</param>       
        private void iterateWebControls(ref ControlCollection controls)
        {
            // Each control is looked up by both type and ID through findNestedControl, because the
            // page nests them inside several levels of content placeholders.
            this.UserName = (TextBox)this.authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "UserName");
            this.FailureText = (Label)this.authFBAUtil.findNestedControl(ref controls, typeof(Label), "FailureText");
            this.LoginTypeSelectionPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginTypeSelectionPanel");
            this.LoginFormPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginFormPanel");
            this.RegisterFormPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "RegisterFormPanel");
            this.LoginHelpPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginHelpPanel");
            this.PasswordRecoveryPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "PasswordRecoveryPanel");
            this.Password = (TextBox)this.authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "Password");
            this.LoginButton = (Button)this.authFBAUtil.findNestedControl(ref controls, typeof(Button), "LoginButton");
            this.RegisterLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "RegisterLinkButton");
            this.RegisterCreateUser = (Button)this.authFBAUtil.findNestedControl(ref controls, typeof(Button), "RegisterCreateUser");
            this.LoginHelpLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "LoginHelpLinkButton");
            this.PasswordRecoveryLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(LinkButton), "PasswordRecoveryLinkButton");
            this.LoginTypeSelectionsTable = (Table)this.authFBAUtil.findNestedControl(ref controls, typeof(Table), "LoginTypeSelectionsTable");
        }

        /// <summary>
        /// Initializes the Login form controls with parameters relative to the currentIAuthenticate.
        /// </summary>
        /// <param name="currentIAuthenticate">The currently selected IAuthentication runtime object.</param>
        private void initializeLoginForm(IAuthenticate currentIAuthenticate)
        {
            // Each action control carries the implementation ID as its command argument, which
            // proxyWebControl_Command uses to find the implementation that was targeted.
            this.RegisterLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.RegisterCreateUser.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.LoginHelpLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.PasswordRecoveryLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];

            // Detaching before attaching keeps exactly one handler on the button, even though this
            // method can run several times per request (from proxyPageLoad and from command
            // handling).
            this.LoginButton.Command -= new CommandEventHandler(this.proxyWebControl_Command);
            this.LoginButton.Command += new CommandEventHandler(this.proxyWebControl_Command);
            this.LoginButton.CommandName = this.rm.GetString("Application_Command_Name_Login_Request");
            this.LoginButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
        }

        /// <summary>
        /// Authenticates the User with the currently selected IAuthenticate runtime object.
        /// </summary>
        /// <param name="currentIAuthenticate">The type of user authentication being used.</param>
        private void authenticateUser(IAuthenticate currentIAuthenticate)
        {
            // A fresh User is passed by ref for the implementation to fill in.
            User currentUser = new User();
            Boolean authenticationSuccess = currentIAuthenticate.processAuthentication(ref currentUser);            
            if (authenticationSuccess)
            {
                // On success the pending command and chosen method are cleared and the user is
                // stored in session. On failure both entries remain, so the next proxyPageLoad
                // with that method ID authenticates again.
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Application_Command"));
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authenticated_User"), currentUser);
            }            
        }

        /// <summary>
        /// Implementation of the Page_Load event.
        /// </summary>
        public void proxyPageLoad()
        {
            this.FailureText.Text = "";
            this.FailureText.Visible = false;

            // Clearing and rebuilding the table avoids duplicate links when proxyPageLoad runs
            // again from a command handler. All options go into one row, one cell each.
            this.LoginTypeSelectionsTable.Controls.Clear();
            TableRow loginTypeSelectionsTableRow = new TableRow();
            TableCell loginTypeSelectionsTableCell;
            LinkButton authenticationOptionLinkButton;
            foreach (IAuthenticate iAuthenticate in this.iAuthenticateCollection)
            {
                authenticationOptionLinkButton = new LinkButton();
                // Each link's ID and command argument are the implementation ID, which the
                // selection command uses for lookup.
                authenticationOptionLinkButton.ID = iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
                authenticationOptionLinkButton.Text = iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Display_Name")];
                authenticationOptionLinkButton.Command += new CommandEventHandler(this.proxyWebControl_Command);
                authenticationOptionLinkButton.Visible = true;
                authenticationOptionLinkButton.CommandName = this.rm.GetString("Application_Command_Name_Authentication_Method_Selection_Request");
                authenticationOptionLinkButton.CommandArgument = authenticationOptionLinkButton.ID;
                loginTypeSelectionsTableCell = new TableCell();
                loginTypeSelectionsTableCell.Controls.Add(authenticationOptionLinkButton);
                loginTypeSelectionsTableRow.Cells.Add(loginTypeSelectionsTableCell);
            }
            this.LoginTypeSelectionsTable.Rows.Add(loginTypeSelectionsTableRow);
            this.LoginTypeSelectionPanel.Controls.Add(this.LoginTypeSelectionsTable);

            String currentAuthenticationMethodID = (String)this.Session[this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID")];
            this.currentApplicationCommand = (String)this.Session[this.rm.GetString("Session_Variable_Name_Current_Application_Command")];
            // A null or empty chosen method ID falls through to the selection list (or
            // auto-selection when only one implementation exists).
            if(currentAuthenticationMethodID != null && !currentAuthenticationMethodID.Equals(String.Empty))
            {
                this.Session.Add(this.rm.GetString("Session_Variable_Name_Last_Authentication_Method_ID"), currentAuthenticationMethodID);
                foreach (IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    // No break: every implementation with a matching ID is initialized and acted
                    // on.
                    if (currentAuthenticationMethodID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        this.initializeLoginForm(iAuthenticate);
                        iAuthenticate.pageControls = this.pageControls;
                        // Only a pending login command leads to authentication; any other state
                        // redisplays the methods.
                        if (this.currentApplicationCommand == this.rm.GetString("Application_Command_Name_Login_Request"))
                        {
                            this.authenticateUser(iAuthenticate);
                        }
                        else
                        {
                            this.displayAuthenticationMethods();
                        }
                    }
                }
            }
            else
            {
                this.displayAuthenticationMethods();
            }
        }

        /// <summary>
        /// Displays the login form or the IAuthenticate selection list depending
        /// on the number of IAuthenticate runtime objects.  If only one IAuthenticate
        /// implementation exists, then it will use that one.  If more than one
        /// implementation exists, then it displays the choices.
        /// </summary>
        private void displayAuthenticationMethods()
        {
            // Hiding all five panels first means only the panel chosen below is left visible.
            foreach (Panel panel in this.pagePanels)
            {
                panel.Visible = false;
            }
            // With exactly one implementation it is chosen automatically and its ID stored in
            // session, so the next load continues with it. With zero or several, the selection
            // panel is shown instead.
            if (this.iAuthenticateCollection.Count == 1)
            {
                foreach (IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    this.Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"), iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")]);
                    this.initializeLoginForm(iAuthenticate);
                    iAuthenticate.pageControls = this.pageControls;
                    iAuthenticate.displaySelectedAuthentication();
                }
            }
            else
            {
                this.LoginTypeSelectionPanel.Visible = true;
            }
        }

        /// <summary>
        /// Provides implementation for the CommandEventHandler used on savable or creatable controls.
        /// </summary>
        /// <param name="sender">Object for which the event occured.</param>
        /// <param name="e">The arguments of the command event.</param>
        public void proxyWebControl_Command(object sender, CommandEventArgs e)
        {
            // Commands are matched by their resource-defined names; an unrecognized name does
            // nothing.
            if (e.CommandName == this.rm.GetString("Application_Command_Name_Authentication_Method_Selection_Request"))
            {
                String authenticationMethodSelectionID = (String)e.CommandArgument;
                foreach(IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if(authenticationMethodSelectionID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        this.Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"), iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")]);
                        this.initializeLoginForm(iAuthenticate);
                        iAuthenticate.pageControls = this.pageControls;
                        iAuthenticate.displaySelectedAuthentication();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Login_Request"))
            {
                // Storing the login command before re-running proxyPageLoad makes that run find
                // both the method ID and the command, and so call authenticateUser.
                this.Session.Add(this.rm.GetString("Session_Variable_Name_Current_Application_Command"), this.rm.GetString("Application_Command_Name_Login_Request"));
                this.proxyPageLoad();
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Cancel_Login_Request"))
            {
                // Dropping the chosen method makes the reload show the selection list again.
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.proxyPageLoad();
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Login_Help_Request"))
            {
                String loginHelpID = (String)e.CommandArgument;
                foreach(IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if (loginHelpID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        iAuthenticate.pageControls = this.pageControls;
                        iAuthenticate.displayLoginHelp();
                    }
                }                    
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Password_Recovery_Request"))
            {
                String passwordRecoveryID = (String)e.CommandArgument;
                foreach(IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if (passwordRecoveryID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        iAuthenticate.pageControls = this.pageControls;
                        iAuthenticate.displayPasswordRecovery();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Registration_Request"))
            {
                String registrationID = (String)e.CommandArgument;
                foreach(IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if (registrationID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        // Clears any earlier failure message before the registration form is
                        // shown.
                        this.FailureText.Text = "";
                        this.FailureText.Visible = false;
                        iAuthenticate.pageControls = this.pageControls;
                        iAuthenticate.displayRegistration();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Cancel_Registration_Request"))
            {
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.proxyPageLoad();
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Create_User_Request"))
            {
                String createUserID = (String)e.CommandArgument;
                foreach(IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if (createUserID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        iAuthenticate.pageControls = this.pageControls;
                        // On success the chosen method is cleared and the page reloads to the
                        // start. On failure the failure label is shown and the registration form
                        // redisplayed.
                        Boolean createUserSuccess = iAuthenticate.createUser();
                        if (createUserSuccess)
                        {
                            this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                            this.proxyPageLoad();
                        }
                        else
                        {
                            this.FailureText.Visible = true;
                            iAuthenticate.displayRegistration();
                        }
                    }
                }                    
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Return_To_Site_Request"))
            {
                // Clears all login-flow session state before leaving the page.
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Application_Command"));
                this.Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.FailureText.Text = "";
                this.FailureText.Visible = false;
                // SPContext.Current can be null outside a SharePoint request; the redirect happens
                // only when a current web and its URL are available, otherwise nothing is
                // redirected.
                SPWeb currentWeb = SPContext.Current != null ? SPContext.Current.Web : null;
                if (currentWeb != null && currentWeb.Url != null)
                {
                    this.pageHttpContext.Response.Redirect(currentWeb.Url, false);
                }
            }
        }
        #endregion
    }
}
