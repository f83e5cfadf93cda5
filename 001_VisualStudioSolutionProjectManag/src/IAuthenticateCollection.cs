/*
 * Holds a list of IAuthenticate implementations, using only the behaviour of List<T>.
 */
using System.Web.UI.WebControls;
using System.Security.Policy;
using System.Collections.Generic;


namespace edu.fensania.cyvetia.auth
{
    class IAuthenticateCollection : List<IAuthenticate>
    {
        public IAuthenticateCollection()
            : base()
        {
        }
    }
}
