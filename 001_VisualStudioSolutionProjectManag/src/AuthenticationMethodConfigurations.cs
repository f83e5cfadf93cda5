/*
 * A named list of authentication method settings that adds nothing beyond List.
 */
using System.Collections.Generic;
 
namespace edu.fensania.cyvetia.auth
{
  public class AuthenticationMethodConfigurations : List<AuthenticationMethodConfig>
  {
    public AuthenticationMethodConfigurations()
    {
    }
  }
}
