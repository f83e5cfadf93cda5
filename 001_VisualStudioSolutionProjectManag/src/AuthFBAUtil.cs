using System;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;


namespace edu.fensania.cyvetia.auth {

/// <summary>
/// Helper shared by the authentication classes. It derives from Page so that Server and Session are
/// reachable. Every instance reads the resource file and the application database connection
/// string.
/// </summary>
internal class AuthFBAUtil : Page
{

  // Class members
  private ResourceManager rm;
  private String eduFensaniaCyvetiaLibDataConn;

  // Constructor
  public AuthFBAUtil()
  {
    // load resource file
    Assembly a = Assembly.GetExecutingAssembly();
    rm = new ResourceManager("edu.fensania.cyvetia.auth.Resource", a);

    // retrieve lib connection string from configuration file
    try
    {
      // A missing connection string entry makes ToString throw, which is rethrown with only its
      // message.
      eduFensaniaCyvetiaLibDataConn = ConfigurationManager.ConnectionStrings["ApplicationDBConnectionString"].ToString();
    }
    catch( Exception e )
    {
      throw new Exception( "Error while retrieving ApplicationDBConnectionString from configuration file: " + e.Message );
    }
  }

  /// <summary>
  /// Reads the XML configuration, creating a default file when it is missing, then builds the
  /// authorization objects before the authentication objects, because each authentication object is
  /// handed its matching authorization object. Both ref collections are replaced, not appended to.
  /// </summary>
  public void processAuthConfiguration( ref IAuthenticateCollection iAuthenticateCollection, ref IAuthorizeCollection iAuthorizeCollection )
  {
    /*
      This function processes the authentication authorization configuration file (XML format) and 
      instantiates a list of configured authentication objects to be used at login.
      If the configuration file doesn't exist a default one is created from the resource file values.
      
      The configuration file allows:
      
      1) An infinite number of authentication methods - CAS, Active Directory, etc (user-specified class path)
      2) An infinite number of CAS, Active Directory, etc. authentication methods using different 
         Active Directory bind paths, domains, membership providers, etc.
      3) An infinite number of authorization methods
         - the specified role manager provider processes the authorization logic against the configured 
           membership provider. 
      4) An infinite number of application names that are defined for each authentication method
      5) An infinite number of roles mapped for each authentication application name
      6) The configuration file allows for each authentication method to use a different authorization method
    */

    // full all auth stuff into auth config type
    AuthConfig authConfig = null;

    // try open, and if doesn't exists create, the configuration file
    FileStream fileStream = null;
    String authConfigurationFilePathAndName = null;
    // The app setting holds a virtual path that Server.MapPath turns into a physical one. A
    // missing setting or an unmappable path ends in the wrapped exception below.
    try
    {
      // set the configuation file
      authConfigurationFilePathAndName = Server.MapPath( ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Application_Auth_Config_File_Path_And_Name")] );
    
      // check it the config file xists and load into auth config object
      if (File.Exists(authConfigurationFilePathAndName))
      {

        // XmlSerializer needs AuthConfig and the types it holds to be public with parameterless
        // constructors.
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(AuthConfig));
        fileStream = new FileStream(authConfigurationFilePathAndName, FileMode.Open, FileAccess.Read);
        authConfig = (AuthConfig) xmlSerializer.Deserialize(fileStream);
        fileStream.Close();
        
      }
      else
      {
        // there isn't a configuration file with the authentication authorization configuation information
        // so create a default and save
        fileStream = new FileStream(authConfigurationFilePathAndName, FileMode.Create);
        // The default holds one authorization method, one application with one role map, and one
        // authentication method tied to that authorization class type. It is written to disk and
        // also used for this call.
        XmlSerializer writer = new XmlSerializer(typeof(AuthConfig));
        authConfig = new AuthConfig();
        
        // fill the default values from the resource file

        // authorization method
        AuthorizationMethodConfig authzMethodConfig = new AuthorizationMethodConfig(rm.GetString("Application_Default_Authorization_Method_Class_Type"),
                                                                                    rm.GetString("Application_Default_Authorization_Method_Role_Provider"),
                                                                                    rm.GetString("Application_Default_Authentication_Method_Membership_Provider"),
                                                                                    rm.GetString("Application_Default_Authorization_Method_ID"));

        // add any new authorization method objects the authorization method object ArrayList
        authConfig.AuthorizationMethodConfigurations.Add(authzMethodConfig);


        // authentication application-to-group map
        RoleMap roleMap = new RoleMap(rm.GetString("Application_Default_Authentication_Application_Role_Identifier"),
                                      rm.GetString("Application_Default_Authentication_Application_Group_Identifier"),
                                      rm.GetString("Application_Default_Authentication_Application_Group_Name"));
        // add new map to collection
        RoleMapCollection roleMapCollection = new RoleMapCollection();
        roleMapCollection.Add(roleMap);
      
        // authentication application
        AuthenticationApplication authApplication = new AuthenticationApplication(rm.GetString("Application_Default_Authentication_Application_Name"), roleMapCollection);
        // add new app to collection
        AuthenticationApplicationCollection authAppCollection = new AuthenticationApplicationCollection();
        authAppCollection.Add(authApplication);

        // authentication method
        AuthenticationMethodConfig authnMethodConfig = new AuthenticationMethodConfig (  rm.GetString("Application_Default_Authentication_Method_Class_Type"),
                                                                                         null,
                                                                                         null,
                                                                                         rm.GetString("Application_Default_Authentication_Method_Membership_Provider"),
                                                                                         rm.GetString("Application_Default_Authentication_Method_Display_Name"),
                                                                                         rm.GetString("Application_Default_Authentication_Method_ID"),
                                                                                         rm.GetString("Application_Default_Authorization_Method_Class_Type"),
                                                                                         rm.GetString("Application_Default_Authentication_Login_Help_Content"),
                                                                                         authAppCollection);

        // add any new authentication method objects to the ArrayList
        authConfig.AuthenticationMethodConfigurations.Add(authnMethodConfig);

        // write file to disk
        writer.Serialize(fileStream, authConfig);
        fileStream.Close();         
      }
    }
    catch (Exception e)
    {

      throw new Exception("Error while attempting to access authentication and authorization method configuration file. " + e.Message);

    }
    finally
    {
      // Closing again is harmless after the explicit Close calls; it covers the case where
      // deserialization or serialization throws before them.
      if (fileStream != null) 
        fileStream.Close();

    }
    
    // instantiate all configured authorization objects
    iAuthorizeCollection = new IAuthorizeCollection();
    // authConfig is set here, because both branches above either assign it or throw.
    foreach (AuthorizationMethodConfig authzMethodConfig in authConfig.AuthorizationMethodConfigurations)
    {
      IAuthorize iAuthorizeImplementation = null;

      // set the authorization method
      String authorizationMethodTypeName = authzMethodConfig._classTypeName;

      // Only the forms-based authorization type name is recognized. Any other or empty class type
      // name is skipped and does not enter the collection.
      if (authorizationMethodTypeName != null && !authorizationMethodTypeName.Equals(String.Empty))
      {      
        //Forms based authorization
        if (authorizationMethodTypeName == rm.GetString("Application_Authorization_Method_Type_Name_FBA"))
          iAuthorizeImplementation = new FBAAuthorize(authzMethodConfig._classTypeName,
                                                           authzMethodConfig._authorizatonRoleManagerProvider,
                                                           authzMethodConfig._authorizatonMembershipProvider);
      }

      // add the authorization implemenation to the collection
      if (iAuthorizeImplementation != null)
        iAuthorizeCollection.Add(iAuthorizeImplementation);
    }

    // instantiate all configured authentication objects
    // send over authentication configuration file method collection and the authentication objects collection
    // populated by the method above
    iAuthenticateCollection = new IAuthenticateCollection();
    foreach (AuthenticationMethodConfig authnMethodConfig in authConfig.AuthenticationMethodConfigurations)
    {
      
      // find the authorize object to send to the authenticate class
      IAuthorize iAuthorizeImplementation = null;
      // Matched by class type name, not ID. If several authorization methods share a type name,
      // the last one wins; with none, the authentication object gets null.
      foreach (IAuthorize iAuthorize in iAuthorizeCollection)
      {
        if (iAuthorize.configurationProperties[rm.GetString("Application_Config_Property_Name_Class_Type_Name")] == authnMethodConfig._authorizationMethodClassTypeName)
        {
          iAuthorizeImplementation = iAuthorize;
        }
      }

      // instantiate new class using type
      IAuthenticate iAuthenticateImplementation = null;

      // set the authentication method
      String authenticationMethodTypeName = authnMethodConfig._classTypeName;

      // An empty or unrecognized class type name leaves the implementation null, and that null is
      // still added below. Each authentication method yields exactly one entry, so the collection
      // keeps the configuration order.
      if (authenticationMethodTypeName != null && !authenticationMethodTypeName.Equals(String.Empty))
      {
        // CAS authentication
        if (authenticationMethodTypeName == rm.GetString("Application_Authentication_Method_Type_Name_CAS"))
          iAuthenticateImplementation = new CASAuthenticate ( 
                                                             authnMethodConfig._classTypeName,
                                                             authnMethodConfig._activeDirectoryBindPath,
                                                             authnMethodConfig._domainName,
                                                             authnMethodConfig._membershipProviderName,
                                                             authnMethodConfig._displayName,
                                                             authnMethodConfig._id,
                                                             iAuthorizeImplementation,
                                                             authnMethodConfig._loginHelpContent,
                                                             authnMethodConfig._authenticationApplicationCollection
                                                            );

        // Active Directory authentication
        if (authenticationMethodTypeName == rm.GetString("Application_Authentication_Method_Type_Name_AD"))
          iAuthenticateImplementation = new ADAuthenticate   ( 
                                                             authnMethodConfig._classTypeName,
                                                             authnMethodConfig._activeDirectoryBindPath,
                                                             authnMethodConfig._domainName,
                                                             authnMethodConfig._membershipProviderName,
                                                             authnMethodConfig._displayName,
                                                             authnMethodConfig._id,
                                                             iAuthorizeImplementation,
                                                             authnMethodConfig._loginHelpContent,
                                                             authnMethodConfig._authenticationApplicationCollection
                                                            );

        // Forms based authentication
        if (authenticationMethodTypeName == rm.GetString("Application_Authentication_Method_Type_Name_FBA"))
          iAuthenticateImplementation = new FBAAuthenticate  ( 
                                                             authnMethodConfig._classTypeName,
                                                             authnMethodConfig._membershipProviderName,
                                                             authnMethodConfig._displayName,
                                                             authnMethodConfig._id,
                                                             iAuthorizeImplementation,
                                                             authnMethodConfig._loginHelpContent,
                                                             authnMethodConfig._authenticationApplicationCollection
                                                            );
      }
     
      // add the authentication implementation to the collection
      iAuthenticateCollection.Add(iAuthenticateImplementation);

    }
  }  
  
