// Stands in for Azure AD: its sign-in service (client credentials) and the Graph directory of one tenant,
// loaded from tenant.json beside it. Changes are kept in memory while it runs.
// Start: dotnet run --project stubs/AzureAd [--urls http://127.0.0.1:PORT]
using System.Collections.Concurrent;
using System.Text.Json;

Tenant tenant = JsonSerializer.Deserialize<Tenant>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tenant.json")), JsonSerializerOptions.Web);
var tokens = new ConcurrentDictionary<string, string>();
var app = WebApplication.Create(args);

// sign-in: an app-only token for the tenant's one application
app.MapPost("/{tenantName}/oauth2/token", async (string tenantName, HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    if (tenantName != tenant.Name)
    {
        return Results.Json(new { error = "invalid_request", error_description = $"Tenant '{tenantName}' not found." }, statusCode: 400);
    }
    if (form["client_id"] != tenant.ClientId)
    {
        return Results.Json(new { error = "invalid_client", error_description = $"Application with identifier '{form["client_id"]}' was not found in the directory '{tenantName}'." }, statusCode: 401);
    }
    if (form["client_secret"] != tenant.ClientSecret)
    {
        return Results.Json(new { error = "invalid_client", error_description = "Invalid client secret is provided." }, statusCode: 401);
    }

    // In this stub the token is a random GUID that never expires, whatever expires_in says, unlike
    // Azure AD, whose tokens are signed JWTs that lapse.
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = tenantName;
    return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = "3599" });
});

// every directory call needs a token that the sign-in gave out
app.Use(async (context, next) =>
{
    string authorization = context.Request.Headers.Authorization;
    if (context.Request.Path.Value.EndsWith("/oauth2/token") || tokens.ContainsKey(authorization?.Replace("Bearer ", "") ?? ""))
    {
        await next();
        return;
    }
    await Error(401, "Authentication_MissingOrMalformed", "Access Token missing or malformed.").ExecuteAsync(context);
});

string root = "/" + tenant.Name;

app.MapGet(root + "/subscribedSkus", () =>
{
    lock (tenant)
    {
        return Results.Json(new { value = tenant.Skus.Select(s => new
        {
            s.SkuId, s.SkuPartNumber, s.CapabilityStatus,
            consumedUnits = tenant.Users.Count(u => u.AssignedLicenses.Any(l => l.SkuId == s.SkuId)),
            s.PrepaidUnits, s.ServicePlans
        }).ToList() });
    }
});

app.MapGet(root + "/users", () =>
{
    lock (tenant)
    {
        return Results.Json(new { value = tenant.Users.Select(View).ToList() });
    }
});

app.MapPost(root + "/users/{objectId}/assignLicense", (Guid objectId, LicenseChange change) =>
{
    lock (tenant)
    {
        User user = tenant.Users.FirstOrDefault(u => u.ObjectId == objectId);
        if (user == null)
        {
            return NotFound(objectId);
        }
        if (string.IsNullOrEmpty(user.UsageLocation))
        {
            return Error(400, "Request_BadRequest", "License assignment cannot be done for user with invalid usage location.");
        }
        License unknown = change.AddLicenses.FirstOrDefault(l => !tenant.Skus.Any(s => s.SkuId == l.SkuId));
        if (unknown != null)
        {
            return Error(400, "Request_BadRequest", $"License {unknown.SkuId} does not correspond to a valid company License.");
        }

        // No check against PrepaidUnits is made here, so a SKU can be assigned past the units
        // bought, unlike Azure AD, which refuses an assignment when none are left.
        user.AssignedLicenses.RemoveAll(l => change.RemoveLicenses.Contains(l.SkuId) || change.AddLicenses.Any(a => a.SkuId == l.SkuId));
        user.AssignedLicenses.AddRange(change.AddLicenses);
        return Results.Json(View(user));
    }
});

app.MapPatch(root + "/users/{objectId}", (Guid objectId, User patch) =>
{
    lock (tenant)
    {
        User user = tenant.Users.FirstOrDefault(u => u.ObjectId == objectId);
        if (user == null)
        {
            return NotFound(objectId);
        }
        // Only UsageLocation is taken from the patch and other properties sent are ignored, unlike
        // Azure AD Graph, which updates each writable property given.
        user.UsageLocation = patch.UsageLocation ?? user.UsageLocation;
        return Results.NoContent();
    }
});

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5187");

// a user as the directory shows it: the plans of each held SKU, those that are off as Deleted
object View(User user)
{
    return new
    {
        user.ObjectId, user.UserPrincipalName, user.UsageLocation, user.AssignedLicenses,
        assignedPlans = user.AssignedLicenses.SelectMany(l => tenant.Skus.First(s => s.SkuId == l.SkuId).ServicePlans.Select(p => new
        {
            p.ServicePlanId, p.Service,
            capabilityStatus = l.DisabledPlans.Contains(p.ServicePlanId) ? "Deleted" : "Enabled"
        }))
    };
}

IResult NotFound(Guid objectId)
{
    return Error(404, "Request_ResourceNotFound", $"Resource '{objectId}' does not exist or one of its queried reference-property objects are not present.");
}

IResult Error(int status, string code, string message)
{
    return Results.Json(new Dictionary<string, object> { ["odata.error"] = new { code, message = new { lang = "en", value = message } } }, statusCode: status);
}

record Tenant(string Name, string ClientId, string ClientSecret, List<Sku> Skus, List<User> Users);

record Sku(Guid SkuId, string SkuPartNumber, string CapabilityStatus, Units PrepaidUnits, List<Plan> ServicePlans);

record Units(int Enabled, int Suspended, int Warning);

record Plan(Guid ServicePlanId, string ServicePlanName, string Service);

record License(Guid SkuId, List<Guid> DisabledPlans);

record LicenseChange(List<License> AddLicenses, List<Guid> RemoveLicenses);

record User(Guid ObjectId, string UserPrincipalName, List<License> AssignedLicenses)
{
    public string UsageLocation { get; set; }
}
