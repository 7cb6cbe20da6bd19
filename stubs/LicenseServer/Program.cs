// A stand-in for the licence server, for running and testing on this machine. It answers the two
// calls that LicenseApiService makes, and it always refuses: no key is ever activated or valid.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/license/activate", () =>
    new { success = false, message = "This licence key was refused." });

app.MapPost("/api/license/validate", () =>
    new { valid = false, message = "This licence is not valid." });

app.Run();
