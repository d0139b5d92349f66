// Stand-in for the cloud AI beautify service, sign-in, template gallery, weather city lookup and AI
// agent pictures (servers), not the services themselves. Settings (command line, environment with
// prefix AISERVICESTANDIN_): Address, Port.
using AiServiceStandIn;
using Microsoft.Extensions.Configuration;

var configuration = new ConfigurationBuilder()
    .AddEnvironmentVariables("AISERVICESTANDIN_")
    .AddCommandLine(args)
    .Build();
string address = configuration["Address"] ?? "127.0.0.1";
int port = int.TryParse(configuration["Port"], out int p) ? p : StandInAiService.DefaultPort;

await using var service = await StandInAiService.StartAsync(address, port);
Console.WriteLine($"AI service and cloud sign-in stand-in: {service.BaseUrl}. Ctrl+C stops it.");
await service.WaitForShutdownAsync();
