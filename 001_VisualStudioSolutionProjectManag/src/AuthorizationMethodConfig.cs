namespace edu.fensania.cyvetia.auth
{
    using System;

    /// <summary>
    /// Associates a specific authentication implementation to a specific authorization implementation
    /// </summary>
    public class AuthorizationMethodConfig
    {
        ///<summary> The full assembly qualified name of the IAuthenticate class. </summary>
        public String _classTypeName;

        ///<summary> The Authorization Role Manager for the authorization implementation. </summary>
        public String _authorizatonRoleManagerProvider;

        ///<summary> The Authorization Membership Manager for the authorization implementation. </summary>
        public String _authorizatonMembershipProvider;

        ///<summary> The Unique Identifier for the authentication implementation. </summary>
        public String _id;

        /// <summary>
        /// Initializes a new instance of the AuthorizationMethodConfig class.
        /// </summary>
        /// <param name="classTypeName">The full assembly qualified name of the IAuthenticate class.</param>
        /// <param name="authorizatonRoleManagerProvider">The Authorization Role Manager for the authorization implementation.</param>
        /// <param name="authorizatonMembershipProvider">The Authorization Membership Manager for the authorization implementation.</param>
        /// <param name="id">The Unique Identifier for the authentication implementation.</param>
        public AuthorizationMethodConfig(
            String classTypeName,
            String authorizatonRoleManagerProvider,
            String authorizatonMembershipProvider,
            String id)
        {
            //CLASS TYPE NAME
            this._classTypeName = classTypeName;

            //AUTHORIZATION ROLE MANAGER
            this._authorizatonRoleManagerProvider = authorizatonRoleManagerProvider;
           
            //AUTHORIZATION MEMBERSHIP MANAGER
            this._authorizatonMembershipProvider = authorizatonMembershipProvider;
            
            //AUTHENTICATOR ID
            this._id = id;
        }

        /// <summary>
        /// Initializes a new instance of the AuthorizationMethodConfig class.
        /// </summary>
        public AuthorizationMethodConfig()
        {
        }
    }
}
