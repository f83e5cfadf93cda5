/*
 * Handles authorization for forms-based accounts stored through SQL membership and role providers.
 * The constructor records the class type and provider names in configurationProperties and
 * resolves both providers by those names once. initiateUserProcessingSteps runs a fixed sequence:
 * retrieve the stored user, processUser, processRoleAssignments, update the profile, then log.
 * processUser creates or recreates the forms record and revokes roles for directory-backed users.
 * processAuthorization is the login-time entry point. It may run that sequence, and then it either
 * disables the account after too many failures, reports an error, or sets the auth cookie and
 * redirects. authenticationImplementation must be set before processUser, which reads its
 * configuration.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;

namespace edu.fensania.cyvetia.auth
{
    internal class FBAAuthorize :  Page, IAuthorize
    {
        private IAuthenticate _authenticationImplementation;
        private ResourceManager rm = null;
        private AuthFBAUtil authFBAUtil = null;
        private AuthUserUtil authUserUtil = null;
        /// <summary>
        /// Keys are resource-defined property names; the same dictionary is also exposed through
        /// the configurationProperties property.
        /// </summary>
        public SortedDictionary<string, string> _configurationProperties;
        private SqlMembershipProvider fbaMembershipProvider = null;
        private SqlRoleProvider fbaRoleProvider = null;
        private MembershipUser fbaMembershipUser = null;
        private ControlCollection _pageControls = null;              

        public FBAAuthorize(String classTypeName, String roleManagerProviderName, String membershipProviderName)
        {
            this.authFBAUtil = new AuthFBAUtil();
            this.authUserUtil = new AuthUserUtil();
            Assembly _assembly = Assembly.GetExecutingAssembly();
            this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", _assembly);

            //Get the configuration properties
            this._configurationProperties = new SortedDictionary<string, string>();
            this._configurationProperties.Add(this.rm.GetString("Application_Config_Property_Name_Class_Type_Name"), classTypeName);
            this._configurationProperties.Add(this.rm.GetString("Application_Config_Property_Name_Role_Manager_Provider_Name"), roleManagerProviderName);
            this._configurationProperties.Add(this.rm.GetString("Application_Config_Property_Name_Membership_Provider_Name"), membershipProviderName);

            // Both providers are looked up once by the names just stored and reused for every
            // later call in this instance.
            this.fbaMembershipProvider = (SqlMembershipProvider)Membership.Providers[this.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];
            this.fbaRoleProvider = (SqlRoleProvider)Roles.Providers[this.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Role_Manager_Provider_Name")]];
        }

        public IAuthenticate authenticationImplementation
        {
            get { return _authenticationImplementation; }
            set { _authenticationImplementation = value; }
        }

        public ControlCollection pageControls
        {
            get { return _pageControls; }
            set
            {
                _pageControls = value;
                this.iterateWebControls(ref this._pageControls);
            }
        }

        private void iterateWebControls(ref ControlCollection controls)
        {
        }

        public SortedDictionary<string, string> configurationProperties
        {
            get { return _configurationProperties; }
            set { _configurationProperties = value; }
        }

        public void processUser(ref User currentUser, ref MembershipUser membershipUser)
        {            
            // Only directory-backed implementations, marked by a domain name property, do anything
            // here; for others membershipUser is left unchanged.
            if (this.authenticationImplementation.configurationProperties.ContainsKey(this.rm.GetString("Application_Config_Property_Name_Domain_Name")))
            {
                if (currentUser.emailAddress == null || currentUser.emailAddress.Equals(String.Empty))
                {
                    System.Guid guid = System.Guid.NewGuid();
                    // A missing email is replaced by a fresh GUID string followed by the domain
                    // suffix read from appSettings, so each generated address is unique.
                    currentUser.emailAddress = guid.ToString() + ConfigurationManager.AppSettings[this.rm.GetString("Configuration_Name_FBA_Membership_User_Default_Email_Address_Domain")];
                }

                if (membershipUser != null)
                {
                    // The existing provider key is cast to Guid and reused so a recreated record
                    // keeps the same key.
                    System.Guid providerUserKey = (System.Guid)membershipUser.ProviderUserKey;
                    // An approved record is deleted and recreated from the current user data; an
                    // unapproved record is left as is, so an account disabled by
                    // processAuthorization stays disabled.
                    if (membershipUser.IsApproved)
                    {
                        this.fbaMembershipProvider.DeleteUser(membershipUser.UserName, false);
                        membershipUser = this.authFBAUtil.createNewFormsBasedUserRecord(this.fbaMembershipProvider, currentUser, providerUserKey);
                    }
                }
                else
                {
                    // No existing record: create one under a new GUID key.
                    membershipUser = this.authFBAUtil.createNewFormsBasedUserRecord(this.fbaMembershipProvider, currentUser, System.Guid.NewGuid());
                }
                
                //Revoke previous roles
                if (currentUser.rolesToRevoke != null && currentUser.rolesToRevoke.Count >= 1)
                {
                    // The role provider's API takes arrays of users and roles, so the single user
                    // is wrapped in a one-element array.
                    string[] users = { currentUser.userNameInRole };
                    ArrayList rolesToRevoke = new ArrayList();
                    foreach (String role in currentUser.rolesToRevoke)
                    {
                        // Only roles that exist and that the user currently holds are kept, so the
                        // removal call names only real memberships.
                        if (fbaRoleProvider.RoleExists(role) && fbaRoleProvider.IsUserInRole(currentUser.userNameInRole, role))
                        {
                            rolesToRevoke.Add(role);
                        }
                    }
                    // Skips the provider call entirely when nothing qualifies.
                    if (rolesToRevoke.Count >= 1)
                    {
                        String[] roles = (String[])rolesToRevoke.ToArray(typeof(string));
                        fbaRoleProvider.RemoveUsersFromRoles(users, roles);
                    }
                }
            }
        }

        public void initiateUserProcessingSteps(IAuthenticate authenticationImplementation, ref User currentUser, ref MembershipUser fbaMembershipUser)
        {
            try
            {
                // The ID is set first so retrieveUser loads the record for this implementation
                // before the later steps use it.
                currentUser.authenticationImplementationID = authenticationImplementation.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
                this.authUserUtil.retrieveUser(ref currentUser);
                this.processUser(ref currentUser, ref fbaMembershipUser);
                this.processRoleAssignments(currentUser);
                // Profile update runs after role assignment, and the final log call records
                // success through the same logError method used for failures.
                this.authUserUtil.updateProfile(ref currentUser);
                this.authFBAUtil.logError(currentUser, "Processed user without error");
            }
            catch (Exception ex)
            {
                this.authFBAUtil.logError(currentUser, ex.Message);
                // Only the message text carries over into the new exception; the failure is logged
                // here before it propagates.
                throw new Exception("Error while processing user: " + ex.Message);
            }            
        }

        public void processAuthorization(IAuthenticate authenticationImplementation, User currentUser, ref string loginError)
        {
            // With an empty role name nothing runs and loginError keeps whatever value the caller
            // passed in.
            if (currentUser.userNameInRole != null && !currentUser.userNameInRole.Equals(String.Empty))
            {
                //Test to see if an FBA account for this user already exists.
                this.fbaMembershipUser = this.fbaMembershipProvider.GetUser(currentUser.userNameInRole, false);
                //Is User processing active
                if ((Boolean.Parse(ConfigurationManager.AppSettings[this.rm.GetString("Configuration_Name_Application_Enable_User_Processing")])))
                {
                    this.initiateUserProcessingSteps(authenticationImplementation, ref currentUser, ref this.fbaMembershipUser);
                }
                else
                {
                    if (this.fbaMembershipUser == null)
                    {
                        this.initiateUserProcessingSteps(authenticationImplementation, ref currentUser, ref this.fbaMembershipUser);
                    }
                }

                // Cleared before the checks so a successful path reports no error.
                loginError = null;
                // Once over the failure limit, only non-domain users with an existing record are
                // disabled. For domain users, or when no record is found, nothing is redirected
                // and loginError stays null.
                if (currentUser.userNameInRole != null && !currentUser.userNameInRole.Equals(String.Empty) && this.authFBAUtil.isOverLoginFailureLimit())
                {
                    if(!authenticationImplementation.configurationProperties.ContainsKey(this.rm.GetString("Application_Config_Property_Name_Domain_Name")))
                    {
                        MembershipUser membershipUser = this.fbaMembershipProvider.GetUser(currentUser.userNameInRole, false);
                        if (membershipUser != null)
                        {
                            // Marking the record unapproved also makes processUser skip recreating
                            // it and sends later logins to the locked-account message below.
                            membershipUser.IsApproved = false;
                            this.fbaMembershipProvider.UpdateUser(membershipUser);
                            loginError = "Maximum Login Failure Attemtps Exceeded. Account locked.";
                            return;
                        }
                    }
                }
                else
                {
                    if (this.fbaMembershipUser != null)
                    {
                        if (this.fbaMembershipUser.IsApproved)
                        {
                            // A successful approved login resets the session's failure counter.
                            Session.Remove(this.rm.GetString("Session_Variable_Name_Login_Error_Count"));
                            // The saved original query string is removed right after it is read,
                            // so it drives at most one redirect.
                            NameValueCollection originalQueryString = (NameValueCollection)Session[this.rm.GetString("Session_Variable_Name_Original_Request_Query_String")];  
                            Session.Remove(this.rm.GetString("Session_Variable_Name_Original_Request_Query_String"));
                            if (originalQueryString != null)
                            {
                                // Non-persistent cookie, set here because this branch redirects
                                // manually instead of through RedirectFromLoginPage.
                                FormsAuthentication.SetAuthCookie(currentUser.userNameInRole, false);
                                string queryString = "";
                                // Rebuilds the query string without ReturnUrl, encoding keys and
                                // values; a value with a null key is written alone. For example
                                // a=1, ReturnUrl=/x, b=2 gives "?a=1&b=2".
                                foreach (string key in originalQueryString.AllKeys)
                                {
                                    foreach (string value in originalQueryString.GetValues(key))
                                    {
                                        if (!"ReturnUrl".Equals(Server.UrlEncode(key)))
                                        {
                                            queryString = queryString + (key != null ? Server.UrlEncode(key) + "=" : "") + Server.UrlEncode(value) + "&";
                                        }
                                    }
                                }
                                if(!queryString.Equals(String.Empty))
                                {
                                    queryString = "?" + queryString.TrimEnd(new char[] { '&' });
                                }
                                string returnUrl = originalQueryString.Get("ReturnUrl");
                                // The return URL is used only if isLocalUrl accepts it; if it
                                // already has its own query string, the rebuilt one is dropped, so
                                // "/sites/x?y=1" is used as is.
                                if (returnUrl != null && !returnUrl.Equals(String.Empty) && this.isLocalUrl(returnUrl))
                                {
                                    if (returnUrl.Contains("?"))
                                    {
                                        queryString = "";
                                    }
                                    // Passing false means the response is not ended here, so code
                                    // after the call still runs.
                                    HttpContext.Current.Response.Redirect(returnUrl + queryString, false);
                                }
                                else
                                {
                                    HttpContext.Current.Response.Redirect(FormsAuthentication.DefaultUrl, false);
                                }
                            }
                            else
                            {
                                // With no saved query string, the standard forms redirect sets the
                                // cookie and goes to the requested or default page.
                                FormsAuthentication.RedirectFromLoginPage(currentUser.userNameInRole, false);
                            }
                        }
                        else
                        {
                            loginError = "Account locked.  Please contact the system administrator.";
                        }
                    }
                    else
                    {
                        // Reached when no forms record exists even after processing, for example
                        // when creation did not happen.
                        loginError = "Failed to create the FBA User.  Please contact the system administrator.";
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only URLs that point back to this site. Examples: "/sites/a" and "page.aspx"
        /// pass, "//example.com" and "/\x" fail, and an absolute http or https URL passes only if
        /// its host matches the current request's host, ignoring case.
        /// </summary>
        private bool isLocalUrl(string url)
        {
            // Any leading or trailing whitespace rejects the URL outright.
            if (url != url.Trim())
            {
                return false;
            }
            if (url.StartsWith("/"))
            {
                return !(url.Length > 1 && (url[1] == '/' || url[1] == '\\'));
            }
            Uri absoluteUri;
            if (Uri.TryCreate(url, UriKind.Absolute, out absoluteUri))
            {
                Uri requestUri = HttpContext.Current.Request.Url;
                return (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)
                    && String.Equals(absoluteUri.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase);
            }
            // Relative paths pass only if they contain no colon and no backslash, which rules out
            // scheme-prefixed values such as "mailto:x".
            return url.IndexOf(':') < 0 && url.IndexOf('\\') < 0;
        }

        public void processRoleAssignments(User currentUser)
        {
            // The two default roles and the configured custom roles are created before assignment;
            // roles outside those lists are not created here.
            this.configureDefaultApplicationRoles();
            this.configureCustomApplicationRoles();
            String[] users = { currentUser.userNameInRole };
            ArrayList rolesToAssign = new ArrayList();
            // Removal happens on this copy while the loop enumerates the original list, so the
            // collection being enumerated is never modified.
            rolesToAssign.AddRange(currentUser.rolesToAssign);

            foreach (String role in currentUser.rolesToAssign)
            {
                // A role is dropped only if it exists and the user already holds it;
                // ArrayList.Remove drops just the first of any duplicate entries.
                if (this.fbaRoleProvider.RoleExists(role) && this.fbaRoleProvider.IsUserInRole(currentUser.userNameInRole, role))
                {
                    rolesToAssign.Remove(role);
                }
            }

            if (rolesToAssign.Count >= 1)
            {
                String[] roles = (String[])rolesToAssign.ToArray(typeof(string));
                this.fbaRoleProvider.AddUsersToRoles(users, roles);
            }
        }
       
        private void configureDefaultApplicationRoles()
        {
            String roleName = this.rm.GetString("Application_Role_Name_Admins");
            if (!this.fbaRoleProvider.RoleExists(roleName))
            {
                this.fbaRoleProvider.CreateRole(roleName);
            }

            roleName = this.rm.GetString("Application_Role_Name_Visitors");
            if (!this.fbaRoleProvider.RoleExists(roleName))
            {
                this.fbaRoleProvider.CreateRole(roleName);
            }
        }

        /// <summary>
        /// Role names come from a comma-separated appSetting that must be present, because Split is
        /// called on it directly. Entries are neither trimmed nor filtered, so "A, B" yields " B"
        /// with a leading space.
        /// </summary>
        private void configureCustomApplicationRoles()
        {
            Char[] splitter = { ',' };
            String roleNames = ConfigurationManager.AppSettings[this.rm.GetString("Configuration_Name_FBA_Role_Names")];
            String[] roleNamesArray = roleNames.Split(splitter);
            foreach (String roleName in roleNamesArray)
            {
                if (!this.fbaRoleProvider.RoleExists(roleName))
                {
                    this.fbaRoleProvider.CreateRole(roleName);
                }
            }
        }
    }
}
