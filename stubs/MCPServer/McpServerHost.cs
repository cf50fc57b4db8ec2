// Stand-in for the MCP server assembly that the plug-in loads from mcp_server/MCPServer.dll: the two
// members that McpServerLoader calls, with the MCP work handed to ModelContextProtocol.AspNetCore.
using Dynamo.Extensions;
using Dynamo.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using System;
using System.Linq;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Runs one MCP server over Streamable HTTP on the loopback address.
    /// </summary>
    public static class McpServerHost
    {
        private static WebApplication app;

        /// <summary>
        /// Starts the MCP server on a port that the system picks.
        /// </summary>
        /// <param name="commandExecutive">The host's command executive; not used yet.</param>
        /// <param name="dynamoModel">The session's model; not used yet.</param>
        /// <param name="dynamoVersion">The host's version, given as the server's version.</param>
        /// <param name="dynamoViewModel">The view model in a desktop session, else null; not used yet.</param>
        /// <returns>Success and a message that names the URL to connect to.</returns>
        public static (bool Success, string Message) Initialize(
            ICommandExecutive commandExecutive,
            DynamoModel dynamoModel,
            Version dynamoVersion,
            object dynamoViewModel)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Services
                .AddMcpServer(options => options.ServerInfo = new Implementation
                {
                    Name = "MCPServer",
                    Version = dynamoVersion.ToString(),
                })
                .WithHttpTransport();

            var started = builder.Build();
            started.MapMcp();
            started.StartAsync().GetAwaiter().GetResult();
            app = started;

            var url = app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>().Addresses.First();
            return (true, $"MCP server listening at {url}/");
        }

        /// <summary>
        /// Stops the MCP server that Initialize started.
        /// </summary>
        /// <returns>What was done.</returns>
        public static string Shutdown()
        {
            if (app == null)
            {
                return "MCP server is not running; nothing to stop";
            }

            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            app = null;
            return "MCP server stopped";
        }
    }
}
