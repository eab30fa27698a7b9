/*
 * Hosts the controllers with rate limiting bound from configuration and the
 * KeyStorageConnectionString setting.
 */
using ObvaRen.RateLimiting;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddRateLimiting(builder.Configuration, builder.Configuration["KeyStorageConnectionString"]);

var app = builder.Build();

app.MapControllers();

app.Run();
