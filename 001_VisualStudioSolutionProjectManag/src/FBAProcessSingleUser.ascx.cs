/*
 * User control that reprocesses one named user under one chosen authentication method. The
 * constructor loads the configured authentication implementations. On first display, Page_Load
 * binds the control fields from the page tree and lists every implementation that has both a
 * display name and an ID. The submit handler builds a User from the text box and the selected list
 * value, passes it to FBAAdminUtil.processSingleUser, and shows any failure in the error label.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace edu.fensania.cyvetia.auth
{
    public class FBAProcessSingleUser : System.Web.UI.UserControl
    {
        #region Page contorls assignment

        /// <summary>
        /// Setting this binds the three control fields. Page_Load sets it on every request, before
        /// the click handler needs the fields.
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
        /// Each control is found by type and ID through AuthFBAUtil.findNestedControl, so these IDs
        /// must match the markup.
        /// </summary>
        private void iterateWebControls(ref ControlCollection controls)
        {
            FBAProcessSingleUser_Username_TextBox = (TextBox)(authFBAUtil.findNestedControl(ref controls, typeof(TextBox), "FBAProcessSingleUser_Username_TextBox"));
            FBAProcessSingleUser_authenticationImplementationID_DropDownList = (DropDownList)(authFBAUtil.findNestedControl(ref controls, typeof(DropDownList), "FBAProcessSingleUser_authenticationImplementationID_DropDownList"));
            FBAProcessSingleUser_Error_Label = (Label)(authFBAUtil.findNestedControl(ref controls, typeof(Label), "FBAProcessSingleUser_Error_Label"));
        }
        #endregion
        #region Page variables

        /// <summary>
        /// A collection of authentication objects
        /// </summary>
        private IAuthenticateCollection iAuthenticateCollection;
        /// <summary>
        /// A collection of authorization objects.
        /// </summary>
        private IAuthorizeCollection iAuthorizeCollection;
        private AuthFBAUtil authFBAUtil;
        private FBAAdminUtil fBAAdminUtil;
        private ControlCollection _pageControls;
        private TextBox FBAProcessSingleUser_Username_TextBox;
        private DropDownList FBAProcessSingleUser_authenticationImplementationID_DropDownList;
        private Label FBAProcessSingleUser_Error_Label;
        private ResourceManager rm;

        #endregion

        /// <summary>
        /// Loads the authentication collection that Page_Load reads to fill the list. A failure is
        /// rethrown as a new exception that keeps only the original message behind a prefix.
        /// </summary>
        public FBAProcessSingleUser()
        {
            try
            {
                this.authFBAUtil = new AuthFBAUtil();

                this.fBAAdminUtil = new FBAAdminUtil();

                // Define a resource manager to retrieve string values from the string table resource.
                Assembly a = Assembly.GetExecutingAssembly();
                this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

                authFBAUtil.processAuthConfiguration(ref this.iAuthenticateCollection, ref this.iAuthorizeCollection);
            }
            catch (Exception ex) { throw new Exception("Error in FBAProcessSingleUser constructor: " + ex.Message); }
        }

        #region Events
        protected void Page_Load(object sender, EventArgs e)
        {
            this.pageControls = this.Page.Controls;

            // The list is filled only on the first request, so items are not added again on each
            // postback.
            if (!IsPostBack)
            {
                // Fill the authentication method list with each method that has a display name and an identifier.
                string displayName, implementationID;
                foreach (IAuthenticate authenticateImplementation in this.iAuthenticateCollection)
                {
                    displayName = authenticateImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Display_Name")];
                    implementationID = authenticateImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_ID")];

                    // An implementation missing either value is skipped and cannot be chosen here.
                    // For example, one with an ID but an empty display name is left out. The ID
                    // becomes the item value that the submit handler reads.
                    if ((displayName != null) && (!displayName.Equals(String.Empty)) && (implementationID != null) && (!implementationID.Equals(String.Empty)))
                    {
                        this.FBAProcessSingleUser_authenticationImplementationID_DropDownList.Items.Add(new ListItem(displayName, implementationID));
                    }
                }
            }
        }

        protected void FBAProcessSingleUser_Submit_Button_Click(object sender, EventArgs e)
        {
            try
            {
                this.FBAProcessSingleUser_Error_Label.Text = "";
                this.FBAProcessSingleUser_Error_Label.Visible = false;

                // SelectedValue is the implementation ID stored as the item value. It is empty
                // when the list has no items.
                string authenticationImplementationID = this.FBAProcessSingleUser_authenticationImplementationID_DropDownList.SelectedValue;
                string userName = this.FBAProcessSingleUser_Username_TextBox.Text;

                // Both values must be non-empty. The text is not trimmed, so a name made only of
                // spaces passes this check.
                if ((authenticationImplementationID != null) && (!authenticationImplementationID.Equals(String.Empty)) && (userName != null) && (!userName.Equals(String.Empty)))
                {
                    // Only the user name and the authentication implementation ID are set on the
                    // User that is passed on.
                    User user = new User();
                    user.userName = userName;
                    user.authenticationImplementationID = authenticationImplementationID;
                    fBAAdminUtil.processSingleUser(user);
                }
                else
                {
                    // Thrown so that the shared catch below shows this message in the error label.
                    throw new Exception("Invalid user name or authentication method selection");
                }
            }
            catch (Exception ex)
            {
                this.FBAProcessSingleUser_Error_Label.Text = ex.Message;
                this.FBAProcessSingleUser_Error_Label.Visible = true;
            }
        }
        #endregion
    }
}
