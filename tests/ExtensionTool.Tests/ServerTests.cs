/*
 * Drives the view extension's server lifecycle over real HTTP. The desktop session is a
 * DynamoWindow whose DataContext holds the view model, and an MCP initialize request goes to the
 * URL named in the start message. Other cases expect no server below 4.0.0, an error when the
 * DataContext is not a view model, and an error that is both logged and rethrown when the server
 * assembly is missing. The loader keeps static state, so the tests depend on running one after
 * another.
 */
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Dynamo.MCP.Tests
{
    /// <summary>
    /// The loader's state is static, so these run one after another, as tests of one class do.
    /// </summary>
    public class ServerTests
    {
        private static readonly Version Version4 = new Version(4, 0, 0);

        /// <summary>
        /// Only the window's DataContext matters to these tests, so the command executive is null.
        /// </summary>
        private static ViewLoadedParams DesktopSession(object dataContext) =>
            new ViewLoadedParams(null, new DynamoWindow(dataContext));

        /// <summary>
        /// Sends an MCP initialize request and returns the server info's version.
        /// </summary>
        private static async Task<string> ServerVersion(HttpClient http, string url)
        {
            // A JSON-RPC initialize call. Streamable HTTP takes it only when Accept lists both
            // JSON and an event stream, hence the header added below.
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""",
                    Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("Accept", "application/json, text/event-stream");
            var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync();
            // The answer comes as a server-sent event: "event: message", then "data: {json}".
            var json = body.Split('\n').First(line => line.StartsWith("data:")).Substring(5);
            // serverInfo.version carries the version the server was started with.
            return JsonDocument.Parse(json).RootElement
                .GetProperty("result").GetProperty("serverInfo").GetProperty("version").GetString();
        }

        [Fact]
        public async Task DesktopSessionStartsTheServerAndShutdownStopsItOnce()
        {
            var extension = new McpViewExtension();
            var log = ExtensionTests.Log(extension);
            extension.Startup(new ViewStartupParams(Version4));

            extension.Loaded(DesktopSession(new DynamoViewModel(new DynamoModel(cliMode: false))));

            var started = Assert.Single(log);
            Assert.False(started.IsError);
            // The port is picked by the system, so the start message is the only place to learn
            // the URL.
            var url = Regex.Match(started.Message, @"http://\S+").Value;
            using var http = new HttpClient();
            Assert.Equal("4.0.0", await ServerVersion(http, url));

            extension.Shutdown();
            Assert.Equal(2, log.Count);
            Assert.Equal("MCP: MCP server stopped", log[1].Message);
            // Once the listener is stopped, the same request fails instead of being answered.
            await Assert.ThrowsAsync<HttpRequestException>(() => ServerVersion(http, url));

            // A second Shutdown must add no message, so the count stays at 2.
            extension.Shutdown();
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void LoadedBelowFourStartsNoServer()
        {
            var extension = new McpViewExtension();
            var log = ExtensionTests.Log(extension);
            extension.Startup(new ViewStartupParams(new Version(3, 6, 0)));

            extension.Loaded(DesktopSession(new DynamoViewModel(new DynamoModel(cliMode: false))));
            extension.Shutdown();

            // The one message is Startup's version error; Loaded and Shutdown add no start or stop
            // message.
            Assert.True(Assert.Single(log).IsError);
        }

        [Fact]
        public void LoadedWithoutAViewModelLogsAnErrorAndStartsNothing()
        {
            var extension = new McpViewExtension();
            var log = ExtensionTests.Log(extension);
            extension.Startup(new ViewStartupParams(Version4));

            // A plain object as DataContext stands for a window without a view model.
            extension.Loaded(DesktopSession(new object()));
            extension.Shutdown();

            var message = Assert.Single(log);
            Assert.True(message.IsError);
            Assert.Equal("MCP: Dynamo Model is null. Cannot initialize MCP Server.", message.Message);
        }

        [Fact]
        public void LoadedWithoutMCPServerDllLogsTheErrorAndRethrows()
        {
            // A copy of the plug-in with no mcp_server/ beside it, in a context of its own so that
            // the loader's static state is its own too.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var copy = Path.Combine(folder, "ExtensionTool.dll");
            File.Copy(typeof(McpViewExtension).Assembly.Location, copy);
            // A separate load context gives the copy its own static loader state and resolves
            // mcp_server beside the temporary folder, as the expected path shows.
            var assembly = new AssemblyLoadContext("without-server").LoadFromAssemblyPath(copy);
            var extension = (IViewExtension)Activator.CreateInstance(assembly.GetType(typeof(McpViewExtension).FullName));
            var log = ExtensionTests.Log((Dynamo.Logging.ILogSource)extension);
            extension.Startup(new ViewStartupParams(Version4));

            // Assert.Throws matches only the exact type Exception, not a subclass.
            var error = Assert.Throws<Exception>(() =>
                extension.Loaded(DesktopSession(new DynamoViewModel(new DynamoModel(cliMode: false)))));

            var expected = $"MCPServer.dll not found at: {Path.Combine(folder, "mcp_server", "MCPServer.dll")}";
            Assert.Equal(expected, error.Message);
            var message = Assert.Single(log);
            Assert.True(message.IsError);
            Assert.Equal($"MCP: Error initializing MCP Server: {expected}", message.Message);
        }
    }
}
