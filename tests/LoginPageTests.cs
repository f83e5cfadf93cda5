/*
 * Checks the login page's own behaviour without signing in: the HTTP to HTTPS redirect, the list
 * of methods, and the panels that choosing a method, registering, cancelling and returning to the
 * site switch between. Each test uses a fresh Browser and checks the presence of panels by id with
 * Shows.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

public class LoginPageTests
{
    [Fact]
    public async Task HttpRequestIsRedirectedToTheSecurePortAndShowsTheMethods()
    {
        using var browser = new Browser();
        await browser.Get("http://127.0.0.1:8080/Login.aspx");

        // Plain HTTP on 8080 is redirected to HTTPS on 8443 with the same path, and Redirects[0]
        // is that first hop.
        Assert.Equal(new Uri("https://127.0.0.1:8443/Login.aspx"), browser.Redirects[0]);
        // Each method is an element whose id is the method code and whose text is its display
        // name. The login form stays hidden until a method is chosen.
        Assert.Equal("Site account", browser.Text("FBA"));
        Assert.Equal("Cyvetia network account", browser.Text("AD"));
        Assert.Equal("Cyvetia single sign-on (CAS)", browser.Text("CAS"));
        Assert.False(browser.Shows("LoginFormPanel"));
        Assert.Contains("Copyright", browser.Text("CopyrightLabel"));
        // The version label must end in three dot-separated numbers.
        Assert.Matches(@"^Security Version: \d+\.\d+\.\d+$", browser.Text("VersionLabel"));
        Assert.False(browser.Shows("FailureText"));
    }

    [Fact]
    public async Task ChoosingAMethodShowsItsFormAndCancelReturnsToTheMethods()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");

        await browser.ChooseMethod("AD");
        Assert.True(browser.Shows("UserName"));
        // The AD form has no registration link; registration belongs to site accounts.
        Assert.False(browser.Shows("RegisterLinkButton"));

        await browser.PostBack("CancelLoginLinkButton");
        Assert.True(browser.Shows("LoginTypeSelectionPanel"));
        Assert.False(browser.Shows("LoginFormPanel"));
    }

    [Fact]
    public async Task RegisterShowsTheRegistrationFormAndCancelReturnsToTheMethods()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");
        await browser.ChooseMethod("FBA");

        await browser.PostBack("RegisterLinkButton");
        Assert.True(browser.Shows("RegisterFormPanel"));
        Assert.True(browser.Shows("RegisterEmail"));
        Assert.False(browser.Shows("LoginFormPanel"));

        await browser.PostBack("CancelRegistrationLinkButton");
        Assert.True(browser.Shows("LoginTypeSelectionPanel"));
        Assert.False(browser.Shows("RegisterFormPanel"));
    }

    [Fact]
    public async Task ReturnToSiteRedirectsToTheDefaultPage()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");
        await browser.ChooseMethod("FBA");

        await browser.PostBack("ReturnToSiteLinkButton");

        // Only the path of the first redirect is checked, so its host and query may vary.
        Assert.Equal("/Default.aspx", browser.Redirects[0].AbsolutePath);
    }
}
