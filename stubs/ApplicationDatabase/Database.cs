// Part of the application database stand-in: the in-memory tables and the stored procedures that are called.
// The aspnet_* procedures keep the contracts of ASP.NET's SQL provider schema (parameters, result columns,
// return codes) as Mono's SqlMembershipProvider, SqlRoleProvider and SqlProfileProvider read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ApplicationDatabase
{
    internal enum ColumnType { NVarChar, Int, Bit, DateTime, UniqueIdentifier, VarBinary }

    internal class Column
    {
        public string Name;
        public ColumnType Type;
        public Column(string name, ColumnType type) { this.Name = name; this.Type = type; }
    }

    internal class ResultSet
    {
        public Column[] Columns;
        public List<object[]> Rows = new List<object[]>();
        public ResultSet(params Column[] columns) { this.Columns = columns; }
    }

    internal class ProcedureResult
    {
        public List<ResultSet> ResultSets = new List<ResultSet>();
        public int ReturnStatus;
    }

    internal class Parameter
    {
        public string Name;
        public object Value;
        public bool IsOutput;
    }

    /// <summary>A user of the application database, as the Security code reads it; seeded from the JSON file.</summary>
    internal class ApplicationUser
    {
        public string UserType { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PrefFirstName { get; set; }
        public string Email { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Password_Question { get; set; }
        public string Password_Answer { get; set; }
        public string Authentication_Implementation_ID { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }

    internal class Database
    {
        #region Tables

        private static readonly DateTime DefaultDate = new DateTime(1754, 1, 1);

        private class User { public Guid ApplicationId, UserId; public string UserName; public DateTime LastActivityDate; }

        private class Member
        {
            public string Password, PasswordSalt, Email, PasswordQuestion, PasswordAnswer, Comment;
            public int PasswordFormat, FailedPasswordAttemptCount, FailedPasswordAnswerAttemptCount;
            public bool IsApproved, IsLockedOut;
            public DateTime CreateDate, LastLoginDate, LastPasswordChangedDate, LastLockoutDate;
            public DateTime FailedPasswordAttemptWindowStart, FailedPasswordAnswerAttemptWindowStart;
        }

        private class Role { public Guid ApplicationId, RoleId; public string RoleName; }

        private class Profile { public string PropertyNames, PropertyValuesString; public byte[] PropertyValuesBinary; }

        private object tables = new object();
        private Dictionary<string, Guid> applications = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private List<User> users = new List<User>();
        private Dictionary<Guid, Member> members = new Dictionary<Guid, Member>();
        private List<Role> roles = new List<Role>();
        private HashSet<Tuple<Guid, Guid>> usersInRoles = new HashSet<Tuple<Guid, Guid>>();
        private Dictionary<Guid, Profile> profiles = new Dictionary<Guid, Profile>();
        private List<ApplicationUser> applicationUsers = new List<ApplicationUser>();

        #endregion

        public void Seed(string path)
        {
            this.applicationUsers = JsonSerializer.Deserialize<List<ApplicationUser>>(File.ReadAllText(path));
            Console.WriteLine("Seeded " + this.applicationUsers.Count + " application users from " + path);
        }

        public ProcedureResult Execute(string procedure, List<Parameter> parameterList)
        {
            Dictionary<string, Parameter> p = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter parameter in parameterList)
            {
                p[parameter.Name.StartsWith("@") ? parameter.Name : "@" + parameter.Name] = parameter;
            }
            string name = procedure.Replace("[", "").Replace("]", "");
            if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(4);
            }
            ProcedureResult result = new ProcedureResult();
            // Every procedure from every session runs one at a time under this lock, whereas SQL
            // Server can run procedures from several connections at once.
            lock (this.tables)
            {
                switch (name.ToLowerInvariant())
                {
                    case "retrieve_all_edu_fensania_cyvetia_auth_users": this.RetrieveUsers(result, null, null); break;
                    case "retrieve_single_edu_fensania_cyvetia_auth_user": this.RetrieveUsers(result, S(p, "@userName"), S(p, "@authenticationImplementationID")); break;
                    case "retrieve_all_edu_fensania_cyvetia_auth_roles_for_user": this.RetrieveRoles(result, S(p, "@userName")); break;
                    case "log_edu_fensania_cyvetia_auth_webservice_error":
                        Console.WriteLine("Error log: " + D(p, "@timeOfError").ToString("s") + " " + S(p, "@userName") + ": " + S(p, "@error"));
                        break;
                    // Only @CompatibleSchemaVersion is checked and @Feature is ignored, unlike
                    // ASP.NET's procedure, which returns 0 only when the feature and version pair
                    // is registered in its schema-versions table.
                    case "aspnet_checkschemaversion": result.ReturnStatus = S(p, "@CompatibleSchemaVersion") == "1" ? 0 : 1; break;
                    case "aspnet_membership_createuser": result.ReturnStatus = this.CreateUser(p); break;
                    case "aspnet_membership_getuserbyname": result.ReturnStatus = this.GetUserByName(result, p); break;
                    case "aspnet_membership_getpasswordwithformat": result.ReturnStatus = this.GetPasswordWithFormat(result, p); break;
                    case "aspnet_membership_updateuserinfo": result.ReturnStatus = this.UpdateUserInfo(p); break;
                    case "aspnet_membership_updateuser": result.ReturnStatus = this.UpdateUser(p); break;
                    case "aspnet_membership_resetpassword": result.ReturnStatus = this.ResetPassword(p); break;
                    case "aspnet_users_deleteuser": result.ReturnStatus = this.DeleteUser(p); break;
                    case "aspnet_roles_createrole": result.ReturnStatus = this.CreateRole(p); break;
                    case "aspnet_roles_roleexists": result.ReturnStatus = this.FindRole(S(p, "@ApplicationName"), S(p, "@RoleName")) != null ? 1 : 0; break;
                    case "aspnet_usersinroles_isuserinrole": result.ReturnStatus = this.IsUserInRole(p); break;
                    case "aspnet_usersinroles_adduserstoroles": result.ReturnStatus = this.AddUsersToRoles(p); break;
                    case "aspnet_usersinroles_removeusersfromroles": result.ReturnStatus = this.RemoveUsersFromRoles(p); break;
                    case "aspnet_usersinroles_getrolesforuser": result.ReturnStatus = this.GetRolesForUser(result, p); break;
                    case "aspnet_profile_getproperties": this.GetProperties(result, p); break;
                    case "aspnet_profile_setproperties": this.SetProperties(p); break;
                    // The message follows SQL Server's error 2812, but the session reports any
                    // exception from Execute as error number 50000, so clients see 50000 rather
                    // than 2812.
                    default: throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                }
            }
            return result;
        }

        #region Application users (the project's own procedures)

        private void RetrieveUsers(ProcedureResult result, string userName, string authenticationImplementationID)
        {
            ResultSet set = new ResultSet(Text("UserType"), Text("UserName"), Text("FirstName"), Text("LastName"), Text("PrefFirstName"),
                Text("Email"), Text("Domain"), Text("Password"), Text("Password_Question"), Text("Password_Answer"), Text("Authentication_Implementation_ID"));
            foreach (ApplicationUser user in this.applicationUsers)
            {
                if (userName == null || (Same(user.UserName, userName) && Same(user.Authentication_Implementation_ID, authenticationImplementationID)))
                {
                    set.Rows.Add(new object[] { user.UserType, user.UserName, user.FirstName, user.LastName, user.PrefFirstName, user.Email,
                        user.Domain, user.Password, user.Password_Question, user.Password_Answer, user.Authentication_Implementation_ID });
                }
            }
            result.ResultSets.Add(set);
        }

        private void RetrieveRoles(ProcedureResult result, string userName)
        {
            ResultSet set = new ResultSet(Text("RoleName"));
            foreach (string role in this.applicationUsers.Where(u => Same(u.UserName, userName)).SelectMany(u => u.Roles).Distinct())
            {
                set.Rows.Add(new object[] { role });
            }
            result.ResultSets.Add(set);
        }

        #endregion

        #region Membership

        private int CreateUser(Dictionary<string, Parameter> p)
        {
            Guid applicationId = this.Application(S(p, "@ApplicationName"));
            Guid? requestedId = (Guid?)p["@UserId"].Value;
            User user = this.FindUser(applicationId, S(p, "@UserName"));
            if (user == null)
            {
                if (requestedId.HasValue && this.users.Any(u => u.UserId == requestedId.Value))
                {
                    return 10;
                }
                user = this.AddUser(applicationId, S(p, "@UserName"), requestedId ?? Guid.NewGuid(), D(p, "@CreateDate"));
            }
            else if ((requestedId.HasValue && requestedId.Value != user.UserId) || this.members.ContainsKey(user.UserId))
            {
                return 6;
            }
            string email = S(p, "@Email");
            if (B(p, "@UniqueEmail") && this.MembersOf(applicationId).Any(m => Same(m.Value.Email, email)))
            {
                return 7;
            }
            DateTime now = D(p, "@CreateDate");
            this.members[user.UserId] = new Member
            {
                Password = S(p, "@Password"), PasswordSalt = S(p, "@PasswordSalt"), PasswordFormat = I(p, "@PasswordFormat"), Email = email,
                PasswordQuestion = S(p, "@PasswordQuestion"), PasswordAnswer = S(p, "@PasswordAnswer"), IsApproved = B(p, "@IsApproved"),
                CreateDate = now, LastLoginDate = now, LastPasswordChangedDate = now, LastLockoutDate = DefaultDate,
                FailedPasswordAttemptWindowStart = DefaultDate, FailedPasswordAnswerAttemptWindowStart = DefaultDate,
            };
            p["@UserId"].Value = user.UserId;
            return 0;
        }

        private int GetUserByName(ProcedureResult result, Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Member member = this.FindMember(user);
            if (member == null)
            {
                return -1;
            }
            if (B(p, "@UpdateLastActivity"))
            {
                user.LastActivityDate = D(p, "@CurrentTimeUtc");
            }
            ResultSet set = new ResultSet(Text("Email"), Text("PasswordQuestion"), Text("Comment"), Flag("IsApproved"), Date("CreateDate"),
                Date("LastLoginDate"), Date("LastActivityDate"), Date("LastPasswordChangedDate"), new Column("UserId", ColumnType.UniqueIdentifier),
                Flag("IsLockedOut"), Date("LastLockoutDate"));
            set.Rows.Add(new object[] { member.Email, member.PasswordQuestion, member.Comment, member.IsApproved, member.CreateDate, member.LastLoginDate,
                user.LastActivityDate, member.LastPasswordChangedDate, user.UserId, member.IsLockedOut, member.LastLockoutDate });
            result.ResultSets.Add(set);
            return 0;
        }

        private int GetPasswordWithFormat(ProcedureResult result, Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Member member = this.FindMember(user);
            if (member == null)
            {
                return 1;
            }
            if (member.IsLockedOut)
            {
                return 99;
            }
            ResultSet set = new ResultSet(Text("Password"), Number("PasswordFormat"), Text("PasswordSalt"), Number("FailedPasswordAttemptCount"),
                Number("FailedPasswordAnswerAttemptCount"), Flag("IsApproved"), Date("LastLoginDate"), Date("LastActivityDate"));
            set.Rows.Add(new object[] { member.Password, member.PasswordFormat, member.PasswordSalt, member.FailedPasswordAttemptCount,
                member.FailedPasswordAnswerAttemptCount, member.IsApproved, member.LastLoginDate, user.LastActivityDate });
            result.ResultSets.Add(set);
            if (B(p, "@UpdateLastLoginActivityDate") && member.IsApproved)
            {
                member.LastLoginDate = user.LastActivityDate = D(p, "@CurrentTimeUtc");
            }
            return 0;
        }

        private int UpdateUserInfo(Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Member member = this.FindMember(user);
            if (member == null)
            {
                return 1;
            }
            if (member.IsLockedOut)
            {
                return 2;
            }
            if (B(p, "@IsPasswordCorrect"))
            {
                member.FailedPasswordAttemptCount = 0;
                member.FailedPasswordAttemptWindowStart = DefaultDate;
                if (B(p, "@UpdateLastLoginActivityDate"))
                {
                    member.LastLoginDate = D(p, "@LastLoginDate");
                    user.LastActivityDate = D(p, "@LastActivityDate");
                }
            }
            else
            {
                CountFailure(member, ref member.FailedPasswordAttemptCount, ref member.FailedPasswordAttemptWindowStart, p);
            }
            return 0;
        }

        private int UpdateUser(Dictionary<string, Parameter> p)
        {
            Guid applicationId = this.Application(S(p, "@ApplicationName"));
            User user = this.FindUser(applicationId, S(p, "@UserName"));
            Member member = this.FindMember(user);
            if (member == null)
            {
                return 1;
            }
            string email = S(p, "@Email");
            if (B(p, "@UniqueEmail") && this.MembersOf(applicationId).Any(m => m.Key != user.UserId && Same(m.Value.Email, email)))
            {
                return 7;
            }
            member.Email = email;
            member.Comment = S(p, "@Comment");
            member.IsApproved = B(p, "@IsApproved");
            member.LastLoginDate = D(p, "@LastLoginDate");
            user.LastActivityDate = D(p, "@LastActivityDate");
            return 0;
        }

        private int ResetPassword(Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Member member = this.FindMember(user);
            if (member == null)
            {
                return 1;
            }
            if (member.IsLockedOut)
            {
                return 99;
            }
            DateTime now = D(p, "@CurrentTimeUtc");
            string answer = S(p, "@PasswordAnswer");
            if (answer != null && answer != member.PasswordAnswer)
            {
                CountFailure(member, ref member.FailedPasswordAnswerAttemptCount, ref member.FailedPasswordAnswerAttemptWindowStart, p);
                return 3;
            }
            member.Password = S(p, "@NewPassword");
            member.PasswordSalt = S(p, "@PasswordSalt");
            member.PasswordFormat = I(p, "@PasswordFormat");
            member.LastPasswordChangedDate = now;
            member.FailedPasswordAnswerAttemptCount = 0;
            member.FailedPasswordAnswerAttemptWindowStart = DefaultDate;
            return 0;
        }

        private int DeleteUser(Dictionary<string, Parameter> p)
        {
            int tables = I(p, "@TablesToDeleteFrom");
            int deleted = 0;
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            if (user != null)
            {
                if ((tables & 1) != 0 && this.members.Remove(user.UserId))
                {
                    deleted++;
                }
                if ((tables & 2) != 0 && this.usersInRoles.RemoveWhere(r => r.Item1 == user.UserId) > 0)
                {
                    deleted++;
                }
                if ((tables & 4) != 0 && this.profiles.Remove(user.UserId))
                {
                    deleted++;
                }
                // In ASP.NET's procedure, bit 8 also deletes the user's Web Parts personalization.
                // There is no such table here, so bit 8 deletes nothing and only counts toward the
                // all-bits check that removes the user row.
                if ((tables & 15) == 15)
                {
                    this.users.Remove(user);
                    deleted++;
                }
            }
            p["@NumTablesDeletedFrom"].Value = deleted;
            return 0;
        }

        /// <summary>Counts a failed attempt within the attempt window and locks the member out at the limit.</summary>
        private static void CountFailure(Member member, ref int count, ref DateTime windowStart, Dictionary<string, Parameter> p)
        {
            DateTime now = D(p, "@CurrentTimeUtc");
            count = now > windowStart.AddMinutes(I(p, "@PasswordAttemptWindow")) ? 1 : count + 1;
            windowStart = now;
            if (count >= I(p, "@MaxInvalidPasswordAttempts"))
            {
                member.IsLockedOut = true;
                member.LastLockoutDate = now;
            }
        }

        #endregion

        #region Roles

        private int CreateRole(Dictionary<string, Parameter> p)
        {
            if (this.FindRole(S(p, "@ApplicationName"), S(p, "@RoleName")) != null)
            {
                return 1;
            }
            this.roles.Add(new Role { ApplicationId = this.Application(S(p, "@ApplicationName")), RoleId = Guid.NewGuid(), RoleName = S(p, "@RoleName") });
            return 0;
        }

        private int IsUserInRole(Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Role role = this.FindRole(S(p, "@ApplicationName"), S(p, "@RoleName"));
            if (user == null)
            {
                return 2;
            }
            if (role == null)
            {
                return 3;
            }
            return this.usersInRoles.Contains(Tuple.Create(user.UserId, role.RoleId)) ? 1 : 0;
        }

        private int AddUsersToRoles(Dictionary<string, Parameter> p)
        {
            Guid applicationId = this.Application(S(p, "@ApplicationName"));
            List<Role> named = S(p, "@RoleNames").Split(',').Select(r => this.FindRole(S(p, "@ApplicationName"), r)).ToList();
            if (named.Contains(null))
            {
                return 2;
            }
            List<User> members = S(p, "@UserNames").Split(',')
                .Select(n => this.FindUser(applicationId, n) ?? this.AddUser(applicationId, n, Guid.NewGuid(), D(p, "@CurrentTimeUtc"))).ToList();
            if (members.Any(u => named.Any(r => this.usersInRoles.Contains(Tuple.Create(u.UserId, r.RoleId)))))
            {
                return 3;
            }
            foreach (User user in members)
            {
                foreach (Role role in named)
                {
                    this.usersInRoles.Add(Tuple.Create(user.UserId, role.RoleId));
                }
            }
            return 0;
        }

        private int RemoveUsersFromRoles(Dictionary<string, Parameter> p)
        {
            List<User> members = S(p, "@UserNames").Split(',').Select(n => this.FindUser(S(p, "@ApplicationName"), n)).ToList();
            List<Role> named = S(p, "@RoleNames").Split(',').Select(r => this.FindRole(S(p, "@ApplicationName"), r)).ToList();
            if (members.Contains(null))
            {
                return 1;
            }
            if (named.Contains(null))
            {
                return 2;
            }
            if (!members.All(u => named.All(r => this.usersInRoles.Contains(Tuple.Create(u.UserId, r.RoleId)))))
            {
                return 3;
            }
            foreach (User user in members)
            {
                foreach (Role role in named)
                {
                    this.usersInRoles.Remove(Tuple.Create(user.UserId, role.RoleId));
                }
            }
            return 0;
        }

        private int GetRolesForUser(ProcedureResult result, Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            ResultSet set = new ResultSet(Text("RoleName"));
            if (user != null)
            {
                foreach (Role role in this.roles.Where(r => this.usersInRoles.Contains(Tuple.Create(user.UserId, r.RoleId))).OrderBy(r => r.RoleName))
                {
                    set.Rows.Add(new object[] { role.RoleName });
                }
            }
            result.ResultSets.Add(set);
            return user == null ? 1 : 0;
        }

        #endregion

        #region Profiles

        private void GetProperties(ProcedureResult result, Dictionary<string, Parameter> p)
        {
            User user = this.FindUser(S(p, "@ApplicationName"), S(p, "@UserName"));
            Profile profile;
            ResultSet set = new ResultSet(Text("PropertyNames"), Text("PropertyValuesString"), new Column("PropertyValuesBinary", ColumnType.VarBinary));
            if (user != null && this.profiles.TryGetValue(user.UserId, out profile))
            {
                set.Rows.Add(new object[] { profile.PropertyNames, profile.PropertyValuesString, profile.PropertyValuesBinary ?? new byte[0] });
                user.LastActivityDate = D(p, "@CurrentTimeUtc");
            }
            result.ResultSets.Add(set);
        }

        private void SetProperties(Dictionary<string, Parameter> p)
        {
            Guid applicationId = this.Application(S(p, "@ApplicationName"));
            User user = this.FindUser(applicationId, S(p, "@UserName")) ?? this.AddUser(applicationId, S(p, "@UserName"), Guid.NewGuid(), D(p, "@CurrentTimeUtc"));
            this.profiles[user.UserId] = new Profile
            {
                PropertyNames = S(p, "@PropertyNames"), PropertyValuesString = S(p, "@PropertyValuesString"), PropertyValuesBinary = (byte[])p["@PropertyValuesBinary"].Value,
            };
            user.LastActivityDate = D(p, "@CurrentTimeUtc");
        }

        #endregion

        #region Helpers

        private Guid Application(string name)
        {
            Guid id;
            if (!this.applications.TryGetValue(name, out id))
            {
                id = Guid.NewGuid();
                this.applications[name] = id;
            }
            return id;
        }

        private User FindUser(string applicationName, string userName)
        {
            return this.FindUser(this.Application(applicationName), userName);
        }

        private User FindUser(Guid applicationId, string userName)
        {
            return this.users.FirstOrDefault(u => u.ApplicationId == applicationId && Same(u.UserName, userName));
        }

        private Member FindMember(User user)
        {
            Member member;
            return user != null && this.members.TryGetValue(user.UserId, out member) ? member : null;
        }

        private User AddUser(Guid applicationId, string userName, Guid userId, DateTime now)
        {
            User user = new User { ApplicationId = applicationId, UserId = userId, UserName = userName, LastActivityDate = now };
            this.users.Add(user);
            return user;
        }

        private Role FindRole(string applicationName, string roleName)
        {
            Guid applicationId = this.Application(applicationName);
            return this.roles.FirstOrDefault(r => r.ApplicationId == applicationId && Same(r.RoleName, roleName));
        }

        private IEnumerable<KeyValuePair<Guid, Member>> MembersOf(Guid applicationId)
        {
            return this.members.Where(m => this.users.Any(u => u.UserId == m.Key && u.ApplicationId == applicationId));
        }

        private static bool Same(string a, string b) { return String.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        private static Column Text(string name) { return new Column(name, ColumnType.NVarChar); }
        private static Column Number(string name) { return new Column(name, ColumnType.Int); }
        private static Column Flag(string name) { return new Column(name, ColumnType.Bit); }
        private static Column Date(string name) { return new Column(name, ColumnType.DateTime); }

        private static string S(Dictionary<string, Parameter> p, string name) { return p.ContainsKey(name) ? (string)p[name].Value : null; }
        private static int I(Dictionary<string, Parameter> p, string name) { return p.ContainsKey(name) && p[name].Value != null ? Convert.ToInt32(p[name].Value) : 0; }
        private static bool B(Dictionary<string, Parameter> p, string name) { return p.ContainsKey(name) && p[name].Value != null && (bool)p[name].Value; }
        private static DateTime D(Dictionary<string, Parameter> p, string name) { return p.ContainsKey(name) && p[name].Value != null ? (DateTime)p[name].Value : DateTime.UtcNow; }

        #endregion
    }
}
