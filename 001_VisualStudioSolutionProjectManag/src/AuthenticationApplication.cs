namespace edu.fensania.cyvetia.auth
{
	/// <summary>
	/// This class provides a container that associates an authentication application group name with a role map collection.
	/// </summary>
    public class AuthenticationApplication
    {
        
        /// <summary>
        /// The label that designates a given application group name in an Active Directory Group. The application group name provides a means to 
        /// identify a PeopleAdmin application instance so that users can be denied login for an application group name to which they are not assigned.
        /// </summary>
    	public string _authenticationApplicationName;

    	/// <summary>
    	/// A map of role mappings to application role names. This defines the scope of Active Directory group names that can map to a given application role name,
    	/// and it allows for multiple AD Group names that contain the same scope of users to map to the same application role name.
    	/// </summary>
    	public RoleMapCollection _roleMapCollection;

    	/// <summary>
    	/// Constructor defines the AuthenticationApplication with an application name label and role map collection.
    	/// </summary>
    	/// <param name="authenticationApplicationName">A string value representing a descriptive name for the PeopleAdmin application. Note it is required that this name
    	/// NOT contain any spaces.</param>
    	/// <param name="roleMapCollection">roleMapCollection A collection of RoleMaps that define the association between Active Directory group names
    	/// and application role names.</param>
    	public AuthenticationApplication(string authenticationApplicationName, RoleMapCollection roleMapCollection)
        {
        	// Stored as given. The no-spaces requirement on the name is left to the caller.
        	this._authenticationApplicationName = authenticationApplicationName;
            this._roleMapCollection = roleMapCollection;
        }
        
        /// <summary>
        /// Leaves both fields null until they are assigned.
        /// </summary>
        public AuthenticationApplication() { }
    }
}
