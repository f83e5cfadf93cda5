/*
 * List type that AuthConfig uses to hold its authorization method configurations.
 */
using System.Collections.Generic;


namespace edu.fensania.cyvetia.auth
{
	public class AuthorizationMethodConfigurations : List<AuthorizationMethodConfig> { }
}
