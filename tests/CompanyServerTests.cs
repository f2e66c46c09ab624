/*
 * Drives the app's company server over plain HTTP on its own local port, using the shared app
 * fixture, so the setup key, the trial company and the finished hops already exist. SendAsync
 * sends a GET when no body is given and a POST with a JSON body otherwise. It adds the X-Setup-Key
 * header only when a key is passed and parses every reply as JSON. Error unwraps the error message
 * from such a reply. The single test runs in an order that matters: company creation,
 * administrator invite and activation, health counts, then the public site, which is found only
 * after the trial company's configuration is changed through the crew API.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using PelroLin.App;
using Xunit;

namespace PelroLin.Tests;

/// <summary>The company server of the app started with --local-setup-key, called on its own port
/// as a company administrator calls it.</summary>
[Collection("crew app")]
public class CompanyServerTests(CrewApp fx)
{
    /// <summary>
    /// Returns the status with the body parsed as JSON, so every route called here must answer with
    /// a JSON body, errors included; an empty body would make JsonNode.Parse throw before the
    /// status could be checked.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonNode? Body)> SendAsync(HttpClient http, string path, object? body = null, string? key = null)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (key != null) req.Headers.Add("X-Setup-Key", key);
        using var res = await http.SendAsync(req);
        return (res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task J17_SetupNeedsTheKeyHealthAnswersAndPublicDataFollowsTheCompanySite()
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{fx.App.LocalPort}") };
        var company = new { code = "acme", name = "Acme Air", adminLogin = "boss", adminName = "Ada Boss", maxPilots = 5 };
        // With no header at all the server answers 403 with a JSON error message; a wrong key gets
        // the same status, checked just below.
        Assert.Equal((HttpStatusCode.Forbidden, "Invalid setup key."), await Error(SendAsync(http, "/v1/setup/company", company)));
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(http, "/v1/setup/company", company, "wrong-key")).Status);
        var (status, made) = await SendAsync(http, "/v1/setup/company", company, CrewApp.SetupKey);
        Assert.Equal(HttpStatusCode.Created, status);
        // The lower-case code and login come back upper-cased ("acme" to "ACME", "boss" to
        // "BOSS"), while maxPilots is kept as sent.
        Assert.Equal(("ACME", 5, "BOSS"), (made!["company"]!["code"]!.GetValue<string>(), made["company"]!["maxPilots"]!.GetValue<int>(), made["admin"]!["login"]!.GetValue<string>()));

        var invite = new { code = "ACME", adminLogin = "deputy" };
        Assert.Equal((HttpStatusCode.Forbidden, "Invalid setup key."), await Error(SendAsync(http, "/v1/setup/admin-invite", invite)));
        // The reply carries the one-time invite code that the activation below needs, together
        // with a client key built from the company, login and a password.
        var (_, deputy) = await SendAsync(http, "/v1/setup/admin-invite", invite, CrewApp.SetupKey);
        // The invite code activates the new administrator.
        var (activated, me) = await SendAsync(http, "/v1/auth/activate", new { company = "ACME", login = "DEPUTY", inviteCode = deputy!["admin"]!["inviteCode"]!.GetValue<string>(),
            clientKey = ServerClient.ClientKey("ACME", "DEPUTY", "deputy password") });
        Assert.Equal((HttpStatusCode.OK, "admin"), (activated, me!["me"]!["role"]!.GetValue<string>()));

        var (_, health) = await SendAsync(http, "/v1/health");
        Assert.True(health!["setupKey"]!.GetValue<bool>());
        // At least two companies: the trial company the fixture signs in to and the one created
        // above.
        Assert.True(health["companies"]!.GetValue<int>() >= 2);
        Assert.True(health["airports"]!.GetValue<int>() > 1000);

        const string siteKey = "publickey0123456789abcd";
        // The site is not yet enabled in the configuration, so even the right key gets 404 here.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(http, $"/public/v1/DEMO?key={siteKey}")).Status);
        var config = CrewApp.EditorConfig((await fx.App.GetAsync("/api/company"))!);
        // Turns the public site on with the map off, then saves the whole editor configuration
        // back through the crew API.
        config["publicSite"] = new JsonObject { ["enabled"] = true, ["key"] = siteKey, ["map"] = false };
        await fx.App.PutAsync("/api/company/config", config);
        // A key that differs in its last character is still refused with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(http, "/public/v1/DEMO?key=publickey0123456789abce")).Status);
        // The lower-case company code in the path still finds the DEMO site.
        var (found, site) = await SendAsync(http, $"/public/v1/demo?key={siteKey}");
        Assert.Equal(HttpStatusCode.OK, found);
        // The flight count in stats must equal the length of the flight list, and the trial
        // administrator must be among the pilots.
        Assert.Equal(site!["flights"]!.AsArray().Count, site["stats"]!["flights"]!.GetValue<int>());
        Assert.Contains(site["pilots"]!.AsArray(), p => p!["pilotId"]!.GetValue<string>() == "ADMIN");
        Assert.Null(site["map"]);
    }

    /// <summary>
    /// Awaits a SendAsync call and returns its status with the body's error string; it throws if
    /// the reply carries no error field.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> Error(Task<(HttpStatusCode Status, JsonNode? Body)> call)
    {
        var (status, body) = await call;
        return (status, body!["error"]!.GetValue<string>());
    }
}
