using BrareVel.Application.Features.AdsPower.Queries;
using BrareVel.Application.Features.Discovery.Commands;
using BrareVel.Application.Interfaces;
using BrareVel.Infrastructure.AdsPower;
using BrareVel.Infrastructure.Persistence;
using BrareVel.Infrastructure.Sessions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();

builder.Services.AddSingleton<BrareVelDatabase>();
builder.Services.AddSingleton<SqliteProfileService>();
builder.Services.AddSingleton<IProfileService>(sp => sp.GetRequiredService<SqliteProfileService>());
builder.Services.AddSingleton<IAccountRotationService, SqliteAccountRotationService>();
builder.Services.AddSingleton<AgentRecordStore>();
builder.Services.AddSingleton<ProfileSessionLeaseManager>();
builder.Services.AddSingleton<IProfileSessionLeaseManager>(sp => sp.GetRequiredService<ProfileSessionLeaseManager>());
builder.Services.AddSingleton<ProfileWorkQueue>();
builder.Services.AddTransient<GetActiveBrowsersQueryHandler>();

builder.Services.AddHttpClient<IAdsPowerClient, AdsPowerClient>((services, http) =>
{
    var configuration = services.GetRequiredService<IConfiguration>();
    // The trailing slash keeps any path of the base address when the client's relative paths
    // are joined to it.
    http.BaseAddress = new Uri((configuration["AdsPower:ApiBase"] ?? "http://127.0.0.1:50325").TrimEnd('/') + "/");
    http.Timeout = TimeSpan.FromSeconds(10);
    var apiKey = configuration["AdsPower:ApiKey"];
    if (!string.IsNullOrWhiteSpace(apiKey))
        http.DefaultRequestHeaders.Authorization = new("Bearer", apiKey);
});

var app = builder.Build();

app.Services.GetRequiredService<BrareVelDatabase>().EnsureCreated();

app.MapControllers();

app.Run();
