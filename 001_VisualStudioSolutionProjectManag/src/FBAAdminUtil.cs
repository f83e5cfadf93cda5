/*
 * Runs user processing outside a login request, either for one given user or for every user
 * returned by AuthUserUtil.retrieveUsers. The constructor loads the authentication and
 * authorization collections through AuthFBAUtil.processAuthConfiguration. processSingleUser finds
 * the authentication implementation whose configured ID matches the user's. It resolves the user's
 * role name and makes sure a forms-based membership record exists where it can. It then hands off
 * to that implementation's authorization object, which retrieves the user, assigns roles and
 * updates the profile. processAllUsers drives processSingleUser over the retrieved list. Both
 * methods depend on the collections the constructor fills.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Resources;
using System.Reflection;

namespace edu.fensania.cyvetia.auth
{
    internal class FBAAdminUtil
    {
        /// <summary>
        /// Both collections stay null until the constructor passes them by ref to
        /// processAuthConfiguration, which assigns them.
        /// </summary>
        private IAuthenticateCollection iAuthenticateCollection = null;
        private IAuthorizeCollection iAuthorizeCollection = null;
        private AuthFBAUtil authFBAUtil = null;
        private AuthUserUtil authUserUtil = null;
        private ResourceManager rm = null;
        
        public FBAAdminUtil()
        {
            this.authFBAUtil = new AuthFBAUtil();
            this.authUserUtil = new AuthUserUtil();
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // Configuration property keys, role names and other lookup strings all come from this
            // embedded resource, so every GetString call below depends on it.
            this.rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", _assembly);

            // processSingleUser enumerates iAuthenticateCollection directly, so it relies on this
            // call having populated it.
            this.authFBAUtil.processAuthConfiguration(ref iAuthenticateCollection, ref iAuthorizeCollection);
        }

        public void processSingleUser(User currentUser)
        {
            try
            {                  
                bool authenticationImplementationFound = false;
                // Linear search by ID; the break statements inside stop at the first match, so
                // duplicate IDs after it are never reached.
                foreach (IAuthenticate iAuthenticate in this.iAuthenticateCollection)
                {
                    if (currentUser.authenticationImplementationID == iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")])
                    {
                        authenticationImplementationFound = true;
                        // Gives the authorization object a back-reference, which
                        // FBAAuthorize.processUser uses to read the authentication side's
                        // configuration, such as whether a domain name is set.
                        iAuthenticate.authorizationImplementation.authenticationImplementation = iAuthenticate;

                        MembershipUser fbaMembershipUser = null;
                        // The presence of a domain name property marks a directory-backed
                        // implementation; only that kind resolves userNameInRole through
                        // processCommonDomainLogin.
                        if (iAuthenticate.configurationProperties.ContainsKey(this.rm.GetString("Application_Config_Property_Name_Domain_Name")))
                        {
                            MembershipUser ldapMembershipUser = null;
                            this.authFBAUtil.processCommonDomainLogin(iAuthenticate, ref currentUser, ref ldapMembershipUser);
                            
                            // A null result means the directory login step returned no account for
                            // this user, so processing stops with a message naming the
                            // implementation's display name and ID.
                            if (ldapMembershipUser == null)
                            {
                                throw new Exception("User name '" + currentUser.userName + "' is not an active user account for '" + iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Display_Name")] + " (" + iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")] + ")");
                            }
                        }
                        else
                        {
                            // Implementations without a domain use the plain user name as the role
                            // name and queue the Visitors role for assignment later in
                            // processRoleAssignments.
                            currentUser.userNameInRole = currentUser.userName;
                            currentUser.rolesToAssign.Add(this.rm.GetString("Application_Role_Name_Visitors"));                            
                        }

                        // With no role name there is nothing to process; break leaves the loop
                        // with the found flag already true, so the method returns without error.
                        if (currentUser.userNameInRole == null || currentUser.userNameInRole.Equals(String.Empty))
                        {
                            break;
                        }
                        
                        // The provider name comes from the authorization implementation's
                        // configuration, not the authentication one; Membership.Providers returns
                        // null for an unknown name, which the next check turns into an exception.
                        SqlMembershipProvider fbaMembershipProvider = (SqlMembershipProvider)Membership.Providers[iAuthenticate.authorizationImplementation.configurationProperties[this.rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];
                        if (fbaMembershipProvider == null)
                        {
                            throw new Exception("Failed to retrieve the FBA SQLMembershipProvider.");
                        }
                        fbaMembershipUser = fbaMembershipProvider.GetUser(currentUser.userNameInRole, false);
                        // Only non-domain users with no existing forms record get one created
                        // here; domain users get theirs created or recreated later in
                        // FBAAuthorize.processUser.
                        if(!iAuthenticate.configurationProperties.ContainsKey(this.rm.GetString("Application_Config_Property_Name_Domain_Name")) && fbaMembershipUser == null)
                        {
                            // The ID is set before retrieveUser so the stored record is fetched
                            // under the matched implementation.
                            currentUser.authenticationImplementationID = iAuthenticate.configurationProperties[this.rm.GetString("Application_Config_Property_Name_ID")];
                            this.authUserUtil.retrieveUser(ref currentUser);
                            // All three of password, question and answer must be non-null and
                            // non-empty; for example, a user with a password but an empty question
                            // ends in the exception below.
                            if(!(currentUser.password == null || currentUser.password.Equals(String.Empty) ||
                                currentUser.passwordAnswer == null || currentUser.passwordAnswer.Equals(String.Empty) ||
                                currentUser.passwordQuestion == null || currentUser.passwordQuestion.Equals(String.Empty)))
                            {
                                fbaMembershipUser = this.authFBAUtil.createNewFormsBasedUserRecord(fbaMembershipProvider, currentUser, System.Guid.NewGuid());
                            }
                            else
                            {
                                throw new Exception("Unable to create a new FBA user because the password, password question or password answer is not valid.");
                            }
                        }

                        // fbaMembershipUser is passed by ref and may still be null here, for
                        // domain users whose record does not exist yet.
                        iAuthenticate.authorizationImplementation.initiateUserProcessingSteps(iAuthenticate, ref currentUser, ref fbaMembershipUser);
                        break;
                    }
                }
                // Reached only when no implementation's ID matched the user's
                // authenticationImplementationID.
                if (!authenticationImplementationFound)
                {
                    throw new Exception("Invalid authentication implementation ID");
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged against the user before being rethrown to the caller.
                this.authFBAUtil.logError(currentUser, ex.Message);

                throw ex;
            }
        }
        
        public void processAllUsers()
        {           
            UserCollection userCollection = this.authUserUtil.retrieveUsers();
            // Reverse flips the list in place, so users are processed in the opposite order from
            // the one retrieveUsers returned.
            userCollection.Reverse();
            
            foreach (User currentUser in userCollection)
            {
                try
                {
                    // processSingleUser has already logged the error, and the empty catch lets the
                    // remaining users still be processed.
                    this.processSingleUser(currentUser);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
