using PartnerCadApi.Models.Settings;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
// Bearer validation is read from the "Authentication:Schemes:Bearer" section; claims keep their
// JWT names ("sub", "custname", "custenv") that the controllers read.
builder.Services.AddAuthentication().AddJwtBearer(options => options.MapInboundClaims = false);
builder.Services.AddHttpClient("PartnerCadApiClient");
builder.Services.AddMemoryCache();
builder.Services.Configure<PartnerCadSettings>(builder.Configuration.GetSection("PartnerCad"));

var app = builder.Build();

app.MapControllers();

app.Run();
