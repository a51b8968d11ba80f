/*
 * Loads configuration, then builds a generic host that runs FileDispatcherService as a Windows
 * service, with the loaded config registered as a singleton the hosted service can receive, and
 * logs sent to the event log and to a dispatcher log file.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using SignaturePrinter.Core;
using SignaturePrinter.Watcher;

var config = ConfigLoader.LoadConfig();

// Dispatcher log file.
var dispatcherLogPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "BraleroSignPrinter",
    "dispatcher.log");

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Information);
builder.Logging.AddFilter("Microsoft.Extensions.Hosting", LogLevel.Warning);
// Explicit Information threshold for the event log provider, so informational entries reach the
// event log.
builder.Logging.AddFilter<EventLogLoggerProvider>(null, LogLevel.Information);
// The size argument works out to 5 × 1024 × 1024 = 5,242,880 bytes.
builder.Logging.AddProvider(new FileLoggerProvider(dispatcherLogPath, 5 * 1024 * 1024));

builder.Services.AddSingleton(config);
builder.Services.AddHostedService<FileDispatcherService>();

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "Bralero Sign Printer Dispatcher";
});

var host = builder.Build();
// Runs until the host is stopped.
await host.RunAsync();
