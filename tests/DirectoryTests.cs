/*
 * Signs directory users in through the AD method and reads what the default page then shows: user
 * name, membership provider, identity, roles and profile. The LogIn helper requests a protected
 * page, lets it redirect to the login page and posts the credentials, so the final URL shows
 * whether the return address was honoured. The cases cover nested groups, a repeat login, a user
 * in no mapped group, a comma in a group name with cyclic nesting, and bad credentials.
 */
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

/// <summary>Active Directory login against the directory stand-in (see stubs/directory/directory.ldif).</summary>
[Collection(Browser.DirectoryAccounts)]
public class DirectoryTests
{
    /// <summary>
    /// page defaults to the default page. Passing a page with a query checks that the query
    /// survives the login redirect.
    /// </summary>
    private static async Task<Browser> LogIn(string userName, string password, string page = "/Default.aspx")
    {
        var browser = new Browser();
        await browser.Get(page);
        await browser.LogIn("AD", userName, password);
        return browser;
    }

    [Fact]
    public async Task LoginGivesTheDomainAccountTheRolesOfItsNestedGroups()
    {
        // kadmin is in Helpdesk, a member of IT Staff, a member of Security Admins (mapped to Admins).
        using var browser = await LogIn("kadmin", "Admin#2026", "/Default.aspx?tab=roles");

        Assert.Equal("/Default.aspx?tab=roles", browser.Url.PathAndQuery);
        // The bare account name is the user name, while the identity is domain-qualified, and the
        // membership provider is the AD one.
        Assert.Equal("kadmin", browser.Text("UserName"));
        Assert.Equal("ADMembershipProvider", browser.Text("MembershipProvider"));
        Assert.Equal(@"CYVETIA\kadmin", browser.Text("Identity"));
        Assert.Equal("Admins, Visitors", browser.Text("Roles"));
    }

    [Fact]
    public async Task LoginAgainRefreshesTheAccountWithTheSameRolesAndTheDatabaseProfile()
    {
        // The second login of the same user must show the same roles as the first, so re-creating
        // the account leaves no roles lost or doubled.
        using (var first = await LogIn("jdoe", "Doe#2026"))
            Assert.Equal("Staff, Visitors", first.Text("Roles"));

        using var browser = await LogIn("jdoe", "Doe#2026");
        Assert.Equal(@"CYVETIA\jdoe", browser.Text("Identity"));
        Assert.Equal("Staff, Visitors", browser.Text("Roles"));
        // The profile is four fields joined by " | ", and this test expects it to come from the
        // database.
        Assert.Equal("John | Doe | Doe, Jack | jdoe@cyvetia.fensania.edu", browser.Text("Profile"));
    }

    [Fact]
    public async Task LoginOfAUserInNoMappedGroupSignsInWithoutRoles()
    {
        using var browser = await LogIn("pnobody", "Nobody#2026");

        Assert.Equal("/Default.aspx", browser.Url.AbsolutePath);
        Assert.Equal(@"CYVETIA\pnobody", browser.Text("Identity"));
        // With no mapped group, the Roles element still renders but is empty. Text therefore
        // returns an empty string rather than null, and not even Visitors is given.
        Assert.Equal("", browser.Text("Roles"));
    }

    [Fact]
    public async Task AGroupWithACommaInItsNameGivesItsRoleAndGroupsNestedInACycleEndTheSearch()
    {
        // rvega is in Staff, Evening, a member of Security Staff; the search for Admins goes through Reviewers and
        // Auditors, which are members of each other.
        using var browser = await LogIn("rvega", "Vega#2026");

        Assert.Equal("/Default.aspx", browser.Url.AbsolutePath);
        Assert.Equal(@"CYVETIA\rvega", browser.Text("Identity"));
        // Only Staff is expected: the comma-named group gives Staff, and the search through the
        // cycle ends without finding Admins.
        Assert.Equal("Staff", browser.Text("Roles"));
    }

    [Fact]
    public async Task WrongPasswordOrUnknownUserShowsTheError()
    {
        using var wrongPassword = await LogIn("jdoe", "not-the-password");
        // A wrong password and an unknown name give the same text, so the page does not reveal
        // which check failed.
        Assert.Equal("Invalid login. Please try again.", wrongPassword.Text("FailureText"));

        using var unknownUser = await LogIn("nosuchuser", "Whatever#2026");
        Assert.Equal("Invalid login. Please try again.", unknownUser.Text("FailureText"));
    }
}
