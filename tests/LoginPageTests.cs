using System;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests;

public class LoginPageTests
{
    [Fact]
    public async Task HttpRequestIsRedirectedToTheSecurePortAndShowsTheLoginForm()
    {
        using var browser = new Browser();
        await browser.Get("http://127.0.0.1:8080/Login.aspx");

        Assert.Equal(new Uri("https://127.0.0.1:8443/Login.aspx"), browser.Redirects[0]);
        Assert.True(browser.Shows("LoginFormPanel"));
        Assert.True(browser.Shows("UserName"));
        Assert.Contains("Copyright", browser.Text("CopyrightLabel"));
        Assert.Matches(@"^Security Version: \d+\.\d+\.\d+$", browser.Text("VersionLabel"));
        Assert.False(browser.Shows("FailureText"));
    }

    [Fact]
    public async Task RegisterShowsTheRegistrationFormAndCancelBringsTheLoginFormBack()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");

        await browser.PostBack("RegisterLinkButton");
        Assert.True(browser.Shows("RegisterFormPanel"));
        Assert.True(browser.Shows("RegisterEmail"));
        Assert.False(browser.Shows("LoginFormPanel"));

        await browser.PostBack("CancelRegistrationLinkButton");
        Assert.True(browser.Shows("LoginFormPanel"));
        Assert.False(browser.Shows("RegisterFormPanel"));
    }

    [Fact]
    public async Task ReturnToSiteRedirectsToTheDefaultPage()
    {
        using var browser = new Browser();
        await browser.Get("/Login.aspx");

        await browser.PostBack("ReturnToSiteLinkButton");

        Assert.Equal("/Default.aspx", browser.Redirects[0].AbsolutePath);
    }
}
