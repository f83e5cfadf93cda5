using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Diagnostics;
using System.Reflection;
using System.Resources;

namespace edu.fensania.cyvetia.auth
{
	/// <summary>
	/// This class provides login support for .aspx pages.
	/// </summary>
    public class Login : System.Web.UI.Page
    {
        #region Page contorls assignment

        /// <summary>
        /// Setting this binds the three label fields. Page_Load sets it after any HTTPS redirect
        /// and before the labels are used.
        /// </summary>
        public ControlCollection pageControls
        {
            get
            {
                return _pageControls;
            }
            set
            {
                this._pageControls = value;
                iterateWebControls(ref this._pageControls);
            }
        }

        /// <summary>
        /// Labels are found by type and ID through AuthFBAUtil.findNestedControl, so these IDs must
        /// match the markup.
        /// </summary>
        private void iterateWebControls(ref ControlCollection controls)
        {
            FailureText = (Label)(authFBAUtil.findNestedControl(ref controls, typeof(Label), "FailureText"));
            CopyrightLabel = (Label)(authFBAUtil.findNestedControl(ref controls, typeof(Label), "CopyrightLabel"));
            VersionLabel = (Label)(authFBAUtil.findNestedControl(ref controls, typeof(Label), "VersionLabel"));
        }
        #endregion
        #region Page variables
        private AuthFBAUtil authFBAUtil;
        private ControlCollection _pageControls;
        private Label FailureText;
        private Label CopyrightLabel;
        private Label VersionLabel;
        private ResourceManager rm;
        /// <summary>
        /// The implementation chosen in the constructor. It stays null when the application type
        /// setting is missing, empty, or matches neither resource name.
        /// </summary>
        private IAuth iAuth;
        #endregion
        #region Page constructor
        public Login()
        {
            try
            {
                this.authFBAUtil = new AuthFBAUtil();

                // Define a resource manager to retrieve string values from the string table resource.
                Assembly a = Assembly.GetExecutingAssembly();
                this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

                // The setting's key and the names it is compared with both come from the string
                // resource. The setting value must equal one of those names exactly, because the
                // comparison is case-sensitive.
                string currentApplicationType = ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Application_Type")];

                if ((currentApplicationType != null) && (!currentApplicationType.Equals(String.Empty)))
                {
                    if (currentApplicationType == rm.GetString("Application_Type_Name_AspNet"))
                    {
                        iAuth = new edu.fensania.cyvetia.auth.aspnet.AuthAspNet();
                    }
                    else if (currentApplicationType == rm.GetString("Application_Type_Name_SharePoint"))
                    {
                        iAuth = new edu.fensania.cyvetia.auth.sharepoint.AuthSharePoint();
                    }
                }
            }
            catch (Exception ex) { throw new Exception("Error in login constructor: " + ex.Message); }
        }
        #endregion
        #region Page event handlers
		#region Page Load Event

		protected void Page_Load(object sender, EventArgs e)
		{
			// Redirect to https if necessary
			if(!IsPostBack && FormsAuthentication.RequireSSL && !Request.IsSecureConnection)
			{
				// Build the redirect path. This script assumes that no explicit file name is specified
				// and that only appended query string parameters are permitted.
				UriBuilder redirectPathBuilder = new UriBuilder(HttpContext.Current.Request.Url);

				// The redirect happens only on a first, non-postback request over a non-secure
				// connection while forms authentication requires SSL. Host, path and query string
				// are kept, and only the scheme and port change.
				redirectPathBuilder.Scheme = "https";
				try
				{
					// The port must come from the secure port app setting. For example, a value of
					// 443 sends an http request for this page to https on port 443 with the same
					// path and query. This block sits outside the try that writes to FailureText,
					// so its errors leave Page_Load.
					string securePort = ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Secure_Port")];
					if(securePort == null || securePort.Equals(String.Empty))
					{
						throw new Exception("No port specified in config.");
					}

					// Convert.ToInt32 throws FormatException for non-numeric text and
					// OverflowException for values beyond Int32; the catch below wraps both.
					redirectPathBuilder.Port = Convert.ToInt32(securePort);
				}
				catch(Exception ex) { throw new Exception("Error while assigning secure redirect port: " + ex.Message); }
				
				// Redirect the browser to the secure page.
				HttpContext.Current.Response.Redirect(redirectPathBuilder.ToString());
            }

            // Reached only when no redirect happened, because Response.Redirect(string) ends the
            // response.
            this.pageControls = this.Page.Controls;

			try
			{
				CopyrightLabel.Text = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).LegalCopyright;
				VersionLabel.Text = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName + " Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

				try
				{
					// A null implementation means the constructor found no matching application
					// type. Throwing here also skips the controls and page load steps below.
					if (iAuth != null)
					{
						iAuth.pageHttpContext = this.Context;
					}
					else
					{
						throw new Exception("IAuth interface has not been assigned an application interface implementation object. Please check the Configuration_Name_Application_Type web configuration setting");
					}
				}
				catch(Exception ex) { throw new Exception("Error while initializing the page http context in the code behind implementation: " + ex.Message); }
				
				try
				{
					// The implementation receives the same collection whose labels were bound
					// above.
					iAuth.pageControls = pageControls;
				}
				catch(Exception ex) { throw new Exception("Error while initializing the page controls in the code behind implementation: " + ex.Message); }

				try
				{
					// Called only after both the context and the controls have been handed over. A
					// failure in either earlier step skips this call.
					iAuth.proxyPageLoad();
				}
				catch(Exception ex) { throw new Exception("Error while calling the proxied page load method in the code behind implementation: " + ex.Message); }
			}
			catch (Exception ex)
			{
				// Shows the wrapped message in FailureText. If that label was not found, the
				// assignment itself fails and the message is rethrown instead.
				try
				{
					FailureText.Text = "Unhandled exception caught at login Page_Load: " + ex.Message;
					FailureText.Visible = true;
				}
				catch (Exception) { throw new Exception("Unhandled exception caught at login Page_Load: " + ex.Message); }
			}
        }

        #endregion
        #region Web Control Command
        /// <summary>
        /// Command handler for the page's web controls. It forwards each command to the
        /// implementation rather than acting on it here.
        /// </summary>
        protected void webControl_Command(object sender, CommandEventArgs e)
        {
            // Pass the command on to the application specific implementation.
            try
            {
                // Reset the pageControls collection to make sure that it is current.
                ControlCollection pageControls = this.Page.Controls;

                // The local variable hides the property, so only the implementation gets the fresh
                // collection and the label fields bound in Page_Load are kept. If iAuth is null,
                // this line throws and the catch shows the error in FailureText.
                iAuth.pageControls = pageControls;

                iAuth.proxyWebControl_Command(sender, e);
            }
            catch (Exception ex)
            {
                try
                {
                    FailureText.Text = "Unhandled exception caught at login webControl_Command: " + ex.Message;
                    FailureText.Visible = true;
                }
                catch (Exception) { throw new Exception("Unhandled exception caught at login webControl_Command: " + ex.Message); }
            }
        }
        #endregion
        #endregion
    }
}
