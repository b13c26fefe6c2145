// Stands in for nopCommerce's Nop.Web start-up: registers the stand-in services, loads the plug-in and maps the admin routes.
using Example.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var startups = builder.AddNopHost();

var app = builder.Build();
await app.UseNopHostAsync(startups);

app.Run();

/// <summary>
/// The host's entry point (public for WebApplicationFactory&lt;Program&gt;)
/// </summary>
public partial class Program;
