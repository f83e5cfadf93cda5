using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml.Xsl;
using System.Web.Security;
using System.DirectoryServices;

namespace edu.fensania.cyvetia.auth
{
	/// <summary>
	/// This class provides support functions for .aspx pages and other .NET code, for forms based logins.
	/// </summary>
    public class AuthClientUtil : System.Web.UI.Page
    {
        #region Inits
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
        private ResourceManager rm;
        #endregion
        #endregion

       

        /// <summary>
		/// This constructor parses the authentication and authorization implementation configuration files and 
		/// assigns the parsed list of authentication and authorization implementation objects to the instantiated
		/// object's variables.
		/// </summary>
        public AuthClientUtil()
        {
            // Created before processAuthConfiguration is called below, which runs on this object.
            this.authFBAUtil = new AuthFBAUtil();

            // Define a resource manager to retrieve string values from the string table resource.
            Assembly a = Assembly.GetExecutingAssembly();
            // The base name must match the embedded resource name. GetString returns null for a
            // missing key, and every session and config key here is looked up through it.
            rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

            // Fills both collections by reference. The lookups below loop over
            // iAuthenticateCollection, so it must be set here before any of them runs.
            authFBAUtil.processAuthConfiguration(ref this.iAuthenticateCollection, ref this.iAuthorizeCollection);
        }
		/// <summary>
		/// This method retrieves the User object from the Session variable.
		/// </summary>
		/// <returns>A User object containing the username and authentication method identifier used for the session.</returns>
        public User getAuthenticatedUser()
        {
            // Returns null when the session holds nothing under this key. The cast throws
            // InvalidCastException if a different type is stored there.
            return ((User)Session[rm.GetString("Session_Variable_Name_Current_Authenticated_User")]);
        }
        
        /// <summary>
        /// This method determines the authentication method selected for the current page request. 
        /// </summary>
        /// <returns>An IAuthenticate interface object thats authentication method identifier corresponds to that of the login request.</returns>
        private IAuthenticate getSelectedAuthenticationMethod()
        {
            IAuthenticate authenticationImplementation = null;
            // A null or empty value means no method has been chosen yet, and the method then
            // returns null.
            string selectedAuthenticationMethod = (string)Session[rm.GetString("Session_Variable_Name_Last_Authentication_Method_ID")];

            if ((selectedAuthenticationMethod != null) && (!selectedAuthenticationMethod.Equals(String.Empty)))
            {
                // There is no break, so if several implementations share the same ID, the last
                // match in the collection wins.
                foreach (IAuthenticate authenticateImplementation in this.iAuthenticateCollection)
                {
                    // String == compares by value, case-sensitively, so the stored ID must match
                    // the configured ID exactly.
                    if (authenticateImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_ID")] == selectedAuthenticationMethod)
                    {
                        authenticationImplementation = authenticateImplementation;
                    }
                }
            }

            return authenticationImplementation;
        }

        /// <summary>
        /// This method returns the authorization mechanism that corresponds to the authentication mechanism that was last selected by a user. 
        /// </summary>
        /// <returns>An IAuthorize interface object that implements the authorization logic for a particular authorization system.</returns>
        private IAuthorize getSelectedAuthorizationMethod() 
        {
            IAuthorize authorizationImplementation = null;
            IAuthenticate authenticationImplementation = getSelectedAuthenticationMethod();

            if (authenticationImplementation != null) 
            {
                // The authorization object is taken from the selected authentication object, not
                // looked up in iAuthorizeCollection.
                authorizationImplementation = authenticationImplementation.authorizationImplementation;
            }

            return authorizationImplementation;
        }

        /// <summary>
        /// This method finds and returns the MembershipProvider object that corresponds to the authentication provider object selected by the user.
        /// This method assumes that the use of the Application_Config_Property_Name_Membership_Provider_Name and Application_Config_Property_Name_Role_Manager_Provider_Name are
        /// mutually exclusive to the use of the Active Directory provider.
        /// </summary>
        /// <returns>A MembershipProvider object representing the configured object for the authentication implementation.</returns>
        public System.Web.Security.MembershipProvider getSelectedMembershipProvider()
        {
            System.Web.Security.MembershipProvider membershipProvider = null;
            IAuthenticate authenticationImplementation = getSelectedAuthenticationMethod();

            if (authenticationImplementation != null)
            {
                string membershipProviderName = authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")];

                // Returns null when no provider is registered under the configured name.
                membershipProvider = Membership.Providers[membershipProviderName];
            }

            return membershipProvider;
        }

        /// <summary>
        /// This method finds and returns the RoleProvider object that corresponds to the authorization provider object selected by the user.
        /// This method assumes that the use of the Application_Config_Property_Name_Membership_Provider_Name and Application_Config_Property_Name_Role_Manager_Provider_Name are
        /// mutually exclusive to the use of the Active Directory provider.
        /// </summary>
        /// <returns>A RoleProvider object representing the configured object for the authorization implementation.</returns>
        public System.Web.Security.RoleProvider getSelectedRoleProvider()
        {
            System.Web.Security.RoleProvider roleProvider = null;
            // This goes through the same session ID as the membership lookup, so both providers
            // follow one selected method.
            IAuthorize authorizationImplementation = getSelectedAuthorizationMethod();

            if (authorizationImplementation != null)
            {
                string roleProviderName = authorizationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Role_Manager_Provider_Name")];

                // Returns null when no role provider is registered under the configured name.
                roleProvider = Roles.Providers[roleProviderName];
            }

            return roleProvider;
        }
    }

}
