/*
 * Exercises site accounts (the FBA method): registration, a failed login with its help, a login
 * with database roles and profile, and password recovery by mail. NewName gives each run fresh
 * user names, so the tests can be repeated against the same accounts without clashing. Some
 * results are read outside HTTP, from database.log and the mail directory under the run directory.
 * The class is in no named collection, so xUnit may run it alongside other classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

public class FbaTests
{
    /// <summary>
    /// Adds the first 8 hex digits of a new GUID to the prefix: "reg" becomes an 11-character name.
    /// </summary>
    private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public async Task RegistrationCreatesTheAccountAndShowsTheProvidersMessageForABadEntry()
    {
        string userName = NewName("reg");
        using var browser = new Browser();

        await browser.Register(userName, "Register#2026");
        // A successful registration returns to the method list with no failure text.
        Assert.True(browser.Shows("LoginTypeSelectionPanel"));
        Assert.False(browser.Shows("FailureText"));

        await browser.Register(userName, "Register#2026");
        // Registering the same name again keeps the registration form open and shows the
        // provider's duplicate-name message.
        Assert.True(browser.Shows("RegisterFormPanel"));
        Assert.Equal("Username: " + userName + ", already exists. Please enter a different user name.", browser.Text("FailureText"));

        await browser.Register(NewName("reg"), "short");
        // A password the provider rejects gives its invalid-password message; only the end of that
        // message is compared.
        Assert.Contains("is invalid. Please enter a valid password.", browser.Text("FailureText"));
    }

    [Fact]
    public async Task WrongPasswordShowsTheErrorAndTheHelpLinkShowsTheMethodsHelp()
    {
        string userName = NewName("help");
        using var browser = new Browser();
        await browser.Register(userName, "Helpme#2026");

        await browser.LogIn("FBA", userName, "not-the-password");
        Assert.Equal("Invalid login. Please try again.", browser.Text("FailureText"));
        // A failed login offers the help link, and following it shows the help for the chosen
        // method.
        Assert.True(browser.Shows("LoginHelpLinkButton"));

        await browser.PostBack("LoginHelpLinkButton");
        Assert.True(browser.Shows("LoginHelpPanel"));
        Assert.StartsWith("Enter the user name and password of your site account.", browser.Text("LoginHelpContentLabel"));
    }

    [Fact]
    public async Task LoginRedirectsToTheReturnUrlWithTheDatabaseRolesAndProfile()
    {
        // mgarcia is listed in the application database (roles Staff; Maria Garcia, preferred Mia).
        using var browser = new Browser();
        // This name matches a user in the application database, so once the account is registered,
        // login picks up that user's roles and profile.
        await browser.Register("mgarcia", "Garcia#2026", "mgarcia@cyvetia.fensania.edu");

        await browser.Get("/Default.aspx?page=2");
        // Requesting a protected page while signed out redirects to the login page, which keeps
        // page=2 for the return.
        Assert.Equal("/Login.aspx", browser.Url.AbsolutePath);
        await browser.LogIn("FBA", "mgarcia", "Garcia#2026");

        Assert.Equal("/Default.aspx?page=2", browser.Url.PathAndQuery);
        Assert.Equal("mgarcia", browser.Text("UserName"));
        // Both providers are the FBA ones, unlike after a directory login.
        Assert.Equal("FBAMembershipProvider", browser.Text("MembershipProvider"));
        Assert.Equal("FBARoleProvider", browser.Text("RoleProvider"));
        Assert.Equal("mgarcia", browser.Text("Identity"));
        Assert.Equal("Staff, Visitors", browser.Text("Roles"));
        Assert.Equal("Maria | Garcia | Garcia, Mia | mgarcia@cyvetia.fensania.edu", browser.Text("Profile"));
        // The login also processes the user against the database, and that step writes this line
        // to database.log.
        Assert.Contains(File.ReadLines(Path.Combine(Browser.RunDirectory, "database.log")), line => line.EndsWith(" mgarcia: Processed user without error"));
    }

    [Fact]
    public async Task PasswordRecoveryMailsANewPasswordThatSignsIn()
    {
        string userName = NewName("lost");
        string email = userName + "@cyvetia.fensania.edu";
        using var browser = new Browser();
        await browser.Register(userName, "Forgot#2026", email);

        // Each step of the control posts back, and the page then shows the list of methods again:
        // choosing the method and the recovery link brings the control back at its next step.
        await browser.ChooseMethod("FBA");
        await browser.PostBack("PasswordRecoveryLinkButton");
        // The recovery control's children are named ctl00 for the user-name step and ctl01 for the
        // question step.
        await browser.PostBack(null, new() { ["LostPasswordRecovery$ctl00$UserName"] = userName }, "LostPasswordRecovery$ctl00$SubmitButton");
        await browser.ChooseMethod("FBA");
        await browser.PostBack("PasswordRecoveryLinkButton");
        // The second step shows the question given at registration.
        Assert.Contains("Favourite city?", browser.Html);
        await browser.PostBack(null, new() { ["LostPasswordRecovery$ctl01$Answer"] = "Lyon" }, "LostPasswordRecovery$ctl01$SubmitButton");

        // Each message is a file in the mail folder's new directory. Single fails unless exactly
        // one message is addressed to this user, and the unique name keeps other tests' mail from
        // matching.
        string mail = Directory.GetFiles(Path.Combine(Browser.RunDirectory, "mail", "new")).Select(File.ReadAllText).Single(m => m.Contains("\nTo: " + email));
        Assert.Contains("\nFrom: security@cyvetia.fensania.edu", mail);
        Assert.Contains("\nSubject: Your Security password", mail);
        // The new password is the first run of non-space characters after "Password: ".
        string password = Regex.Match(mail, @"Password: (\S+)").Groups[1].Value;

        using var oldPassword = new Browser();
        await oldPassword.Get("/Default.aspx");
        await oldPassword.LogIn("FBA", userName, "Forgot#2026");
        // The registration password no longer works once recovery has reset it.
        Assert.Equal("Invalid login. Please try again.", oldPassword.Text("FailureText"));

        // ASP.NET's request validation refuses a posted '<' before a letter and "&#", which a generated password may hold.
        if (!Regex.IsMatch(password, "<[a-zA-Z!/?]|&#"))
        {
            // Signing in with the mailed password must reach the default page.
            using var newPassword = new Browser();
            await newPassword.Get("/Default.aspx");
            await newPassword.LogIn("FBA", userName, password);
            Assert.Equal("/Default.aspx", newPassword.Url.AbsolutePath);
        }
    }

    [Fact]
    public async Task PasswordRecoveryOfAnUnknownUserShowsTheFailureText()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");
        await browser.ChooseMethod("FBA");

        await browser.PostBack("PasswordRecoveryLinkButton");
        // A fresh random name makes sure that no account of that name exists.
        await browser.PostBack(null, new() { ["LostPasswordRecovery$ctl00$UserName"] = NewName("nobody") }, "LostPasswordRecovery$ctl00$SubmitButton");
        await browser.ChooseMethod("FBA");
        await browser.PostBack("PasswordRecoveryLinkButton");

        // The failure text is checked in the raw HTML rather than through an element id.
        Assert.Contains("We were unable to access your information. Please try again.", browser.Html);
    }
}
