/*
 * Checks CAS sign-in end to end. SignInThroughCas chooses CAS on the login page, expects exactly
 * one redirect to the CAS login with the login page as its service, and submits the CAS form. The
 * browser then follows the redirects back, carrying a ticket. The tests check the final URL and
 * identity, that a ReturnUrl on another host is not followed, and that a wrong password, a
 * replayed ticket or a made-up ticket leaves no session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

/// <summary>The CAS round trip through the CAS server stand-in on 127.0.0.1:8088, whose users are the directory's.</summary>
[Collection(Browser.DirectoryAccounts)]
public class CasTests
{
    /// <summary>Chooses CAS on the login page, which sends the browser to the CAS sign-in, and signs in there.</summary>
    private static async Task SignInThroughCas(Browser browser, string loginPage, string userName, string password)
    {
        await browser.Get(loginPage);
        await browser.ChooseMethod("CAS");
        // Single() fails unless choosing CAS caused exactly one redirect. The service URL carries
        // no ReturnUrl, yet the next test ends on its ReturnUrl page, so the site holds the return
        // address across the round trip.
        Assert.Equal(new Uri("http://127.0.0.1:8088/cas/login?service=https%3a%2f%2f127.0.0.1%3a8443%2fLogin.aspx"), browser.Redirects.Single());
        // The CAS form's fields are named username and password, and its button is named submit.
        await browser.PostBack(null, new() { ["username"] = userName, ["password"] = password }, "submit");
    }

    [Fact]
    public async Task CasLoginSignsInTheDomainUserAndRestoresTheLocalReturnUrlWithItsQueryString()
    {
        using var browser = new Browser();
        await SignInThroughCas(browser, "/Login.aspx?ReturnUrl=%2fDefault.aspx&lang=fr", "jdoe", "Doe#2026");

        // The first hop after the CAS form returns to the login page with a service ticket. The
        // last hop ends on the ReturnUrl path, with lang=fr as its query; lang=fr was a separate
        // parameter of the login URL.
        Assert.StartsWith("https://127.0.0.1:8443/Login.aspx?ticket=ST-", browser.Redirects[0].AbsoluteUri);
        Assert.Equal("/Default.aspx?lang=fr", browser.Url.PathAndQuery);
        Assert.Equal(@"CYVETIA\jdoe", browser.Text("Identity"));
        Assert.Equal("Staff, Visitors", browser.Text("Roles"));
    }

    [Fact]
    public async Task AReturnUrlOnAnotherHostIsNotFollowed()
    {
        using var browser = new Browser();
        await SignInThroughCas(browser, "/Login.aspx?ReturnUrl=https%3a%2f%2fevil.example%2fsteal", "kadmin", "Admin#2026");

        // The absolute ReturnUrl on another host is dropped. The user lands on the site's default
        // page and is still signed in.
        Assert.Equal("https://127.0.0.1:8443/Default.aspx", browser.Url.AbsoluteUri);
        Assert.Equal(@"CYVETIA\kadmin", browser.Text("Identity"));
    }

    [Fact]
    public async Task AWrongPasswordAForgedOrAReusedTicketLeavesTheUserSignedOut()
    {
        using (var wrongPassword = new Browser())
        {
            await SignInThroughCas(wrongPassword, "/Login.aspx", "jdoe", "not-the-password");
            // The CAS page shows its own error. The later request for the default page does not
            // stay on it, so no session was set.
            Assert.Equal("Invalid user name or password.", wrongPassword.Text("error"));
            await wrongPassword.Get("/Default.aspx");
            Assert.NotEqual("/Default.aspx", wrongPassword.Url.AbsolutePath);
        }

        Uri ticketUrl;
        using (var signedIn = new Browser())
        {
            await SignInThroughCas(signedIn, "/Login.aspx", "jdoe", "Doe#2026");
            // The first redirect holds a ticket that this browser's sign-in has already redeemed.
            ticketUrl = signedIn.Redirects[0];
        }
        // A replayed ticket and a made-up one must both leave a fresh browser on the login page
        // and signed out. ChooseMethod runs first, so the ticket arrives after CAS was chosen, as
        // in a real sign-in.
        foreach (string ticket in new[] { ticketUrl.PathAndQuery, "/Login.aspx?ticket=ST-FORGED" })
        {
            using var browser = new Browser();
            await browser.Get("/Login.aspx");
            await browser.ChooseMethod("CAS");
            await browser.Get(ticket);
            Assert.Equal("/Login.aspx", browser.Url.AbsolutePath);
            await browser.Get("/Default.aspx");
            Assert.NotEqual("/Default.aspx", browser.Url.AbsolutePath);
        }
    }
}
