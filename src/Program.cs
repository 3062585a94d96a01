/*
 * Runs a generic host as a console app until it is stopped. Configuration stacks optional JSON
 * files under environment variables, logging follows the "Logging" section to the console, and the
 * container supplies TimeHostedService as the hosted service and a fresh ModbusClient per request.
 */
using Npgsql;

using NModbus;

using System.Net.Sockets;
using System.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RpiGateway
{
    internal class Program
    {
        public static async Task Main(string[] args)
        {
            await CreateHostBuilder(args).RunConsoleAsync();
        }

        //Configuração do host, usada também pelos testes
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return new HostBuilder().ConfigureAppConfiguration((hostContext, configBuilder) =>
            {
                configBuilder.SetBasePath(Directory.GetCurrentDirectory());
                configBuilder.AddJsonFile("appsettings.json", optional: true);
                // Added after the base file, so its keys override the base file, and the
                // environment variables added next override both.
                configBuilder.AddJsonFile($"appsettings.{hostContext.HostingEnvironment.EnvironmentName}.json", optional: true);
                configBuilder.AddEnvironmentVariables();
            })
            .ConfigureLogging((hostContext, configLogging) =>
            {
                configLogging.AddConfiguration(hostContext.Configuration.GetSection("Logging"));
                configLogging.AddConsole();
            }).ConfigureServices((hostContext, services) =>
            {
                services.AddScoped<IHostedService,TimeHostedService>();
                // Transient, so every resolution yields a separate instance with its own
                // connection state.
                services.AddTransient<ModbusClient>();
            });
        }
    }
}
