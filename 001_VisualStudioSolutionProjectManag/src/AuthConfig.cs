using System.Xml.Serialization;

namespace edu.fensania.cyvetia.auth
{
  /// <summary>
  /// A class to process an authentication implementation XML file which defines authorization method configuration name value pairs and a group of authentication method
  /// configuration name value pair collections.
  /// </summary>
  [XmlRoot("AuthConfig", Namespace = "edu.fensania.cyvetia.auth", IsNullable = false)]
  public class AuthConfig
  {
      #region Properties
      
      /// <summary>
      /// Defines an AuthenticationMethodConfigurations object which holds a list of AuthenticationMethodConfig objects, each with their
      /// own collection of ValuePair objects which contain configuration name and value pairings
      /// </summary>
      public AuthenticationMethodConfigurations AuthenticationMethodConfigurations = new AuthenticationMethodConfigurations();

      /// <summary>
      /// Defines an AuthorizationMethodConfigurations object which holds a list of AuthorizationMethodConfig objects, each with their
      /// own collection of ValuePair objects which contain configuration name and value pairings
      /// </summary>
      public AuthorizationMethodConfigurations AuthorizationMethodConfigurations = new AuthorizationMethodConfigurations();
    #endregion
  }
}
