/*
 * User control that runs FBAAdminUtil.processAllUsers as an ASP.NET page async task. On load it
 * finds its error label in the page's control tree. The submit handler registers a PageAsyncTask
 * whose begin, end and timeout callbacks share the _dlgt and _taskprogress fields, then runs the
 * task within the current request. The work itself runs through the delegate's BeginInvoke.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace edu.fensania.cyvetia.auth
{
    public class FBAProcessAllUsers : System.Web.UI.UserControl
    {
        #region Page contorls assignment

        /// <summary>
        /// Setting this property is what binds the label field, so it must be set before the submit
        /// handler touches the label; Page_Load does this on every request.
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
        /// The label is found by type and ID through AuthFBAUtil.findNestedControl, so the ID here
        /// must match the markup.
        /// </summary>
        private void iterateWebControls(ref ControlCollection controls)
        {
            FBAProcessAllUsers_Error_Label = (Label)(authFBAUtil.findNestedControl(ref controls, typeof(Label), "FBAProcessAllUsers_Error_Label"));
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
        private Label FBAProcessAllUsers_Error_Label;
        private ResourceManager rm;

        #endregion
        #region Page events
        /// <summary>
        /// Returns the latest status text set by OnBegin, OnEnd or OnTimeout, or null if this
        /// instance has not run the task yet.
        /// </summary>
        public string GetAsyncTaskProgress()
        {
            return _taskprogress;
        }

        /// <summary>
        /// starts an asynchronous process to query Active Directory for group members which map to the 
        /// configured application role names. It updates the ASPNET.MembershipUser.Comment field to
        /// include the application role names and authentication method identifier corresponding to the found
        /// association.
        /// </summary>
        public void DoTheAsyncTask()
        {
            fBAAdminUtil.processAllUsers();
        }

        /// <summary>
        /// Begin callback of the PageAsyncTask. It records a running status, keeps the delegate in
        /// _dlgt so OnEnd can call EndInvoke on the same object, and starts DoTheAsyncTask with
        /// BeginInvoke. The framework's callback is passed through so the page learns when the work
        /// finishes.
        /// </summary>
        public IAsyncResult OnBegin(object sender, EventArgs e, AsyncCallback cb, object extraData)
        {
            _taskprogress = "Running async task to process all users.";
            _dlgt = new AsyncTaskDelegate(DoTheAsyncTask);
            IAsyncResult result = _dlgt.BeginInvoke(cb, extraData);
            return result;
        }

        /// <summary>
        /// EndInvoke must be called on the delegate that began the call, which is why _dlgt is a
        /// field. It also rethrows any exception raised inside processAllUsers.
        /// </summary>
        public void OnEnd(IAsyncResult ar)
        {
            _taskprogress = "Finished async task to process all users.";
            _dlgt.EndInvoke(ar);
        }

        /// <summary>
        /// Called instead of OnEnd when the task runs past Page.AsyncTimeout; the status text
        /// includes that timeout value.
        /// </summary>
        public void OnTimeout(IAsyncResult ar)
        {
            _taskprogress = "Asynchronous task to process all users failed to complete because it exceeded the AsyncTimeout parameter: " + this.Page.AsyncTimeout;
        }
        #endregion

        #region Delegates
        protected delegate void AsyncTaskDelegate();
		#endregion

        #region Private variables
        private string _taskprogress;
        private AsyncTaskDelegate _dlgt;
        #endregion

        /// <summary>
        /// Builds the helpers and loads the authentication and authorization collections. Any
        /// failure is rethrown as a new exception that keeps only the original message, behind a
        /// prefix naming this constructor.
        /// </summary>
        public FBAProcessAllUsers()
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
            catch (Exception ex) { throw new Exception("Error in FBAProcessAllUsers constructor: " + ex.Message); }
        }

        #region Events
        /// <summary>
        /// In ASP.NET, Page_Load runs before postback event handlers, so rebinding here sets the
        /// label field before the click handler uses it.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            this.pageControls = this.Page.Controls;
        }

        protected void FBAProcessAllUsers_Submit_Button_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears any earlier error so that only a failure from this run is shown.
                this.FBAProcessAllUsers_Error_Label.Text = "";
                this.FBAProcessAllUsers_Error_Label.Visible = false;
                // The final true lets this task run in parallel with other registered tasks. The
                // name string reaches OnBegin as extraData.
                PageAsyncTask pat = new PageAsyncTask(new BeginEventHandler(this.OnBegin), new EndEventHandler(this.OnEnd),
                new EndEventHandler(this.OnTimeout), "FBAProcessAllUsers1", true);
                this.Page.RegisterAsyncTask(pat);
                // Runs the registered task now, inside this handler, instead of waiting for the
                // page's default async point.
                this.Page.ExecuteRegisteredAsyncTasks();
            }
            catch (Exception ex)
            {
                // Errors raised while registering or starting the task are shown in the label and
                // do not leave the page.
                this.FBAProcessAllUsers_Error_Label.Text = ex.Message;
                this.FBAProcessAllUsers_Error_Label.Visible = true;
            }
        }
        #endregion
    }
}