  /* Helpers */
  // method performs CAS protocol authentication
  // return null if no CAS authentication needed or if the ticket could not be varified---ticket isnt' null and not vlaid or 5-minute timeout     
  public string casAuthenticate(String currentCASTicket)
  {
    string userNameReturn = null;
    String casServerAddress = null;
    String CASLoginUrl = null;
    String validationUrl = null;
    // current service url
    String currentServiceURL = null;
    Stream responseStream = null;
    StreamReader responseDataReader = null;
    HttpWebRequest webRequest = null;
    HttpWebResponse webResponse = null;
    NameValueCollection originalUserQueryString;

    try
    {

      // The parameter value is always replaced by the ticket in the current query string, so what
      // callers pass has no effect.
      currentCASTicket = HttpContext.Current.Request.QueryString["ticket"];
      
      // get the CAS server information from the web.config
      casServerAddress = ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_CAS_Server_Name")];

      // get the current service URL; drop any query string
      currentServiceURL = HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.ServerVariables.Get("SERVER_NAME") + ":" + HttpContext.Current.Request.ServerVariables.Get("SERVER_PORT");
      
      // set the CAS login URL
      CASLoginUrl = casServerAddress + "login?service=" + HttpUtility.UrlEncode(currentServiceURL + HttpContext.Current.Request.FilePath);
      
      // set the CAS validation URL
      validationUrl = casServerAddress + "validate?ticket=" + HttpUtility.UrlEncode(currentCASTicket) + "&service=" + HttpUtility.UrlEncode(currentServiceURL + HttpContext.Current.Request.FilePath);
      
      // if a valid CAS ticket cannot be found then redirect to login
      if (currentCASTicket == null)
      {
        // No ticket means the user has not been to CAS yet. The original query string is saved in
        // session so it can be restored after the round trip, and the method returns null.
        try
        {
          // save the querystring of the original request
          originalUserQueryString = HttpContext.Current.Request.QueryString;
          
          // add the original request query string a session variable
          Session.Add(rm.GetString("Session_Variable_Name_Original_Request_Query_String"), originalUserQueryString);

          // redirect to CAS login service
          HttpContext.Current.Response.Redirect(CASLoginUrl, false);
        }
        finally
        {
          // Redirect with false does not end the request, so CompleteRequest skips the remaining
          // pipeline without the thread abort that the one-argument Redirect raises.
          HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
      }
      // CAS ticket sent by CAS wasn't null, so now we will evaluate the ticket with the CAS server
      else
      {
        // create a new http web request for the validation URL
        webRequest = (HttpWebRequest)HttpWebRequest.Create(validationUrl);

        // get the response
        webResponse = (HttpWebResponse)webRequest.GetResponse();

        // get data from response
        responseStream = webResponse.GetResponseStream();
        // The validate reply is two lines: "yes", then the user name on success. Any other first
        // line leaves the result null.
        responseDataReader = new StreamReader(responseStream, Encoding.ASCII);

        //check for "yes" 
        if ( responseDataReader.ReadLine() == "yes")
        {
          // the next line is the username
          userNameReturn = responseDataReader.ReadLine();
      
          // close response stream and web response
          webResponse.Close();
        }
        else       
        {
          // close response stream and web response
          webResponse.Close();
        }
      }      
      // Callers get null both after a redirect and for a rejected ticket.
      return userNameReturn;
    }
    
    catch (Exception e)
    {
     throw new Exception("Unable to CAS Authenticate: " + e.Message);
    }
    
    finally
    {
      // Closing the reader also closes the response stream; closing the response a second time has
      // no effect.
      if (responseDataReader != null) responseDataReader.Close();
      if (webResponse != null) webResponse.Close();
    }
  }
  
  /*
  This method recursively drills down from the authorization group, to each super group
  to determine if the passed in user is a memeber in any sub groups to the authorization group.  If
  the user is a member of any nested group to the authorization group it returns true.  This eliminates
  the need for Active Directory functional level 3 operations.
  */
  public bool adAuthorizeUserInNestedGroups( String userName, 
                                             String activeDirectoryAuthorizationGroupDistinguishedName, 
                                             String activeDirectoryBindPath, 
                                             String activeDirectoryUserName, 
                                             String activeDirectoryPassword, 
                                             String activeDirectoryAttributeMemberOf, 
                                             String activeDirectoryAttributeCommonName,
                                             String activeDirectoryAttributeDistinguishedName,
                                             String activeDirectorySchemaClassNameGroup,
                                             String activeDirectoryAttributeMember,
                                             String activeDirectorySchemaClassNameUser,
                                             String activeDirectoryAttributeObjectClass,
                                             HashSet<String> searchedGroupDistinguishedNames = null
                                           )
  {
    // function logic
    // attempt authorization based on passed in user and activeDirectoryAuthorizationGroupDistinguishedName
    // if it valifies we're done
    // if not, call this method for each nested group of the passed in group
    // a group already visited by this recursion is not searched again, so groups nested in a cycle end the recursion

    try
    {
      // The visited set is created on the outermost call and passed down, so it spans the whole
      // recursion. Distinguished names compare case-insensitively, as the directory treats them.
      if (searchedGroupDistinguishedNames == null)
        searchedGroupDistinguishedNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
      // A group already searched returns false at once. This ends cycles such as A containing B
      // containing A, and stops a group reached by two paths from being searched twice.
      if (!searchedGroupDistinguishedNames.Add(activeDirectoryAuthorizationGroupDistinguishedName))
        return false;

      // first check if user has opermissions in the passed in group
      if (adAuthorizeUserInGroup (userName,
                                  activeDirectoryAuthorizationGroupDistinguishedName,      
                                  activeDirectoryBindPath,
                                  activeDirectoryUserName,
                                  activeDirectoryPassword,
                                  activeDirectoryAttributeMemberOf, 
                                  activeDirectoryAttributeCommonName,
                                  activeDirectorySchemaClassNameUser,
                                  activeDirectoryAttributeObjectClass
                                  )
         )
      {
        // A direct memberOf match on the user ends the search before any group is expanded.
        return true;
      }
      
      // bind to top level of local AD so we can bind to lower level and perform recursion
      DirectoryEntry topLevelCurrentADDirectoryEntry = bindToObjectByPath( activeDirectoryBindPath,
                                                                           activeDirectoryUserName,
                                                                           activeDirectoryPassword
                                                                         );
      
      // initialize the search object
      DirectorySearcher adSearcher = new DirectorySearcher(topLevelCurrentADDirectoryEntry);
      
      // search subtree only from passed in activeDirectoryEntry convert to directory searcher
      adSearcher.SearchScope = SearchScope.Subtree;
        
      // set the filter for the search algorrithm: passed in activeDirectoryAuthorizationGroupDistinguishedName and class type group
      // filter looks like: "(&(" + activeDirectoryAttributeDistinguishedName + "=" + escapeLdapFilterValue(activeDirectoryAuthorizationGroupDistinguishedName) + ")(objectClass=group))";
      adSearcher.Filter = "(&(" + activeDirectoryAttributeDistinguishedName + "=" + escapeLdapFilterValue(activeDirectoryAuthorizationGroupDistinguishedName) + ")(" + activeDirectoryAttributeObjectClass + "=" + activeDirectorySchemaClassNameGroup + "))";
      
      // set the search attribute properties - the value of this attribte is compares to the seacrh filter
      adSearcher.PropertiesToLoad.Add(activeDirectoryAttributeMember);

      // perform the search
      using (SearchResultCollection adSearchResultCollection = adSearcher.FindAll())
      
      // check the attribute values in all returned active directory object 
      // (should only be one) to see if it has the passed in authorized user as one of the member object names/values
      foreach (SearchResult resultItem in adSearchResultCollection)
      {
        // instantiate a new diretcory entry using the search result
        DirectoryEntry nestedBindEntry = resultItem.GetDirectoryEntry();
        
        // obtain the attribute values for the nestedBindEntry entry object for the given attribue name
        PropertyValueCollection adAttributeMemberCollection = getAttributeValues(nestedBindEntry, activeDirectoryAttributeMember);
        
        // loop though all member items and 
        foreach (string adAttributeMember in adAttributeMemberCollection) {
        
        /* build a new filtered search results occurrence object for this
        member(s) entry.  For example, if the member attribute value on the currently bound
        AD entry contains members "cn=group_one,ou=groups,dc=example,dc=com" and
        "cn=group_two,ou=groups,dc=example,dc=com" then we must find the objects with 
        those names and do THE SEARCH AGAIN
        
        In other words:
        
        1) The search is performed to get any groups that we can find a group objects in the AD with the same
        key attribute name key attribute name = distinguishedName. If we find such an object we know
        this is a sub-group (i.e. nested.)
        
        2) We now have a group object that is nested within the group object with the passed in distinguished name.
        
        3) Grab the nested object (we know it doesn't contain the user because we checked
        before the active directory start point group entry object was passed into the method.
        
        4) we call the method within this group (overall assigned group/nested members) passing in the same user
        name but we use the distinguished name we found from the search
        results (i.e. the nested object).
        
        summary:
        
        given an authrozation group distiniguished name
        
        - find all groups with that distinguished name ( should only be one)
        - for all groups found:
            for all members attribute values in each directory entry object fouund (each group)
           does one of the member object values equal to the distinguished name of a group bject in the AD?
                                    that means it is a nested group (i.e. member attribute name points to an object in the AD and it is a GROUP)
                                        recursively call this method 
            
      */ 
        
        // create new directory searcher
        DirectorySearcher nestedADSearcher = new DirectorySearcher(topLevelCurrentADDirectoryEntry);
      
        // search subtree only from passed in activeDirectoryEntry convert to directory searcher
        nestedADSearcher.SearchScope = SearchScope.Subtree;
        
        // set the filter for the search algorrithm: members AD object found in current group with class type group
        // filter looks like: "(&(" + activeDirectoryAttributeDistinguishedName + "=" + escapeLdapFilterValue(adAttributeMember) + ")(objectClass=group))";
        nestedADSearcher.Filter = "(&(" + activeDirectoryAttributeDistinguishedName + "=" + escapeLdapFilterValue(adAttributeMember) + ")(" + activeDirectoryAttributeObjectClass + "=" + activeDirectorySchemaClassNameGroup + "))";
      
        // set the search attribute properties - the value of this attribte is compares to the search filter
        // we are not comparing anything at this point, so just pick an atribute; in this case, the name attribute
        nestedADSearcher.PropertiesToLoad.Add(activeDirectoryAttributeDistinguishedName);

        // perform the search
        using (SearchResultCollection nestedADSerachResultCollection = nestedADSearcher.FindAll())
        
        // loop through all nested object founds; there should be only one!
        foreach (SearchResult nestedObjectResultItem in nestedADSerachResultCollection) {
        
        // if we are here then we know this properties attribute value {adAttributeMember} is a group,
        // so start over assigning the parameters for a recursive call
        
        if (adAuthorizeUserInNestedGroups ( userName,
                                            adAttributeMember, 
                                            activeDirectoryBindPath,
                                            activeDirectoryUserName,
                                            activeDirectoryPassword,
                                            activeDirectoryAttributeMemberOf, 
                                            activeDirectoryAttributeCommonName,
                                            activeDirectoryAttributeDistinguishedName,
                                            activeDirectorySchemaClassNameGroup,
                                            activeDirectoryAttributeMember,
                                            activeDirectorySchemaClassNameUser,
                                            activeDirectoryAttributeObjectClass,
                                            searchedGroupDistinguishedNames
                                          )
           )
           {
             // Any nested group containing the user ends the whole search with true. The recursion
             // is depth-first, so later members of this group are not examined.
             return true;
           }
        }
      }
      }
      
      // if the above loop terminates it means that we didn't find the user in any
      // group---which would have returned true during the loop, so just return false
      return false;
    }
    
    catch (Exception e)
    {
     // Every failure, including those from recursive calls, is rethrown with only its message, and
     // each level adds its prefix again.
     throw new Exception("Unable to Authorize with ADAuthorizeControl.ADAuthorizeController.adAuthorizeRecursive(): " + e.Message);
    }
  }

  // find the attribute subtree node member attribute value ( could be multiple values ) that match the passed in
  // parameter searchValue
  public bool matchAttributeValue(DirectoryEntry activeDirectorybindEntry, String attributeName, String searchValue)
  {
    bool isMatchedAD = false;
    // populate an array of string based on the attribute names of the passed in object
    try
    {
      // A null attribute name gives false without reading the entry.
      if (attributeName != null)
      {
        // create a collection of string value items representing each name in the attribtue
        PropertyValueCollection activeDirectoryAttributeCollection = activeDirectorybindEntry.Properties[attributeName];
        
        // loop through theAD member names and see if one matches the name configured name and membership identifier checked
        foreach(Object item in activeDirectoryAttributeCollection)
        {
          // if match found set isMatchAD = true; break
          if (item.Equals(searchValue))
          {
            // Object.Equals on the value is an exact, case-sensitive comparison, so a
            // distinguished name differing only in case does not match.
            isMatchedAD = true;
            break;
          }
        }
      }

      return isMatchedAD;
    }
    catch 
    {
     // The original exception is not kept; only the value and the attribute name reach the
     // message.
     throw new Exception("Error while attempting to match value '" + searchValue + "' to the attribute values of attribute: " + attributeName);
    }
  }  

  // see if user exists in group
  public bool adAuthorizeUserInGroup( String userName, 
                                      string activeDirectoryAuthorizationGroupDistinguishedName,      
                                      string activeDirectoryBindPath,
                                      String activeDirectoryUserName,
                                      String activeDirectoryPassword,
                                      String activeDirectoryAttributeMemberOf, 
                                      String activeDirectoryAttributeCommonName,
                                      String activeDirectorySchemaClassNameUser,
                                      String activeDirectoryAttributeObjectClass
                                    )
  {
    // Looks the user up by common name among user objects and checks memberOf for the exact group
    // distinguished name. Only direct membership is seen here.
    try
    {
      // assume the passed in user is not authorized until a matching group is found
      bool isUserAuthorized = false;

      // obtain a directory entry object the represents the node in the AD 
      // to bind to before executing the search
      DirectoryEntry activeDirectorybindEntry = bindToObjectByPath( activeDirectoryBindPath,
                                                                    activeDirectoryUserName,
                                                                    activeDirectoryPassword
                                                                  );

      // invalid search if userName is null
      if (userName == null) {
          // A null name is rejected before any search runs.
          throw new Exception("Unable to retrieve user name to authorize.");
      }
                                                   
      // initialize the search object
      DirectorySearcher adSearcher = new DirectorySearcher(activeDirectorybindEntry);
      
      adSearcher.SearchScope = SearchScope.Subtree;
        
      // set the filter for the search algorrithm: userName and class type user       
      adSearcher.Filter = "(&(" + activeDirectoryAttributeCommonName + "=" + escapeLdapFilterValue(userName) + ")(" + activeDirectoryAttributeObjectClass + "=" + activeDirectorySchemaClassNameUser + "))";
      
      // set the search attribute properties - the value of this attribte is compares to the seacrh filter
      adSearcher.PropertiesToLoad.Add(activeDirectoryAttributeMemberOf);

      // perform the search
      using (SearchResultCollection adSearchResultCollection = adSearcher.FindAll())
        
      // check the attribute values in all returned active directory object 
      // (should only be one) to see if it has the passed in authorization group
      // as one of the member of attribute object "names"/values
      foreach (SearchResult resultItem in adSearchResultCollection)
      {
          
        // instantiate a new diretcory entry using the search result
        DirectoryEntry nestedBindEntry = resultItem.GetDirectoryEntry();
        
        // match against member of attribute object name value
        if (matchAttributeValue(nestedBindEntry, activeDirectoryAttributeMemberOf, activeDirectoryAuthorizationGroupDistinguishedName))
        {      
          // Every result is checked, so if several users share the common name, membership of any
          // one of them authorizes.
          isUserAuthorized = true;
        }
      }

      return isUserAuthorized;
    }
    catch (Exception e)
    {
      throw new Exception("Unable to Authorize with ADAuthorizeControl.ADAuthorizeController.adAuthorize(): " + e.Message);
    }
  }
  
  // process common domain login; look up the user in the configured membership provider
  // and set the property currentUser.userNameInRole to the domain qualified user name
  public void processCommonDomainLogin(IAuthenticate authenticationImplementation, ref User currentUser, ref MembershipUser currentMembershipUser) {

    // try getting the membership provider object instance requested
      MembershipProvider requestedMembershipProvider = Membership.Providers[authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Membership_Provider_Name")]];

    // lookup user in currently configured/requested membership provider
    currentMembershipUser = requestedMembershipProvider.GetUser(currentUser.userName, true);
      
    // if currentMembershipUser is not null then user exists in membership database for the configured
    // membership provider database
    if (currentMembershipUser != null && currentMembershipUser.IsApproved)
    {
      // set the current user name to the domain qualified user name
      currentUser.userNameInRole = combineDomainUsername(authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Domain_Name")], currentUser.userName);
                
        // do domain user processing for active directory authentication using nested groups for authorization
        if (Boolean.Parse(ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_Application_Enable_User_Processing")])) {
        processDomainUser(ref currentUser, authenticationImplementation);
      }
    }
    // else the user doesn't have a record in the membership provider so
    // indicate they can't access
    else
    {
      // A user missing from the provider or not approved leaves currentMembershipUser null,
      // userNameInRole unchanged and no domain processing done.
      currentMembershipUser = null;
    }
  }
          
  // process common domain user and update
  public void processDomainUser(ref User currentUser, IAuthenticate authenticationImplementation)
  {

    // obtain information about the user object through user name to lookup the account in AD
    // search the active directory with the user account name
    SearchResultCollection activeDirectoryResults

      = findObjectByAttribute ( authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path")], 
                                null,
                                null,
                                rm.GetString("Application_Active_Directory_Attribute_Common_Name"), 
                                currentUser.userName, 
                                SearchScope.Subtree
                              );
    
    // check to ensure that the object(s) returned are in fact objects of class type User
    ArrayList results = new ArrayList();
    // The search is by common name only, so other objects with the same name come back too and are
    // dropped here by schema class.
    foreach (SearchResult searchResult in activeDirectoryResults)
    {
        DirectoryEntry adObject = searchResult.GetDirectoryEntry();
      if (string.Compare(adObject.SchemaClassName, rm.GetString("Application_Active_Directory_Schema_Class_Name_User")) == 0)
        results.Add(adObject);
    }
    activeDirectoryResults.Dispose();
    
    // Exactly one user object must match. Both zero and several stop the login with an exception
    // that carries the count.
    if (results.Count > 1) {
      throw new Exception ( "A total of '"
                          + results.Count.ToString()
                          + "' Active Directory user objects were found when searching '"
                          + authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path")]
                          + "' for the user object named: '"
                          + currentUser.userName
                          + "'"
                          );
    }

    if (results.Count < 1) {
      throw new Exception ( "A total of '"
                          + results.Count.ToString()
                          + "' Active Directory user objects were found when searching '"
                          + authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path")]
                          + "' for the user object named: '"
                          + currentUser.userName
                          + "'"
                          );
    }    
    // a value was returned from the search, so check the domain account for group membership; we know it exists in the configured
    // domain according to the configured status setting 
    DirectoryEntry activeDirectoryObject = (DirectoryEntry) results[0];

    // fetch the user prinipal name
    // we know the returned object is a user because we filtered it earlier
    PropertyValueCollection activeDirectoryUserAttributeValues = getAttributeValues ( activeDirectoryObject,
                                          rm.GetString("Application_Active_Directory_Attribute_User_Principal_Name") );
  
    // there will be only one user account
    String activeDirectoryUserPrincipalName = null;
    // A multi-valued attribute keeps its last value. No value leaves the name null and forces the
    // fallback search below.
    foreach (string attributeValue in activeDirectoryUserAttributeValues)
    {
      // obtain the user principal name
      activeDirectoryUserPrincipalName = attributeValue;
    }
      
    /* ********** QUERY DOMAIN AND FETCH ROLES OF THE USER ********** */
    // use a windows identity for the principal name which facilitates searching 
    // for a user group memember ship list
    List<string> adGroupListOfUserEvaluated = new List<string>();

    // True only when the principal-name lookup threw or the name was empty; it selects the
    // per-role recursive directory search below.
    bool isUnableToLookupUserPrincipalObject = false;
    
    // check if defined and  if so look it up
    try  
    {
    
      if (activeDirectoryUserPrincipalName != null && !activeDirectoryUserPrincipalName.Equals(String.Empty))
      {
      
        // A WindowsIdentity built from a user principal name carries the user's token groups, so
        // nested membership is already resolved. The server must be able to reach that domain.
        WindowsIdentity activeDirectoryUserNetworkIdentity    = new WindowsIdentity(activeDirectoryUserPrincipalName);
          
        // use the window identity to do a search for the list of groups to which the user belongs
        IdentityReferenceCollection activeDirectoryUSerNetworkIdentityGroups = activeDirectoryUserNetworkIdentity.Groups;
        foreach (IdentityReference activeDirectoryUserNetworkIdentityGroup in activeDirectoryUSerNetworkIdentityGroups)
        {
          // Group names come out in "DOMAIN\name" form, which is what RoleMap._groupName is
          // compared with below.
          NTAccount accountGroup = (NTAccount) activeDirectoryUserNetworkIdentityGroup.Translate(typeof(System.Security.Principal.NTAccount));

          adGroupListOfUserEvaluated.Add(accountGroup.Value);

        }
                                    
      }
      else {
        // An empty principal name is turned into a failure, so it takes the same fallback path as
        // a failed lookup.
        throw new Exception();
      }
    } // try
    catch (Exception)
    {
      // Any failure here only sets the flag; the recursive directory search is then used per role.
      isUnableToLookupUserPrincipalObject = true;
    }
  
    // if the windows login query for the current domain user group membership failed
    // then to see if the user is a member of the local group we'll have to do the search
    // manually by checking the distinguished name attribute value of the configured groups

    // get the current role manager implementation instance
    RoleProvider currentRoleProviderImplementation = Roles.Providers[authenticationImplementation.authorizationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Role_Manager_Provider_Name")]];

    // go through each configured AuthenticationApplication object in the authentication authorization
    // configuration file; the file defines a role to AD membership at the application level
    // so an authentication application defines how to do role to group mapping for local application use
    foreach (AuthenticationApplication authenticationApplication in authenticationImplementation.authenticationApplicationCollection)
    {

      // if the authentication application name is the same as the application name for the configured
      // role provider
      if (authenticationApplication._authenticationApplicationName == currentRoleProviderImplementation.ApplicationName)
      {
          
        // this means the authentication application in the collection of authentication applications
        // matches the current role manager provider, so obtain
        // the role map collection object and loop through them to determine if assigning them
        foreach (RoleMap roleMap in authenticationApplication._roleMapCollection)
        {
          // Only applications whose name equals the role provider's ApplicationName get here. Role
          // maps lacking a role identifier or a group identifier are skipped entirely: they are
          // neither revoked nor assigned.
          if ( roleMap._roleIdentifier != null && 
               !roleMap._roleIdentifier.Equals(String.Empty) && 
               roleMap._groupIdentifier != null && 
               !roleMap._groupIdentifier.Equals(String.Empty)
             )
          {
          
            // add the role name to all the roles to be revoked
            // check before add in case there is a duplicate line
            if ( !currentUser.rolesToRevoke.Contains(roleMap._roleIdentifier) && roleMap._groupIdentifier != null && !roleMap._groupIdentifier.Equals(String.Empty))
            {
              // Every usable mapped role is listed for revocation whether or not the user
              // qualifies. Qualifying roles are also listed for assignment, and neither list holds
              // duplicates.
              currentUser.rolesToRevoke.Add(roleMap._roleIdentifier);
            }

            // create an indication object
            Boolean bAssignNewRole = false;

            // if the group list of the user was found then just check the list
            if (adGroupListOfUserEvaluated.Count >= 1)
            {
              
              // This path compares _groupName, while the fallback search uses _groupIdentifier as
              // a distinguished name, so a role map needs both to work on either path.
              if (adGroupListOfUserEvaluated.Contains (roleMap._groupName))
                bAssignNewRole = true;
            }
            else
            {
              // An empty group list without the flag means the lookup worked and found no groups,
              // so no role is assigned and no search runs. The search binds with null credentials,
              // so the process identity is used.
              if (isUnableToLookupUserPrincipalObject) {
                
                // look through nested active directory groups to see if user exists using search algorithm
                // when cannot lookup domain object with query to user principal name above

                // call method with role's active directory group name and user to authorize as criteria
                // to do authorization against active dircetory
                if ( adAuthorizeUserInNestedGroups ( currentUser.userName,
                                                     roleMap._groupIdentifier, 
                                                     authenticationImplementation.configurationProperties[rm.GetString("Application_Config_Property_Name_Active_Directory_Bind_Path")],
                                                     null,
                                                     null,                       
                                                     rm.GetString("Application_Active_Directory_Attribute_Member_Of"),
                                                     rm.GetString("Application_Active_Directory_Attribute_Common_Name"),
                                                     rm.GetString("Application_Active_Directory_Attribute_Distinguished_Name"),
                                                     rm.GetString("Application_Active_Directory_Schema_Class_Name_Group"),
                                                     rm.GetString("Application_Active_Directory_Attribute_Member"),
                                                     rm.GetString("Application_Active_Directory_Schema_Class_Name_User"),
                                                     rm.GetString("Application_Active_Directory_Attribute_Object_Class")
                                                   )
                  )
                {
                  bAssignNewRole = true;
                }
              }
            }
              
            // actually assign if new role was indicated by previous logic
            if (bAssignNewRole == true)
            {
              // put the role in the list of roles to assign
              if (!currentUser.rolesToAssign.Contains(roleMap._roleIdentifier))
                currentUser.rolesToAssign.Add(roleMap._roleIdentifier);
            }
          }
        }// for each
      }
    }
  }                                            
      
  // create a new membership user account in the configured membership provider
  public MembershipUser createNewFormsBasedUserRecord(MembershipProvider currentMembershipProvider, User newUser, Guid currentMembershipUserProviderKey)
  {
    // blank out new request password response if null
    newUser.password = newUser.password == null || newUser.password == String.Empty ? Guid.NewGuid().ToString() : newUser.password;
    // As with the password, an empty question or answer becomes a random GUID string, so the
    // provider receives a value the user never sees.
    newUser.passwordQuestion = newUser.passwordQuestion == null || newUser.passwordQuestion == String.Empty ? Guid.NewGuid().ToString() : newUser.passwordQuestion;
    newUser.passwordAnswer = newUser.passwordAnswer == null || newUser.passwordAnswer == String.Empty ? Guid.NewGuid().ToString() : newUser.passwordAnswer;

    // local var for error message if the creation fails
    String errorMessage = null;

    // call the class function

    MembershipUser newMembershipUser = createMembershipUser( currentMembershipProvider,
                                                             newUser.userNameInRole,
                                                             newUser.password,
                                                             newUser.emailAddress,
                                                             newUser.passwordQuestion,
                                                             newUser.passwordAnswer,
                                                             true,
                                                             out errorMessage,
                                                             currentMembershipUserProviderKey
                                                           );       
    // check error message
    if (errorMessage != null)
      throw new Exception("Error while creating membership user: " + errorMessage);

    // return the membership user object instance
    return newMembershipUser;
  }

  /// <summary>
  /// The provider must be a SqlMembershipProvider, or the cast throws outside the try. On success
  /// errorMessage is null. On a refused create or any exception, the result is null and
  /// errorMessage holds a message meant for display.
  /// </summary>
  public MembershipUser createMembershipUser( MembershipProvider currentMembershipProvider,
                                              String userName,
                                              String password,
                                              String emailAddress,
                                              String passwordQuestion,
                                              String passwordAnswer,
                                              bool isApproved,
                                              out String errorMessage,
                                              Guid currentMembershipUserProviderKey
   )
  {
    // .net returns an exception if the parameter user provider key isn't a Guid type
    if (currentMembershipUserProviderKey.GetType() != typeof(System.Guid)) {
      throw new Exception ( "Error while attempting to create new membership user: "
                          + "Invalid membership user provider key."
                          );
    }
    
    // typecast to the SQL membership provider
    currentMembershipProvider = (SqlMembershipProvider)currentMembershipProvider;
    
    
    try
    {
      // instantiate the object
      MembershipCreateStatus membershipCreateStatus = new MembershipCreateStatus();
                 
      // The provider key becomes the new user's ProviderUserKey, so it must be unique in the
      // provider's store.
      MembershipUser membershipUser = currentMembershipProvider.CreateUser ( userName,
                                                                     password,
                                                                     emailAddress,
                                                                        passwordQuestion,
                                                                        passwordAnswer,
                                                                        isApproved,
                                                                        currentMembershipUserProviderKey,
                                                                        out membershipCreateStatus
      );
      
      if (membershipUser == null) {
        errorMessage = getCreateMembershipUserErrorMessage ( membershipCreateStatus,
                                                             userName,
                                                             emailAddress
                                                           );
        return null;
      }
      else {
        errorMessage = null;
        return membershipUser;
      }
    }
    
    catch
   {
     // The exception itself is dropped; only the user name reaches the message.
     errorMessage =  "An exception occurred creating the user: "
                    + userName;
     return null;
   } 
  }
  
  /// <summary>
  /// Maps each MembershipCreateStatus to a display message. Statuses without a case, such as
  /// DuplicateProviderUserKey, get the generic text.
  /// </summary>
  public String getCreateMembershipUserErrorMessage (   MembershipCreateStatus status,
                                                        String userName,
                                                        String emailAddress
                                                    )
  {
    switch (status) 
    {
      case MembershipCreateStatus.DuplicateUserName:
        return    "Username: "
                + userName
                + ", already exists. Please enter a different user name.";
      case MembershipCreateStatus.DuplicateEmail:
        return    "The e-mail address: "
                + emailAddress
                + " provided for username: "
                + userName
                + " already exists. Please enter a different e-mail address.";
      case MembershipCreateStatus.InvalidPassword:
        return    "The password provided for username: "
                + userName
                + " is invalid. Please enter a valid password.";
      case MembershipCreateStatus.InvalidEmail:
        return    "The e-mail address: "
                + emailAddress
                + " provided for username: "
                + userName
                + " is invalid. Please check the emamil address format and try again.";
      case MembershipCreateStatus.InvalidAnswer:
        return    "The password retrieval answer provided for username: "
                + userName
                + " is invalid. Please check the password retrieval answer format and try again.";
      case MembershipCreateStatus.InvalidQuestion:
        return    "The password retrieval question provided for username: "
                + userName
                + " is invalid. Please check the password retrieval question format and try again.";
      case MembershipCreateStatus.InvalidUserName:
        return    "The username: "
                + userName
                + " is invalid. Please check the username format and try again.";
      case MembershipCreateStatus.ProviderError:
        return    "The authentication provider returned an error for the creation of username: "
                + userName
                + ". Please verify your entry and try again. If the problem persists, please contact your authentication provider system administrator.";
      case MembershipCreateStatus.UserRejected:
        return    "The user creation request for username: "
                + userName
                + " has been canceled. Please verify your entry and try again. If the problem persists, please contact your system administrator.";
      default:
        return    "An unknown error occurred while attempting to create username: "
                + userName
                + ". Please verify your entry and try again. If the problem persists, please contact your system administrator.";
    }
  }
  
  // support method searches for an object (cn, ou, dc, uid) whose attribute matches the searchValue string
  // returns:
  // -- search result collection with an instance for each object found
  // **** (starting from the passed in LDAPBindPath)
  // -- raises exception if the search process throws an exception
  private SearchResultCollection findObjectByAttribute ( String activeDirectoryBindPath, 
                                                          String activeDirectoryUserName, 
                                                          String activeDirectoryPassword,
                                                          String searchAttributeName,
                                                          String searchValue,
                                                          SearchScope searchScope
                                                        )
  {
    // The filter is attribute=value without surrounding parentheses, and only the value is
    // escaped, so the attribute name must come from configuration. The caller owns the returned
    // collection and must dispose it.
    try
    {
      // bind to node in directory
      DirectoryEntry activeDirectorybindEntry = bindToObjectByPath(  activeDirectoryBindPath,
                                                                     activeDirectoryUserName,
                                                                     activeDirectoryPassword
                                                                  );

      // initialize the search object
      DirectorySearcher adSearcher = new DirectorySearcher(activeDirectorybindEntry);
      
      // search sub all levels
      adSearcher.SearchScope = searchScope;
      
      // set the filter for the search algorrithm: passed in attribute name and value
      adSearcher.Filter = searchAttributeName + "=" + escapeLdapFilterValue(searchValue);

      // perform the search
      SearchResultCollection searchResultCollection = adSearcher.FindAll();
      
      // return search result collection
      return searchResultCollection;
    }
    catch (Exception e)
    {
      throw new Exception("Error occurred while searching for an Active Directory object with the searchAttributeName: '"
                            + searchAttributeName
                            + "' that has the given searchValue: '"
                            + searchValue
                            + "'. "
                            + e.Message
      );
    }
  }
  
  // escape the special characters of a value used in an LDAP search filter
  private String escapeLdapFilterValue(String filterValue)
  {
    // null stays null, so the concatenated filter ends up with an empty value.
    if (filterValue == null)
      return null;

    StringBuilder escapedFilterValue = new StringBuilder();
    foreach (char character in filterValue)
    {
      // The five characters special in an LDAP filter value become a backslash plus two hex
      // digits: "a*b(c)" becomes "a\2ab\28c\29". All other characters pass through unchanged.
      switch (character)
      {
        case '\\': escapedFilterValue.Append("\\5c"); break;
        case '*': escapedFilterValue.Append("\\2a"); break;
        case '(': escapedFilterValue.Append("\\28"); break;
        case ')': escapedFilterValue.Append("\\29"); break;
        case '\0': escapedFilterValue.Append("\\00"); break;
        default: escapedFilterValue.Append(character); break;
      }
    }
    return escapedFilterValue.ToString();
  }
  
  // support method binds to a node using passed in node path
  // returns:
  // DirectoryEntry object
  // -- raises exception if the bind process throws an exception
  private DirectoryEntry bindToObjectByPath(String activeDirectoryBindPath,
                                            String activeDirectoryUserName,
                                            String activeDirectoryPassword
                                           )
  {
    
    // With a null user name and password, the process identity is used. Constructing the entry
    // does not contact the directory, so bind failures appear on first use rather than in this
    // try.
    try
    {
      // create the directory entry for the passed in LDAP path using secure authentication
      DirectoryEntry searchObject = new DirectoryEntry(activeDirectoryBindPath, activeDirectoryUserName, activeDirectoryPassword, AuthenticationTypes.Secure);
      
      // return directory entry
      return searchObject;
    }
    catch (Exception e)
    {
      throw new Exception("Error while attempting to bind to active directory: " + e.Message  ); 
    }
  }
  
  // combine a domain name and a user name into a domain qualified user name
  public string combineDomainUsername (string domainName, string userName)
  {
    return domainName + "\\" + userName;
  }
  
  
  // parse a domain user name into two namespace differentiated distinct strings
  public void parseDomainUsername(string domainUserName, out string domain, out string user)
  {
    char[] domainUsernameDelimiter = {'\\'};
    String[] parts = domainUserName.Split(domainUsernameDelimiter);
    domain = parts[0];
    user = parts[1];
  }
  
  // get attribute values in an entry object given the name of an attribute of the entry
  private PropertyValueCollection getAttributeValues(DirectoryEntry activeDirectorybindEntry, String attributeName)
  {
    // A null attribute name gives null; an attribute the entry lacks gives an empty collection.
    try
    {
      // populate an array of string based on the attribute names of the passed in object
      if (attributeName != null)
      {
        // create a collection of string value items representing each name in the attribtue
        PropertyValueCollection activeDirectoryAttributeCollection = activeDirectorybindEntry.Properties[attributeName];
        return activeDirectoryAttributeCollection;
      }
      else {
        return null;
      }
    }
    catch 
    {
     throw new Exception("Error while retrieving values for attribute: " + attributeName);
    }
  }

  /// <summary>
  /// Counts a failed login in session and reports whether this failure reaches the limit in the app
  /// setting. With a limit of 3, calls one and two return false, the third returns true, and a
  /// fourth starts again at 1. A missing or non-numeric setting makes Int32.Parse throw after the
  /// count is already stored.
  /// </summary>
  public Boolean isOverLoginFailureLimit()
  {
    // IMPLEMENTATION
    // if session variable LoginErrorCount exists then add one to it
    // if session variable LoginErrorCount doesn't exists then set the value to 1
    // if the value reaches the login error limit return true, else return false
    
    Boolean isOverLoginFailureLimit = false;
    int currentLoginFailures = 0;
    if (Session[rm.GetString("Session_Variable_Name_Login_Error_Count")] != null)
      currentLoginFailures = ((int) Session[rm.GetString("Session_Variable_Name_Login_Error_Count")]) + 1;
    else
      currentLoginFailures = 1;
      
    Session[rm.GetString("Session_Variable_Name_Login_Error_Count")] = currentLoginFailures;
    
    // if the failure count reaches the limit then return=true and remove error count frmo session state
    // so it can be readded again when it happens again
    if (currentLoginFailures >= Int32.Parse(ConfigurationManager.AppSettings[rm.GetString("Configuration_Name_FBA_Login_Failed_Attempt_Limit")]))
    {
      // Removing the count starts a new cycle, so the limit is reported once per cycle, not on
      // every later failure.
      Session.Remove(rm.GetString("Session_Variable_Name_Login_Error_Count"));
      isOverLoginFailureLimit = true;
    }
      
    return isOverLoginFailureLimit;
  }

  // find the control provided in the control collection
  // search all nested controls
  public Control findNestedControl(ref ControlCollection currentControls, Type targetControlType, String targetControlID)
  {
    // initialize target control of return type Control
    Control targetControl = null;
    
    // loop through supplied controlcollection and see if any match the supplied ID
    foreach (Control control in currentControls)
    {
      // if the control is the target (type and id) we're done
      if (control.GetType() == targetControlType && control.ID == targetControlID)
      {
        // The type must match exactly, so a subclass of the requested type is not found, and IDs
        // compare case-sensitively.
        targetControl = control;
        
        // break out of the loop
        break;
      }
      
      // if we get here the control type and control ID didn;t match what we're looking for,
      // so if this control has any nested controls call this method recursively to search all
      // decendent controls until the target control is found
      else
      {
        // populate the control collection if nested controls exists for the current control    
        if (control.HasControls())
        {
          // The search is depth-first in control order. The first match wins when an ID repeats in
          // different naming containers, and null means no match anywhere.
          ControlCollection nestedControls = control.Controls;
          
          // call this function recursively to determine if the target exists in any decendent controls
          targetControl = this.findNestedControl(ref nestedControls, targetControlType, targetControlID);

          // break out of the loop if the target control has been found in a decendent of the original
          // supplied control group
          if (targetControl != null)
            break;
        } 
      }
    }
    // return the object desired
    return targetControl;
  }
        
  /// <summary>
  /// Writes one row through the stored procedure. Every failure, including an unreachable database,
  /// is swallowed so that logging never raises an error of its own.
  /// </summary>
  public void logError(User currentUser, String error )
  {
    // wrap everything in try catch so if everything goes bad and the db goes down or something,
    // the user still gets error content
    
    SqlConnection eduFensaniaCyvetiaConnection = null;
    SqlCommand eduFensaniaCyvetiaCommand = null; 
    
    // code block
    try
    {
      // set the username unknown because if this method is 
      // called the login may not be final
      String userName = null;

      // if user name not null not empty else null
      userName = currentUser != null && currentUser.userName != null && !currentUser.userName.Equals(String.Empty) ? currentUser.userName : "Unknown";

      // assume parameter not empty
      String errorString = error != null && !error.Equals(String.Empty) ? error : "Error message not available";

      // open database connection
      eduFensaniaCyvetiaConnection = new SqlConnection(eduFensaniaCyvetiaLibDataConn);
      eduFensaniaCyvetiaConnection.Open();

      // build command
      eduFensaniaCyvetiaCommand = new SqlCommand();
      eduFensaniaCyvetiaCommand.Connection = eduFensaniaCyvetiaConnection;
      eduFensaniaCyvetiaCommand.CommandType = CommandType.StoredProcedure;
      eduFensaniaCyvetiaCommand.CommandText = "log_edu_fensania_cyvetia_auth_webservice_error";
      
      // add parameters to the command
      eduFensaniaCyvetiaCommand.Parameters.Add(new SqlParameter("@userName", userName));
      // DateTime.Now records local server time.
      eduFensaniaCyvetiaCommand.Parameters.Add(new SqlParameter("@timeOfError", DateTime.Now));
      eduFensaniaCyvetiaCommand.Parameters.Add(new SqlParameter("@error", errorString));

      // execute command
      eduFensaniaCyvetiaCommand.ExecuteNonQuery();
    }
    catch (Exception)
    // if logging fails don't do anything
    {
    }
    finally
    {
      // close the connection
      if (eduFensaniaCyvetiaConnection != null)
        eduFensaniaCyvetiaConnection.Close();
    }
  }
}
}
