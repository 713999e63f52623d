using System.Text;
using System.Text.Json.Serialization;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.OrderService.Business;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder;
using GALREVAN.SLibrary.Business.CardTemplate;
using GALREVAN.SLibrary.Business;
using GALREVAN.SLibrary.Business.CirculationPolicy;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.Variant;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Business.ProcessLineItem;
using GALREVAN.SLibrary.Business.ReaderFinance;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;
using GALREVAN.SLibrary.Business.SercurityServices;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.Business.StatusChangeSchedule;
using GALREVAN.SLibrary.Business.StockQuants;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;
using Hangfire;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Settings are read when first needed, so a test host's overrides reach them.
services.AddDbContext<SLibraryDbContext>((provider, options) =>
    options.UseSqlite(provider.GetRequiredService<IConfiguration>().GetConnectionString("SLibrary")));
services.AddScoped<DbContext>(provider => provider.GetRequiredService<SLibraryDbContext>());

services.AddHttpContextAccessor();
services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
services.AddSingleton<IUserClaimsProvider, UserClaimsProvider>();
services.AddSingleton<IAuthenticationResponseService, AuthenticationResponseService>();
services.AddScoped<INodeService, NodeService>();
services.AddSingleton<IStorageProvider, LocalStorageProvider>();
services.AddScoped<IOrderLineItemRepository, OrderLineItemRepository>();

services.AddScoped<ICirculationPolicyService, CirculationPolicyService>();
services.AddScoped<IUserSessionService, UserSessionService>();
services.AddScoped<IFrequencyDefinitionService, FrequencyDefinitionService>();
services.AddScoped<INumberingPatternService, NumberingPatternService>();
services.AddScoped<IBookAcquisitionOrderService, BookAcquisitionOrderService>();
services.AddScoped<ICardTemplateService, CardTemplateService>();
services.AddScoped<IPasswordPolicyService, PasswordPolicyService>();
services.AddScoped<FilenetRecordService>();
services.AddScoped<IFilenetRecordService>(provider => provider.GetRequiredService<FilenetRecordService>());
services.AddScoped<ILibraryRecordSearchService>(provider => provider.GetRequiredService<FilenetRecordService>());
services.AddScoped<IBookCollectionsService, BookCollectionsService>();
services.AddScoped<BookCollectionRecordFilterService>();
services.AddScoped<IBookCollectionsMapNodesService, BookCollectionsMapNodesService>();
services.AddScoped<IVariantService, VariantService>();
services.AddScoped<IVariantBatchService, VariantBatchService>();
services.AddScoped<IStockQuantLibraryService, StockQuantLibraryService>();
services.AddScoped<IProcessLineItemsService, ProcessLineItemsService>();
services.AddScoped<LibraryReturnService>();
services.AddScoped<LibraryRenewalService>();
services.AddScoped<ILibraryOrderStatusService, LibraryOrderStatusService>();
services.AddScoped<IStatusChangeLineItemsService, StatusChangeLineItemsService>();
services.AddScoped<IReaderFinanceService, ReaderFinanceService>();
services.AddScoped<IUserCardServices, UserCardServices>();
services.AddScoped<IUserCardExportService, UserCardExportService>();
services.AddScoped<IUserCardPhotoImportService, UserCardPhotoImportService>();

// Enums travel as their names.
services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
services.AddApiVersioning(options =>
{
    options.DefaultApiVersion = new ApiVersion(1, 0);
    options.AssumeDefaultVersionWhenUnspecified = true;
    options.ApiVersionReader = new UrlSegmentApiVersionReader();
}).AddMvc();

services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IConfiguration>((options, configuration) =>
{
    // Claims keep their token names ("sub", "sid", "role", "permission").
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = configuration["Jwt:Issuer"],
        ValidAudience = configuration["Jwt:Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"])),
        NameClaimType = "name",
        RoleClaimType = "role"
    };
});
services.AddAuthorization();

services.AddHangfire(configuration => configuration.UseInMemoryStorage());
services.AddHangfireServer();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<SLibraryDbContext>().Database.EnsureCreated();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
