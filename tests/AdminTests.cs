/*
 * Drives the admin web-part page on port 8444 through Browser. Each test signs a directory account
 * in with the AD method, which must land back on the web-part page. It then posts the single-user
 * or all-users form and checks the error label, the roles a provisioned account gets on the main
 * site, or database.log in the run directory. The helpers keep no shared state: each call opens
 * its own Browser. The class belongs to the directory-accounts collection, so its directory logins
 * never overlap those of the other classes in that collection.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

/// <summary>The SharePoint site stand-in on 8444: its login page (AuthSharePoint) and the web-part page with the admin controls.</summary>
[Collection(Browser.DirectoryAccounts)]
public class AdminTests
{
    /// <summary>
    /// After sign-in the login page must redirect back to exactly this URL. The helper asserts that
    /// before it hands the browser back.
    /// </summary>
    private const string WebPartPage = "https://127.0.0.1:8444/Default.aspx";
    /// <summary>
    /// Prefix of the posted names of the single-user form's controls. ASP.NET joins naming
    /// containers with '$' in name attributes, while the ids that Text reads use '_', as the error
    /// label's id shows.
    /// </summary>
    private const string SingleUser = "FBAProcessSingleUserWebPart$ctl00$FBAProcessSingleUser_";

    private static async Task<Browser> SignInToTheWebPartPage(string userName, string password)
    {
        var browser = new Browser();
        await browser.Get(WebPartPage);
        await browser.LogIn("AD", userName, password);
        // A failed login stops the test here, instead of surfacing later as a missing control.
        Assert.Equal(WebPartPage, browser.Url.AbsoluteUri);
        return browser;
    }

    private static async Task<string> ProcessOneUser(Browser admin, string userName, string method)
    {
        // Fills the user name and method fields and clicks Submit in one postback. PostBack copies
        // the hidden inputs of the current page, so admin must already be on the web-part page.
        await admin.PostBack(null, new() { [SingleUser + "Username_TextBox"] = userName, [SingleUser + "authenticationImplementationID_DropDownList"] = method },
            SingleUser + "Submit_Button");
        // Text returns null when no element with this id is rendered, and the tests read that as
        // success. An empty label that is rendered would give an empty string instead.
        return admin.Text("FBAProcessSingleUserWebPart_ctl00_FBAProcessSingleUser_Error_Label");
    }

    private static async Task<string> RolesAfterSiteLogin(string method, string userName, string password)
    {
        // A fresh browser signs in on the main site (Browser.Site, port 8443). The roles shown
        // therefore come from what provisioning stored, not from the admin's session.
        using var browser = new Browser();
        await browser.Get("/Default.aspx");
        await browser.LogIn(method, userName, password);
        return browser.Text("Roles");
    }

    [Fact]
    public async Task AnonymousVisitorGetsTheSharePointLoginWhoseReturnToSiteGoesToTheWeb()
    {
        using var browser = new Browser();
        await browser.Get(WebPartPage);
        // An anonymous request goes to this site's login page, with the web-part path URL-encoded
        // in ReturnUrl.
        Assert.Equal("https://127.0.0.1:8444/Login.aspx?ReturnUrl=%2fDefault.aspx", browser.Url.AbsoluteUri);

        await browser.ChooseMethod("FBA");
        await browser.PostBack("ReturnToSiteLinkButton");

        // Only the first redirect is checked, so the test does not depend on what the root page
        // does next.
        Assert.Equal(new Uri("https://127.0.0.1:8444/"), browser.Redirects[0]);
    }

    [Fact]
    public async Task AMemberOfAdminsSeesBothAdminControlsAndAnyoneElseAdminAccessRequired()
    {
        // kadmin's nested directory group maps to Admins; pnobody's maps to nothing.
        using (var admin = await SignInToTheWebPartPage("kadmin", "Admin#2026"))
        {
            // An admin sees the domain-qualified identity, the AD entry in the method drop-down,
            // the all-users button and no access message.
            Assert.Contains(@"User: CYVETIA\kadmin", admin.Html);
            Assert.Contains("<option value=\"AD\">Cyvetia network account</option>", admin.Html);
            Assert.True(admin.Shows("FBAProcessAllUsersWebPart_ctl00_FBAProcessAllUsers_Submit_Button"));
            Assert.DoesNotContain("Admin access required.", admin.Html);
        }

        using var visitor = await SignInToTheWebPartPage("pnobody", "Nobody#2026");
        // A non-admin still gets both zones rendered, but each ends with the access message and
        // the all-users button is absent. Shows looks for the id attribute anywhere in the HTML.
        Assert.EndsWith("Admin access required.", visitor.Text("FBAProcessSingleUserZone"));
        Assert.EndsWith("Admin access required.", visitor.Text("FBAProcessAllUsersZone"));
        Assert.False(visitor.Shows("FBAProcessAllUsersWebPart_ctl00_FBAProcessAllUsers_Submit_Button"));
    }

    [Fact]
    public async Task ProcessingOneDatabaseUserProvisionsAnAccountWithTheDatabasePasswordAndRoles()
    {
        using var admin = await SignInToTheWebPartPage("kadmin", "Admin#2026");

        // Null means the control showed no error. The database user then signs in on the main site
        // with its database password and gets its database roles.
        Assert.Null(await ProcessOneUser(admin, "bsmith", "FBA"));
        Assert.Equal("Students, Visitors", await RolesAfterSiteLogin("FBA", "bsmith", "Student#2026"));

        // An empty user name is refused with the control's bad-input message.
        Assert.Equal("Invalid user name or authentication method selection", await ProcessOneUser(admin, "", "FBA"));
    }

    [Fact]
    public async Task ProcessingOneDirectoryUserCreatesTheDomainAccount()
    {
        using var admin = await SignInToTheWebPartPage("kadmin", "Admin#2026");

        // lchen signs in nowhere else: the account exists because the admin control created it.
        Assert.Null(await ProcessOneUser(admin, "lchen", "AD"));
        using var browser = new Browser();
        // Registration serves as the probe, because the duplicate-name message needs no password
        // for the account.
        await browser.Register(@"CYVETIA\lchen", "Chen#2026x");
        Assert.Equal(@"Username: CYVETIA\lchen, already exists. Please enter a different user name.", browser.Text("FailureText"));

        // An unknown directory name is reported against the method's display name and code.
        Assert.Equal("User name 'ghost' is not an active user account for 'Cyvetia network account (AD)", await ProcessOneUser(admin, "ghost", "AD"));
    }

    [Fact]
    public async Task ProcessingAllUsersProvisionsTheCompleteOnesAndSkipsAndLogsTheOthers()
    {
        using var admin = await SignInToTheWebPartPage("kadmin", "Admin#2026");

        // Clicks the all-users button with no extra fields. PostBack still sends the page's hidden
        // inputs.
        await admin.PostBack(null, null, "FBAProcessAllUsersWebPart$ctl00$FBAProcessAllUsers_Submit_Button");

        // The page waits for the task; on Mono the task's end handler, which says "Finished", may run just after that.
        Assert.EndsWith(" async task to process all users.", admin.Text("FBAProcessAllUsers_Progress"));
        // No error label means the run did not fail as a whole, even though some users were
        // skipped.
        Assert.Null(admin.Text("FBAProcessAllUsersWebPart_ctl00_FBAProcessAllUsers_Error_Label"));
        // A complete database user can sign in with its database password afterwards. An
        // incomplete one is only recorded in database.log, and EndsWith ignores whatever prefix
        // each log line carries.
        Assert.Equal("Admins, Staff, Visitors", await RolesAfterSiteLogin("FBA", "ajones", "Welcome#2026"));
        Assert.Contains(File.ReadLines(Path.Combine(Browser.RunDirectory, "database.log")),
            line => line.EndsWith(" cnguyen: Unable to create a new FBA user because the password, password question or password answer is not valid."));
    }
}
