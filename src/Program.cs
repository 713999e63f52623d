/*
 * Builds and runs the web API: a SQLite EF Core context shared as the plain DbContext, helper and
 * identity services, business services found by reflection, versioned controllers, JWT bearer
 * validation and an in-memory Hangfire server. After the build, one scope creates the schema, then
 * authentication runs before authorization and the controllers are mapped.
 */
using System.Text;
using System.Text.Json.Serialization;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Entities;
using Hangfire;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Settings are read when first needed, so a test host's overrides reach them.
services.AddDbContext<SLibraryDbContext>((provider, options) =>
    options.UseSqlite(provider.GetRequiredService<IConfiguration>().GetConnectionString("SLibrary")));
// NodeService and OrderLineItemRepository ask for the plain DbContext, and this forwards to the
// scoped SLibraryDbContext, so within a request they share one context and one SaveChanges.
services.AddScoped<DbContext>(provider => provider.GetRequiredService<SLibraryDbContext>());

services.AddHttpContextAccessor();
services.AddMemoryCache();
services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
services.AddSingleton<IUserClaimsProvider, UserClaimsProvider>();
services.AddSingleton<IAuthenticationResponseService, AuthenticationResponseService>();
services.AddScoped<INodeService, NodeService>();
services.AddSingleton<IStorageProvider, LocalStorageProvider>();
services.AddScoped<IOrderLineItemRepository, OrderLineItemRepository>();

// The business services: each under the interfaces it implements, and as itself.
foreach (var type in typeof(Program).Assembly.GetTypes().Where(t =>
             t is { IsClass: true, IsAbstract: false, IsNested: false } && t.Namespace?.StartsWith("GALREVAN.SLibrary.") == true
             && (t.Name.EndsWith("Service") || t.Name.EndsWith("Services"))))
{
    // The filter takes only non-nested concrete classes whose namespace starts
    // "GALREVAN.SLibrary." and whose name ends in Service or Services. Each interface is mapped to
    // a factory that resolves the concrete type, so asking for the class and for any of its
    // interfaces in one scope gives the same instance.
    services.AddScoped(type);
    foreach (var contract in type.GetInterfaces())
        services.AddScoped(contract, provider => provider.GetRequiredService(type));
}

// Enums travel as their names; an empty body binds as null.
services.AddControllers(options => options.AllowEmptyInputInBodyModelBinding = true).AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
services.AddApiVersioning(options =>
{
    options.ApiVersionReader = new UrlSegmentApiVersionReader();
}).AddMvc();

services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
// A missing Jwt:Key makes Encoding.UTF8.GetBytes throw on the first token check, not at startup.
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IConfiguration>((options, configuration) =>
{
    // Claims keep their token names ("sub", "sid", "role", "permission").
    options.MapInboundClaims = false;
    // RoleClaimType "role" lets the unmapped "role" claims drive IsInRole and role-based
    // authorization.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = configuration["Jwt:Issuer"],
        ValidAudience = configuration["Jwt:Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"])),
        RoleClaimType = "role"
    };
});
services.AddAuthorization();

// With in-memory storage, queued and scheduled jobs are lost when the process stops.
services.AddHangfire(configuration => configuration.UseInMemoryStorage());
services.AddHangfireServer();

var app = builder.Build();

// The context is scoped, so a scope is needed here. EnsureCreated builds tables from the model
// only when the database does not exist and never alters an existing schema.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<SLibraryDbContext>().Database.EnsureCreated();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
