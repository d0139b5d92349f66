// Stand-in for an LED controller (a device), not the device's software: it plays one controller on
// the loopback address set as Address so the program and the tests can talk to it. Settings
// (command line, environment with prefix DEVICESTANDIN_): Address, HttpsPort, WebSocketPort, Sn,
// UpgradeStepMs, RestartMs.
using DeviceStandIn;
using Microsoft.Extensions.Configuration;

var configuration = new ConfigurationBuilder()
    .AddEnvironmentVariables("DEVICESTANDIN_")
    .AddCommandLine(args)
    .Build();
var settings = configuration.Get<StandInSettings>() ?? new StandInSettings();

await using var device = await StandInDevice.StartAsync(settings);
Console.WriteLine($"Device stand-in {settings.Sn}: HTTPS https://{settings.Address}:{settings.HttpsPort}, WebSocket ws://{settings.Address}:{settings.WebSocketPort}{StandInDevice.ChannelPath}. Ctrl+C stops it.");
await device.WaitForShutdownAsync();
