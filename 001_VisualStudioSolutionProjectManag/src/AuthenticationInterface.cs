/*
 * Defines the contracts and data types for a login page that supports several pluggable login
 * methods. IAuth is the page-side proxy that receives the page's controls and HTTP context and
 * handles load and command events. IAuthenticate and IAuthorize each point to the other and share
 * a string configuration dictionary and the page's control collection. User carries profile
 * fields, credentials and lists of roles to grant or revoke as it passes between these parts. In
 * AuthAspNet, pageControls is assigned before any display or processing method is called.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;
using System.Web.Security;
using System.Web;
using System.Web.Profile;

namespace edu.fensania.cyvetia.auth
{
    /// <summary>
    /// Page-level proxy contract. AuthAspNet implements it, and its pageControls setter locates the
    /// named form controls, so a host sets pageControls before calling proxyPageLoad.
    /// </summary>
    internal interface IAuth
    {
        System.Web.UI.ControlCollection pageControls
        {
            get;
            set;
        }

        System.Web.HttpContext pageHttpContext
        {
            get;
            set;
        }

        /// <summary>
        /// Called in place of the page's own load handling to rebuild the login UI from session
        /// state.
        /// </summary>
        void proxyPageLoad();

        /// <summary>
        /// Single handler for every button and link command; the implementation branches on
        /// CommandName.
        /// </summary>
        void proxyWebControl_Command(object sender, CommandEventArgs e);
    }

    /// <summary>
    /// One login method. AuthAspNet identifies each implementation by the value stored in
    /// configurationProperties under the resource-named ID key and matches it against command
    /// arguments and session values.
    /// </summary>
    internal interface IAuthenticate
    {

        IAuthorize authorizationImplementation
        {
            get;
            set;
        }

        /// <summary>
        /// AuthAspNet indexes this dictionary directly with the ID and display-name keys, so a
        /// missing key throws KeyNotFoundException rather than returning null.
        /// </summary>
        SortedDictionary<string,string> configurationProperties
        {
            get;
            set;
        }

        System.Web.UI.ControlCollection pageControls
        {
            get;
            set;
        }

        AuthenticationApplicationCollection authenticationApplicationCollection
        {
            get;
            set;
        }

        /// <summary>
        /// Fills the caller's User through ref and returns true on success; AuthAspNet then stores
        /// that User in session.
        /// </summary>
        bool processAuthentication(ref User currentUser);

        void displaySelectedAuthentication();

        void displayRegistration();

        void displayLoginHelp();

        void displayPasswordRecovery();

        /// <summary>
        /// Returns false when registration fails; AuthAspNet then shows FailureText and calls
        /// displayRegistration again.
        /// </summary>
        bool createUser();
    }

    /// <summary>
    /// Authorization counterpart to IAuthenticate. Failures are reported back to the caller through
    /// the ref loginError string, not through a return value.
    /// </summary>
    internal interface IAuthorize
    {
        SortedDictionary<string,string> configurationProperties
        {
            get;
            set;
        }

        System.Web.UI.ControlCollection pageControls
        {
            get;
            set;
        }

        IAuthenticate authenticationImplementation
        {
            get;
            set;
        }

        void processAuthorization(IAuthenticate authenticationImplementation, User currentUser, ref string loginError);

        /// <summary>
        /// Takes the User and the System.Web.Security MembershipUser by ref, so the implementation
        /// may replace either object the caller holds.
        /// </summary>
        void initiateUserProcessingSteps(IAuthenticate authenticationImplementation, ref User currentUser, ref MembershipUser fbaMembershipUser);
    }

    internal class UserCollection : List<User>
    {
        public UserCollection() { }
    }

    public class RoleMapCollection : List<RoleMap>
    {
        public RoleMapCollection() { }

    }

    /// <summary>
    /// Associates a role identifier with a group identifier and group name through public fields;
    /// the parameterless constructor leaves all three null.
    /// </summary>
    public class RoleMap
    {
        public string _roleIdentifier;
        public string _groupIdentifier;
        public string _groupName;

        public RoleMap(string roleIdentifier, string groupIdentifier, string groupName)
        {
            this._roleIdentifier = roleIdentifier;
            this._groupIdentifier = groupIdentifier;
            this._groupName = groupName;
        }

        public RoleMap() { }
    }

    public class User
    {
        /// <summary>
        /// Starts as an empty ArrayList so callers can Add roles without a null check; the public
        /// setter can still replace it with null.
        /// </summary>
        private ArrayList _RolesToAssign = new ArrayList();

        public string userType
        {
            get { return _UserType; }
            set { _UserType = value; }
        }

        public string userName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        public string userNameInRole
        {
            get { return _UserNameInRole; }
            set { _UserNameInRole = value; }
        }

        public string emailAddress
        {
            get { return _EmailAddress; }
            set { _EmailAddress = value; }
        }

        public string firstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }

        public string lastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }

        public string middleName
        {
            get { return _MiddleName; }
            set { _MiddleName = value; }
        }

        public string prefFirstName
        {
            get { return _PrefFirstName; }
            set { _PrefFirstName = value; }
        }

        public string displayName
        {
            get { return _DisplayName; }
            set { _DisplayName = value; }
        }

        public string title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        public string department
        {
            get { return _Department; }
            set { _Department = value; }
        }

        public string location
        {
            get { return _Location; }
            set { _Location = value; }
        }

        public string room
        {
            get { return _Room; }
            set { _Room = value; }
        }

        public string workPhone
        {
            get { return _WorkPhone; }
            set { _WorkPhone = value; }
        }

        public string domain
        {
            get { return _Domain; }
            set { _Domain = value; }
        }

        public ArrayList rolesToAssign
        {
            get { return this._RolesToAssign; }
            set { this._RolesToAssign = value; }
        }

        /// <summary>
        /// Same empty-list default as _RolesToAssign, used for roles to remove.
        /// </summary>
        private ArrayList _RolesToRevoke = new ArrayList();
        public ArrayList rolesToRevoke
        {
            get { return this._RolesToRevoke; }
            set { this._RolesToRevoke = value; }
        }

        public string authenticationImplementationID
        {
            get { return _authenticationImplementationID; }
            set { _authenticationImplementationID = value; }
        }

        public string password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        public string passwordQuestion
        {
            get { return _PasswordQuestion; }
            set { _PasswordQuestion = value; }
        }

        public string passwordAnswer
        {
            get { return _PasswordAnswer; }
            set { _PasswordAnswer = value; }
        }

        /// <summary>
        /// All string backing fields default to null until set; none are validated or trimmed by
        /// the properties.
        /// </summary>
        private string _UserType;
        private string _UserName;
        private string _UserNameInRole;
        private string _EmailAddress;
        private string _FirstName;
        private string _LastName;
        private string _MiddleName;
        private string _PrefFirstName;
        private string _DisplayName;
        private string _Title;
        private string _Department;
        private string _Location;
        private string _Room;
        private string _WorkPhone;
        private string _Domain;
        private string _authenticationImplementationID;
        private string _Password;
        private string _PasswordQuestion;
        private string _PasswordAnswer;
    }

}
