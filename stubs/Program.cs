// Backend stand-in for BRIVEBEX tests/dev (not the real server): start-up. Run: dotnet run --project stubs -- --urls http://127.0.0.1:5077
using Stub;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();
Media.Init(app.Logger, app.Configuration["UpdateVersion"] ?? "99.0.0");

Media.Map(app);
TmdbApi.Map(app);
Legacy.Map(app);
CapiApi.Map(app);
app.MapGet("/", () => Results.Text("BRIVEBEX backend stand-in (tests/dev, not the real server). See stubs/README.md.\n"));
app.Run();
