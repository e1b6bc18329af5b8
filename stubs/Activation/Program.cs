// A stand-in for the GarvoVan licence activation service: it refuses every activation with 404, so
// no receipt is ever issued. It listens on the loopback address of the embedded activation profile
// (http://127.0.0.1:5199) unless --urls names another.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapPost("/api/activate", () => Results.NotFound());
app.Run(app.Configuration["urls"] is null ? "http://127.0.0.1:5199" : null);
