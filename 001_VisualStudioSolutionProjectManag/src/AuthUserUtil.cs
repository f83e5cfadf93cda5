/*
 * Loads user records from a SQL Server database through stored procedures, turns each row into a
 * User with its role names, and can copy a user's names and email into the ASP.NET profile store.
 * retrieveUsers and retrieveUser read rows, pass each row to populateUserValues, then call
 * retrieveUserRolesToBeAssigned, which runs its role query on a connection of its own. Every query
 * uses the connection string read in the constructor, so construction must succeed first.
 * updateProfile works apart from the queries but keys the profile by userNameInRole, which none of
 * these methods set. Each database method closes its reader and connection in finally and rewraps
 * any failure in a new Exception whose message prefixes the original one.
 */
using System;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Data.OleDb;
using System.Resources;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Web.Profile;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Reflection;
using System.Web.Configuration;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace edu.fensania.cyvetia.auth
{
    /// <summary>
    /// Retrieves users and the roles to assign to them from the database
    /// and updates their profile values.
    /// </summary>
    
    class AuthUserUtil : ProviderBase
    {
        private System.Resources.ResourceManager rm;
        private AuthFBAUtil authFBAUtil;
        /// <summary>
        /// Connection string shared by every query, set once in the constructor and not changed
        /// afterwards.
        /// </summary>
        private string dataConn; 

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthUserUtil"/> class.
        /// </summary>
        public AuthUserUtil()
        {
            authFBAUtil = new AuthFBAUtil();

            Assembly a = Assembly.GetExecutingAssembly();
            rm = new System.Resources.ResourceManager("edu.fensania.cyvetia.auth.Resource", a);
            try
            {
                // ConnectionStrings returns null when the name is absent, so ToString throws and
                // the catch turns that into an exception naming the missing entry.
                dataConn = ConfigurationManager.ConnectionStrings["ApplicationDBConnectionString"].ToString();
            }
            catch (Exception e)
            {
                throw new Exception("Error while retrieving ApplicationDBConnectionString from configuration file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns every user the stored procedure yields, each with its roles filled; no rows
        /// gives an empty collection, not null. A role query runs for each row, so 50 users cost 51
        /// database round trips.
        /// </summary>
        public UserCollection retrieveUsers()
        {
            // create and open connection object
            SqlConnection myConnection = null;
            
            // create and prepare command
            SqlCommand myCommand = null;

            // create dataReader
            SqlDataReader myReader = null;

            UserCollection userCollection = new UserCollection();

            try
            {
                // create and open connection object
                myConnection = new SqlConnection(dataConn);
                myConnection.Open();

                // create and prepare command
                myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "retrieve_All_edu_fensania_cyvetia_auth_Users";

                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    // A new User per row, so each row's values and roles go into a separate
                    // object.
                    User thisUser = new User();
                    this.populateUserValues(ref thisUser, myReader);
                  
                    // Runs while myReader is still open, which is why the role lookup opens a
                    // separate connection instead of reusing this one.
                    this.retrieveUserRolesToBeAssigned(ref thisUser);
                    
                    userCollection.Add(thisUser);
                }
                
                return userCollection;
            }
            catch (Exception e)
            {
                // Failures from the role query also surface here with this prefix; the finally
                // block still closes what was opened.
                throw new Exception("Error while retrieving multiple Users: " + e.Message);
            }
            finally
            {
                // clean up
                if (myReader != null)
                {
                    // The null checks cover a failure before the reader or connection existed,
                    // such as Open or ExecuteReader throwing.
                    myReader.Close();
                }

                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Fills the caller's User in place, matched on its userName and
        /// authenticationImplementationID, which must be set beforehand. No matching row leaves the
        /// object unchanged; with several rows each one overwrites the fields, so the last row
        /// wins, while roles accumulate because duplicates are skipped.
        /// </summary>
        public void retrieveUser(ref User currentUser)
        {
            // create and open connection object
            SqlConnection myConnection = null;

            // create and prepare command
            SqlCommand myCommand = null;

            // create dataReader
            SqlDataReader myReader = null;

            try
            {
                // create and open connection object
                myConnection = new SqlConnection(dataConn);
                myConnection.Open();

                // create and prepare command
                myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "retrieve_Single_edu_fensania_cyvetia_auth_User";
                myCommand.Parameters.Add(new SqlParameter("@userName", currentUser.userName));
                myCommand.Parameters.Add(new SqlParameter("@authenticationImplementationID", currentUser.authenticationImplementationID)); 

                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    this.populateUserValues(ref currentUser, myReader);
                    this.retrieveUserRolesToBeAssigned(ref currentUser);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error while retrieving a single User: " + e.Message);
            }
            finally
            {
                // clean up
                if (myReader != null)
                {
                    myReader.Close();
                }

                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }

        /// <summary>
        /// Copies one row's columns into the User, mapping DBNull to null. Every named column must
        /// be in the result set or GetOrdinal throws, and each must hold text because GetString is
        /// used, including Authentication_Implementation_ID.
        /// </summary>
        private void populateUserValues(ref User currentUser, SqlDataReader myReader)
        {
            currentUser.userType = (myReader.IsDBNull(myReader.GetOrdinal("UserType"))) ? null : myReader.GetString(myReader.GetOrdinal("UserType"));
            currentUser.userName = (myReader.IsDBNull(myReader.GetOrdinal("UserName"))) ? null : myReader.GetString(myReader.GetOrdinal("UserName"));
            currentUser.firstName = (myReader.IsDBNull(myReader.GetOrdinal("FirstName"))) ? null : myReader.GetString(myReader.GetOrdinal("FirstName"));
            currentUser.lastName = (myReader.IsDBNull(myReader.GetOrdinal("LastName"))) ? null : myReader.GetString(myReader.GetOrdinal("LastName"));
            currentUser.prefFirstName = (myReader.IsDBNull(myReader.GetOrdinal("PrefFirstName"))) ? null : myReader.GetString(myReader.GetOrdinal("PrefFirstName"));
            currentUser.emailAddress = (myReader.IsDBNull(myReader.GetOrdinal("Email"))) ? null : myReader.GetString(myReader.GetOrdinal("Email"));
            currentUser.domain = (myReader.IsDBNull(myReader.GetOrdinal("Domain"))) ? null : myReader.GetString(myReader.GetOrdinal("Domain"));
            currentUser.password = (myReader.IsDBNull(myReader.GetOrdinal("Password"))) ? null : myReader.GetString(myReader.GetOrdinal("Password"));
            currentUser.passwordQuestion = (myReader.IsDBNull(myReader.GetOrdinal("Password_Question"))) ? null : myReader.GetString(myReader.GetOrdinal("Password_Question"));
            currentUser.passwordAnswer = (myReader.IsDBNull(myReader.GetOrdinal("Password_Answer"))) ? null : myReader.GetString(myReader.GetOrdinal("Password_Answer"));
            currentUser.authenticationImplementationID = (myReader.IsDBNull(myReader.GetOrdinal("Authentication_Implementation_ID"))) ? null : myReader.GetString(myReader.GetOrdinal("Authentication_Implementation_ID"));

            // Builds "Last, First", preferring a non-empty preferred first name: lastName "Smith",
            // prefFirstName "Bob", firstName "Robert" gives "Smith, Bob"; with prefFirstName "" it
            // gives "Smith, Robert". A null lastName yields a leading ", ".
            currentUser.displayName = currentUser.lastName + ", " + ((currentUser.prefFirstName != null && !currentUser.prefFirstName.Equals(string.Empty))? currentUser.prefFirstName : currentUser.firstName);
        }

        /// <summary>
        /// Writes firstName, lastName, displayName and emailAddress into the profile of
        /// userNameInRole through the provider named "sqlServerProfileProvider". It first rebuilds
        /// the property list from the system.web/profile section, because the provider loads values
        /// only for the properties it is handed.
        /// </summary>
        public void updateProfile(ref User currentUser)
        {
            SettingsPropertyCollection properties = new SettingsPropertyCollection();
            ProfileSection profileSection = (ProfileSection)ConfigurationManager.GetSection("system.web/profile");
            if (profileSection == null)
            {
                throw new ProviderException("You must specify an profile section in the config file.");
            }
            RootProfilePropertySettingsCollection propertySettingsCol = profileSection.PropertySettings;
            foreach (ProfilePropertySettings property in propertySettingsCol)
            {
                SettingsProperty p = new SettingsProperty(property.Name);
                // Type.GetType resolves names such as "System.String" or assembly-qualified names;
                // any it cannot resolve fall back to string so the property still loads.
                p.PropertyType = Type.GetType(property.Type);
                if (p.PropertyType == null)
                {
                    p.PropertyType = typeof(string);
                }
                p.DefaultValue = property.DefaultValue;
                properties.Add(p);
            }

            SettingsContext context = new SettingsContext();
            // The profile is keyed by userNameInRole, not userName, so callers must set it before
            // calling.
            context["UserName"] = currentUser.userNameInRole;
            context["IsAuthenticated"] = true;
            // ProfileManager.Providers returns null for an unregistered name, which would make the
            // next line throw.
            ProfileProvider provider = ProfileManager.Providers["sqlServerProfileProvider"];
            SettingsPropertyValueCollection values = provider.GetPropertyValues(context, properties);
            // The profile section must define FirstName, LastName, PreferredName and WorkEmail; a
            // missing name makes the indexer return null and the assignment throw. PreferredName
            // receives the "Last, First" displayName, not prefFirstName.
            values["FirstName"].PropertyValue = currentUser.firstName;
            values["LastName"].PropertyValue = currentUser.lastName;
            values["PreferredName"].PropertyValue = currentUser.displayName;
            values["WorkEmail"].PropertyValue = currentUser.emailAddress;
            // All values are saved in one call; properties not assigned above go back as they were
            // loaded.
            provider.SetPropertyValues(context, values);
        }

        /// <summary>
        /// Adds each non-null role name for currentUser.userName to rolesToAssign, skipping names
        /// already present, so duplicate rows or repeat calls add nothing twice. Rows "A", null,
        /// "A", "B" on an empty list give ["A", "B"]. Existing entries are kept, never cleared.
        /// </summary>
        private void retrieveUserRolesToBeAssigned(ref User currentUser)
        {
            // create and open connection object
            SqlConnection myConnection = null;
            
            // create and prepare command
            SqlCommand myCommand = null;

            // create dataReader
            SqlDataReader myReader = null;

            try
            {
                // create and open connection object
                myConnection = new SqlConnection(dataConn);
                // Opens its own connection because both callers still hold an open reader on
                // theirs.
                myConnection.Open();

                // create and prepare command
                myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "retrieve_All_edu_fensania_cyvetia_auth_Roles_For_User";
                myCommand.Parameters.Add(new SqlParameter("@userName", currentUser.userName));
                
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    string roleName = (myReader.IsDBNull(myReader.GetOrdinal("RoleName"))) ? null : myReader.GetString(myReader.GetOrdinal("RoleName"));
                    if ((roleName != null) && (! currentUser.rolesToAssign.Contains(roleName)))
                    {
                        currentUser.rolesToAssign.Add(roleName);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error while retrieving roles to be assigned to a user: " + e.Message);
            }
            finally
            {
                // clean up
                if (myReader != null)
                {
                    myReader.Close();
                }

                if (myConnection != null)
                {
                    myConnection.Close();
                }
            }
        }
    }
}
