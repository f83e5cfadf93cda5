/*
 * For users in the "Admins" role, this SharePoint web part hosts FBAProcessSingleUser.ascx from
 * the class's server-relative resource folder; other users get an error text. The constructor
 * works out that folder from the context web. CreateChildControls joins it with the .ascx name and
 * loads the control. Any exception, including the non-admin refusal, is written to the event log
 * and its message is shown in place of the control. RenderContents writes the current user name
 * before the child controls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Web.Security;


namespace edu.fensania.cyvetia.auth.FBAAdmin
{
    [Guid("ed60b284-a443-4dd4-9b63-d8176b9c911d")]
    public class FBAProcessSingleUser : System.Web.UI.WebControls.WebParts.WebPart
    {
        private UserControl usercontrol;
        /// <summary>
        /// Set in the constructor and read in CreateChildControls, so the folder is looked up once
        /// per instance.
        /// </summary>
        private string resourcePath;

        public FBAProcessSingleUser()
        {
            this.ExportMode = WebPartExportMode.All;
            SPWeb currentWeb = SPControl.GetContextWeb(Context);

            Type thisType = this.GetType();

            resourcePath = SPWebPartManager.GetServerRelativeClassResourcePath(currentWeb, thisType);

        }

        protected override void CreateChildControls()
        {

            try
            {
                base.CreateChildControls();

                // Clearing after the base call leaves only the loaded control or the error literal
                // in the part.
                Controls.Clear();
                if (Roles.IsUserInRole(this.Page.User.Identity.Name, "Admins"))
                {
                    usercontrol = (UserControl)Page.LoadControl(resourcePath + "/FBAProcessSingleUser.ascx");
                    Controls.Add(usercontrol);
                }
                else
                {
                    // Throwing sends non-admins through the shared catch, so they see this message
                    // as plain text.
                    throw(new Exception("Admin access required."));
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("WebParts", "edu.fensania.cyvetia.auth.FBAAdmin.FBAProcessSingleUser" + ex.ToString());
                Controls.Add(new LiteralControl(ex.Message));
            }

        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<meta name=\"WebPartPageDefaultViewPersonal\"/>");
            // This line comes before base.RenderContents, so the user name shows above the loaded
            // control or the error text.
            writer.Write("User: " + this.Page.User.Identity.Name + "<br>");
            base.RenderContents(writer);
        }


    }
}
