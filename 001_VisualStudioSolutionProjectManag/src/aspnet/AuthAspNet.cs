/*
 * Drives a login page that offers several login methods, loaded from configuration, and keeps the
 * user's progress in Session between requests. The constructor loads resource strings and fills
 * the authentication and authorization collections through AuthFBAUtil. A host must set
 * pageControls first, which finds the named form controls and builds the panel list, and then call
 * proxyPageLoad. proxyPageLoad rebuilds the table for choosing a method, then reads the current
 * method ID and command from Session to authenticate, show the form, or show the method choice.
 * Button commands arrive at proxyWebControl_Command, which either writes session keys and reruns
 * proxyPageLoad or hands the page controls to the matching IAuthenticate for display.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;
using System.Reflection;
using System.Web.Security;
using System.Collections.Generic;
using System.Text;

namespace edu.fensania.cyvetia.auth.aspnet
{
    class AuthAspNet : Page, IAuth
    {
        /// <summary>
        /// Login methods filled by processAuthConfiguration in the constructor; every lookup below
        /// scans it for a matching ID.
        /// </summary>
        private IAuthenticateCollection iAuthenticateCollection;

        private IAuthorizeCollection iAuthorizeCollection;

        private AuthFBAUtil authFBAUtil;

        /// <summary>
        /// Every session key, command name and configuration key used here is a string read from
        /// this resource set, so renaming a resource entry changes which values match.
        /// </summary>
        private ResourceManager rm;

        /// <summary>
        /// Copied from Session on each proxyPageLoad; it equals the login command name only while a
        /// login request is pending.
        /// </summary>
        private string currentApplicationCommand;

        /// <summary>
        /// Used only in the return-to-site branch, to issue the redirect.
        /// </summary>
        private System.Web.HttpContext _pageHttpContext;
        private System.Web.UI.ControlCollection _pageControls;
        /// <summary>
        /// The five panels that displayAuthenticationMethods hides before it shows the method
        /// selection.
        /// </summary>
        private List<Panel> pagePanels;

        /// <summary>
        /// These control fields stay null until the pageControls setter runs iterateWebControls.
        /// </summary>
        private TextBox UserName;
        private Label FailureText;
        private Panel LoginTypeSelectionPanel;
        private Panel LoginFormPanel;
        private Panel RegisterFormPanel;
        private Panel LoginHelpPanel;
        private Panel PasswordRecoveryPanel;
        private TextBox Password;
        private Button LoginButton;
        private LinkButton RegisterLinkButton;
        private Button RegisterCreateUser;
        private LinkButton LoginHelpLinkButton;
        private LinkButton PasswordRecoveryLinkButton;
        private Table LoginTypeSelectionsTable;

        /// <summary>
        /// The fields are passed by ref so processAuthConfiguration can assign the two collections
        /// directly; "edu.fensania.cyvetia.auth.Resource" is the resource base name in this
        /// assembly.
        /// </summary>
        public AuthAspNet()
        {
            this.authFBAUtil = new AuthFBAUtil();
            Assembly a = Assembly.GetExecutingAssembly();
            this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", a);
            this.authFBAUtil.processAuthConfiguration(ref this.iAuthenticateCollection, ref this.iAuthorizeCollection);

        }

        public System.Web.HttpContext pageHttpContext
        {
            get
            {
                return _pageHttpContext;
            }
            set
            {
                _pageHttpContext = value;
            }
        }

        public System.Web.UI.ControlCollection pageControls
        {
            get
            {
                return _pageControls;
            }
            // iterateWebControls must run before the panels are added, because until then the
            // panel fields are null and the list would hold nulls.
            set
            {
                _pageControls = value;
                this.iterateWebControls(ref _pageControls);

                this.pagePanels = new List<Panel>();
                this.pagePanels.Add(this.LoginTypeSelectionPanel);
                this.pagePanels.Add(this.LoginFormPanel);
                this.pagePanels.Add(this.RegisterFormPanel);
                this.pagePanels.Add(this.LoginHelpPanel);
                this.pagePanels.Add(this.PasswordRecoveryPanel);


            }
        }

        /// <summary>
        /// Each field is set to the control found by findNestedControl for the given type and ID,
        /// then cast to that control type.
        /// </summary>
        private void iterateWebControls(ref ControlCollection controls)
        {
            this.UserName = (TextBox)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.TextBox), "UserName");

            this.FailureText = (Label)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.Label), "FailureText");

            this.LoginTypeSelectionPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginTypeSelectionPanel");

            this.LoginFormPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginFormPanel");
            
            this.RegisterFormPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "RegisterFormPanel");
            
            this.LoginHelpPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "LoginHelpPanel");
            
            this.PasswordRecoveryPanel = (Panel)this.authFBAUtil.findNestedControl(ref controls, typeof(Panel), "PasswordRecoveryPanel");
            
            this.Password = (TextBox)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.TextBox), "Password");
            
            this.LoginButton = (Button)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.Button), "LoginButton");
            
            this.RegisterLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.LinkButton), "RegisterLinkButton");
            
            this.RegisterCreateUser = (Button)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.Button), "RegisterCreateUser");
            
            this.LoginHelpLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.LinkButton), "LoginHelpLinkButton");
            
            this.PasswordRecoveryLinkButton = (LinkButton)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.LinkButton), "PasswordRecoveryLinkButton");

            this.LoginTypeSelectionsTable = (Table)this.authFBAUtil.findNestedControl(ref controls, typeof(System.Web.UI.WebControls.Table), "LoginTypeSelectionsTable");
        }

        /// <summary>
        /// Stamps the method's ID onto each action button so that later commands carry which method
        /// they belong to. The handler is removed before it is added, so repeated calls on the same
        /// request leave only one subscription; removing a handler that is not subscribed does
        /// nothing.
        /// </summary>
        private void initializeLoginForm(IAuthenticate currentIAuthenticate)
        {
            this.RegisterLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.RegisterCreateUser.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.LoginHelpLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
            this.PasswordRecoveryLinkButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];

            this.LoginButton.Command -= new CommandEventHandler(this.proxyWebControl_Command);
            this.LoginButton.Command += new CommandEventHandler(this.proxyWebControl_Command);
            this.LoginButton.CommandName = this.rm.GetString("Application_Command_Name_Login_Request");
            this.LoginButton.CommandArgument = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
        }

        /// <summary>
        /// A fresh User is filled by the method through ref. On success, the pending command and
        /// chosen method are cleared and the user is stored in Session; on failure, Session is left
        /// unchanged.
        /// </summary>
        private void authenticateUser(IAuthenticate currentIAuthenticate)
        {
            User currentUser = new User();

            bool authenticationResult = currentIAuthenticate.processAuthentication(ref currentUser);

            if (authenticationResult == true)
            {
                // Session.Add replaces an existing entry with the same name, so this store
                // overwrites any earlier user.
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Application_Command"));
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authenticated_User"), currentUser);
            }
        }

        /// <summary>
        /// Rebuilds the method choice on every call, because controls created in code are not kept
        /// between requests and must be recreated for their Command events to be raised.
        /// </summary>
        public void proxyPageLoad()
        {
            this.FailureText.Text = "";
            this.FailureText.Visible = false;

            this.LoginTypeSelectionsTable.Controls.Clear();
            // All methods share one row, one cell each; with three configured methods the table
            // gets one row of three link buttons.
            TableRow tempTableRow = new TableRow();
            foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
            {
                LinkButton tempLinkButton = new LinkButton();
                tempLinkButton.ID = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
                tempLinkButton.Text = currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Display_Name")];
                tempLinkButton.Command += new CommandEventHandler(this.proxyWebControl_Command);
                tempLinkButton.Visible = true;
                tempLinkButton.CommandName = this.rm.GetString("Application_Command_Name_Authentication_Method_Selection_Request");
                // The ID doubles as the command argument, which is how proxyWebControl_Command
                // finds the matching method.
                tempLinkButton.CommandArgument = tempLinkButton.ID;
                TableCell tempTableCell = new TableCell();
                tempTableCell.Controls.Add(tempLinkButton);
                tempTableRow.Cells.Add(tempTableCell);
            }
            this.LoginTypeSelectionsTable.Rows.Add(tempTableRow);
            this.LoginTypeSelectionPanel.Controls.Add(this.LoginTypeSelectionsTable);

            // A missing session entry casts to null, which sends control to the else branch below.
            string sessionArgumentAuthenticationMethod = (string)Session[this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID")];
            this.currentApplicationCommand = (string)Session[this.rm.GetString("Session_Variable_Name_Current_Application_Command")];
            // When a method was chosen earlier, it is also saved as the last method used; the
            // pending command then decides between authenticating and showing the choices. If the
            // stored ID matches no configured method, nothing further is shown.
            if (sessionArgumentAuthenticationMethod != null && !sessionArgumentAuthenticationMethod.Equals(String.Empty))
            {
                Session.Add(this.rm.GetString("Session_Variable_Name_Last_Authentication_Method_ID"), sessionArgumentAuthenticationMethod);
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (sessionArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        this.initializeLoginForm(currentIAuthenticate);

                        currentIAuthenticate.pageControls = this.pageControls;
                        if (this.currentApplicationCommand == this.rm.GetString("Application_Command_Name_Login_Request"))
                        {
                            this.authenticateUser(currentIAuthenticate);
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
                displayAuthenticationMethods();
            }

        }

        /// <summary>
        /// Hides all five panels first. With exactly one configured method, that method is selected
        /// automatically, recorded in Session and displayed; with zero or several, only the
        /// selection panel becomes visible, with an empty row when there are none.
        /// </summary>
        private void displayAuthenticationMethods()
        {
            foreach (Panel currentPanel in this.pagePanels)
            {
                currentPanel.Visible = false;
            }
            if (this.iAuthenticateCollection.Count == 1)
            {
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"), currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")]);

                    this.initializeLoginForm(currentIAuthenticate);

                    currentIAuthenticate.pageControls = this.pageControls;
                    currentIAuthenticate.displaySelectedAuthentication();
                }
            }
            else
            {
                this.LoginTypeSelectionPanel.Visible = true;
            }
        }

        /// <summary>
        /// Compares CommandName against resource strings in order; a name matching none of them is
        /// ignored. Each branch that uses a method finds it by comparing CommandArgument with the
        /// method's ID, and hands over pageControls before calling a display method so the
        /// implementation works on this page's controls.
        /// </summary>
        public void proxyWebControl_Command(object sender, CommandEventArgs e)
        {
            if (e.CommandName == this.rm.GetString("Application_Command_Name_Authentication_Method_Selection_Request"))
            {
                string commandArgumentAuthenticationMethod = (string)e.CommandArgument;
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (commandArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        // Recording the method ID lets the next proxyPageLoad rebuild the same
                        // method's form.
                        Session.Add(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"), currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")]);

                        this.initializeLoginForm(currentIAuthenticate);

                        currentIAuthenticate.pageControls = this.pageControls;
                        currentIAuthenticate.displaySelectedAuthentication();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Login_Request"))
            {
                // Storing the login command and rerunning proxyPageLoad makes it find both the
                // method ID and the command, which leads to authenticateUser.
                Session.Add(this.rm.GetString("Session_Variable_Name_Current_Application_Command"), this.rm.GetString("Application_Command_Name_Login_Request"));
                this.proxyPageLoad();
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Cancel_Login_Request"))
            {
                // With the method ID removed, proxyPageLoad falls through to
                // displayAuthenticationMethods.
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.proxyPageLoad();
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Login_Help_Request"))
            {
                string commandArgumentAuthenticationMethod = (string)e.CommandArgument;
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (commandArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        currentIAuthenticate.pageControls = this.pageControls;
                        currentIAuthenticate.displayLoginHelp();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Password_Recovery_Request"))
            {
                string commandArgumentAuthenticationMethod = (string)e.CommandArgument;
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (commandArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        currentIAuthenticate.pageControls = this.pageControls;
                        currentIAuthenticate.displayPasswordRecovery();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Registration_Request"))
            {
                string commandArgumentAuthenticationMethod = (string)e.CommandArgument;
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (commandArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        // Clears any earlier error before the registration form is shown.
                        this.FailureText.Text = "";
                        this.FailureText.Visible = false;

                        currentIAuthenticate.pageControls = this.pageControls;
                        currentIAuthenticate.displayRegistration();
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Cancel_Registration_Request"))
            {
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.proxyPageLoad();

            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Create_User_Request"))
            {
                string commandArgumentAuthenticationMethod = (string)e.CommandArgument;
                foreach (IAuthenticate currentIAuthenticate in this.iAuthenticateCollection)
                {
                    if (commandArgumentAuthenticationMethod == currentIAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        currentIAuthenticate.pageControls = this.pageControls;
                        // On success, the method is dropped and the page reloads to the method
                        // choice. On failure, FailureText is made visible and the registration
                        // form is shown again.
                        bool didCreateSucceed = currentIAuthenticate.createUser();
                        if (didCreateSucceed == true)
                        {
                            Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                            this.proxyPageLoad();
                        }
                        else
                        {
                            this.FailureText.Visible = true;
                            currentIAuthenticate.displayRegistration();
                        }
                    }
                }
            }
            else if (e.CommandName == this.rm.GetString("Application_Command_Name_Return_To_Site_Request"))
            {
                // Clears both pending-state keys so a later visit starts at the method choice;
                // passing false to Redirect does not end the response, so processing of the
                // current request continues.
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Application_Command"));
                Session.Remove(this.rm.GetString("Session_Variable_Name_Current_Authentication_Method_ID"));
                this.FailureText.Text = "";
                this.FailureText.Visible = false;
                this.pageHttpContext.Response.Redirect(FormsAuthentication.DefaultUrl, false);
            }


        }
    }
}
