// Stand-in for System.Web.Security.ActiveDirectoryMembershipProvider, which Mono only stubs (every member throws
// NotImplementedException). Configured like the real one: connectionStringName names an LDAP:// connection string
// (the container of the user accounts) and attributeMapUsername the attribute that holds the user name.
// It implements what the Security code calls: ValidateUser binds to the directory as the user, GetUser reads
// the account. Everything else is not supported. Like the Security code, it does not close its directory entries and
// searchers: on Mono, closing one shuts its LDAP connection under the connection's reader thread, whose unhandled
// ObjectDisposedException can end the whole web server process.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Web.Security;

namespace DirectoryMembership
{
    public class ActiveDirectoryMembershipProvider : MembershipProvider
    {
        #region Declarations

        private string connectionString;
        private string attributeMapUsername;
        private string applicationName;

        #endregion

        #region Provider

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[config["connectionStringName"] ?? ""];
            if (settings == null)
            {
                throw new ProviderException("The connection string named by connectionStringName was not found.");
            }
            this.connectionString = settings.ConnectionString;
            // Only these settings are read: unlike the real provider, connectionUsername,
            // connectionPassword and connectionProtection are ignored, so searches use the entry's
            // default credentials and the password bind is not secured.
            this.attributeMapUsername = config["attributeMapUsername"] ?? "userPrincipalName";
            this.applicationName = config["applicationName"] ?? "/";
        }

        public override bool ValidateUser(string username, string password)
        {
            SearchResult account = this.FindAccount(username);
            if (account == null || String.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                new DirectoryEntry(this.connectionString, account.Path.Substring(account.Path.LastIndexOf('/') + 1), password, AuthenticationTypes.None).RefreshCache();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            SearchResult account = this.FindAccount(username);
            if (account == null)
            {
                return null;
            }
            ResultPropertyValueCollection mail = account.Properties["mail"];
            string email = mail != null && mail.Count > 0 ? (string)mail[0] : null;
            DateTime never = DateTime.MinValue;
            // Returns a plain MembershipUser keyed by the entry path, with approved and not locked
            // out fixed and every date DateTime.MinValue, whereas the real provider returns an
            // ActiveDirectoryMembershipUser whose state it reads from the account.
            return new MembershipUser(this.Name, username, account.Path, email, null, null, true, false, never, never, never, never, never);
        }

        private SearchResult FindAccount(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                return null;
            }
            try
            {
                DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry(this.connectionString));
                searcher.Filter = "(&(objectClass=user)(" + this.attributeMapUsername + "=" + Escape(username) + "))";
                searcher.SearchScope = SearchScope.Subtree;
                return searcher.FindOne();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error while searching the directory for the user '" + username + "': " + ex.Message, ex);
            }
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        #endregion

        #region Not supported

        /// <summary>
        /// These values are fixed here whatever the configuration says, where the real provider
        /// reads most of them from its settings.
        /// </summary>
        public override string ApplicationName { get { return this.applicationName; } set { this.applicationName = value; } }
        public override bool EnablePasswordReset { get { return false; } }
        public override bool EnablePasswordRetrieval { get { return false; } }
        public override int MaxInvalidPasswordAttempts { get { return 0; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return 0; } }
        public override int MinRequiredPasswordLength { get { return 0; } }
        public override int PasswordAttemptWindow { get { return 0; } }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        public override string PasswordStrengthRegularExpression { get { return null; } }
        public override bool RequiresQuestionAndAnswer { get { return false; } }
        public override bool RequiresUniqueEmail { get { return false; } }

        /// <summary>
        /// The real provider implements most of these, such as creating, deleting, finding and
        /// updating accounts; here each throws NotSupportedException.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
        public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }

        #endregion
    }
}
