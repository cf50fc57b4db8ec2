using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace Dynamo.MCP
{
    /// <summary>
    /// Starts the MCP server for CLI hosts that explicitly opt in; does nothing in normal Dynamo.
    /// </summary>
    public class McpExtension : IExtension, IDisposable, ILogSource
    {
        /// <summary>
        /// Internal dynamo version
        /// </summary>
        private Version dynamoVersion;

        /// <summary>
        /// Kept as an int so Interlocked.Exchange can guard Dispose; 1 means disposed.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Set only after a successful load, and it decides whether Dispose calls
        /// McpServerLoader.Shutdown.
        /// </summary>
        private bool startedServer;

        /// <summary>
        /// Raised when the extension logs a message.
        /// </summary>
        public event Action<ILogMessage> MessageLogged;

        /// <summary>
        /// Unique Id of the Extension
        /// </summary>
        public string UniqueId => "3F2A6B41-9C0E-4D5B-8A17-2E6D4C81B9F3";

        /// <summary>
        /// Name of the Extension
        /// </summary>
        public string Name => "Dynamo MCP CLI Extension";

        /// <summary>
        /// Triggered on startup.
        /// </summary>
        /// <param name="startupParams">Exposing access to internal Dynamo properties</param>
        public void Startup(StartupParams startupParams)
        {
            dynamoVersion = startupParams.DynamoVersion;

            if (!IsSupportedDynamoVersion)
            {
                OnMessageLogged("Dynamo MCP Extension is incompatible with this version of Dynamo. You need Dynamo Version 4.0.0 or higher to connect to the MCP Server", true);
                return;
            }
        }

        /// <summary>
        /// Checks whether the Extension is supported by the Dynamo Version
        /// </summary>
        private bool IsSupportedDynamoVersion => dynamoVersion >= new Version(4, 0, 0);

        /// <summary>
        /// Implementing extension ready method to load MCPServer assembly at runtime
        /// </summary>
        /// <param name="rp"></param>
        public void Ready(ReadyParams rp)
        {
            try
            {
                // Only CLI hosts are handled here; normal Dynamo is left to the view extension.
                var dynamoModelField = rp.GetType().GetField("dynamoModel",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Reads a non-public field of ReadyParams by name. If that field is renamed or its
                // type changes, this yields null and startup stops with an error instead of
                // throwing.
                var dynamoModel = dynamoModelField?.GetValue(rp) as DynamoModel;

                if (dynamoModel == null)
                {
                    OnMessageLogged("Could not resolve DynamoModel from ReadyParams. Cannot initialize MCP Server.", true);
                    return;
                }

                // Desktop sessions are left to McpViewExtension. Returning quietly keeps a normal
                // launch from logging anything.
                if (!dynamoModel.CLIMode)
                {
                    return;
                }

                // Skipping for lack of the switch is expected, so it is logged as info, not as an
                // error.
                if (!McpStartupPolicy.IsEnabledForCliHost(out var reason))
                {
                    OnMessageLogged($"MCP server not started: {reason}", false);
                    return;
                }

                // Startup only logs a version mismatch and does not stop Ready from running, so
                // the check is repeated here. It stays silent because Startup has already logged
                // it.
                if (!IsSupportedDynamoVersion)
                {
                    return;
                }

                // Type.GetType with a partial assembly name returns null rather than throwing when
                // PresentationFramework can't be resolved.
                if (!IsWpfRuntimeAvailable())
                {
                    OnMessageLogged("MCP server not started: this host does not provide the Microsoft.WindowsDesktop.App runtime, which DynamoPlayer requires. Use DynamoWPFCLI for headless MCP sessions.", false);
                    return;
                }

                // CLI mode has no view model, so null goes in the object slot.
                var result = McpServerLoader.LoadAndInitialize(rp.CommandExecutive, dynamoModel, dynamoVersion, null);
                if (result.Success)
                {
                    startedServer = true;
                    OnMessageLogged(result.Message, false);
                }
                else
                {
                    // Turning the failure into an exception routes it through the catch, which
                    // logs it as an error and rethrows to the host. startedServer stays false, so
                    // Dispose skips shutdown.
                    throw new InvalidOperationException(result.Message);
                }
            }
            catch (Exception ex)
            {
                OnMessageLogged($"Error initializing MCP Server: {ex.Message}", true);
                // Rethrown after logging, so the host still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Checks WPF runtime availability without introducing a library dependency on the MCP adapter.
        /// </summary>
        /// <returns>True when the WPF runtime is available.</returns>
        private static bool IsWpfRuntimeAvailable() =>
            Type.GetType("System.Windows.Application, PresentationFramework") is not null;

        /// <summary>
        /// The shutdown method will be called when Dynamo is shut down.
        /// </summary>
        public void Shutdown()
        {
            Dispose();
        }

        /// <summary>
        /// Implementation of IDisposable
        /// </summary>
        public void Dispose()
        {
            // Shutdown and Dispose both land here. The exchange lets only the first call proceed,
            // even from different threads, and it marks the instance disposed even when no server
            // was started.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // The loader's state is static and shared with McpViewExtension, so only the instance
            // that started the server shuts it down.
            if (!startedServer)
            {
                return;
            }

            var result = McpServerLoader.Shutdown();
            OnMessageLogged(result);
        }

        /// <summary>
        /// Triggered event handler for logging message.
        /// <param name="msg">Log Message to be surfaced</param>
        /// <param name="isError">Indication if the message should be shown as error or info</param>
        /// </summary>
        private void OnMessageLogged(string msg, bool isError = false)
        {
            // Null and empty messages are dropped, so callers can pass a status through without
            // checking it.
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            // Copying the delegate first means a handler removed between the check and the call
            // can't cause a null invoke.
            var handler = MessageLogged;
            if (handler != null)
            {
                var logMessage = isError
                    ? LogMessage.Error("MCP: " + msg)
                    : LogMessage.Info("MCP: " + msg);
                handler.Invoke(logMessage);
            }
        }
    }

    /// <summary>
    /// Custom AssemblyLoadContext that can load MCPServer and its dependencies from the .extra folder.
    /// This allows MCPServer to be loaded at runtime as a UI/WPF layer rather than forcing it to be compiled
    /// against dynamo_core, eliminating version coupling.
    /// </summary>
    public class McpServerAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;

        /// <summary>
        /// Initializes a new MCPServerAssemblyLoadContext that loads MCPServer and its dependencies from the specified path.
        /// </summary>
        /// <param name="mcpServerPath">Full path to the MCPServer.dll to load.</param>
        public McpServerAssemblyLoadContext(string mcpServerPath) : base("McpServerContext", isCollectible: true)
        {
            // The resolver reads the deps.json that sits next to MCPServer.dll to map dependency
            // names to paths.
            resolver = new AssemblyDependencyResolver(mcpServerPath);
        }

        /// <summary>
        /// Resolves assembly dependencies by using the AssemblyDependencyResolver to find paths to all dependencies
        /// (both production and NuGet) in their own subdirectories within .extra.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to load.</param>
        /// <returns>The loaded assembly, or null if the assembly could not be resolved.</returns>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            // Use resolver to find the path to the dependency
            // AssemblyDependencyResolver automatically handles both production dependencies
            // and NuGet paket dependencies from subdirectories
            string resolvedPath = resolver.ResolveAssemblyToPath(assemblyName);
            if (resolvedPath != null)
            {
                // Assemblies that aren't listed fall back to the default context, so types such as
                // DynamoModel and ICommandExecutive are the same types the host passes in. A
                // second copy loaded here would be a distinct type, and the Initialize lookup by
                // parameter types would not match.
                return LoadFromAssemblyPath(resolvedPath);
            }

            // If not found in the deps.json, return null to let the host context handle it
            return null;
        }
    }

    /// <summary>
    /// Manages the loading, instantiation, and lifecycle of MCPServer.
    /// </summary>
    public static class McpServerLoader
    {
        /// <summary>
        /// Static, so both extensions share one context and one server host in a process.
        /// </summary>
        private static McpServerAssemblyLoadContext loadContext;
        private static Assembly mcpServerAssembly;
        private static Type mcpServerHostType;

        /// <summary>
        /// Loads MCPServer from the .extra folder and starts it.
        /// </summary>
        /// <param name="commandExecutive">The CommandExecutive to pass to MCPServer</param>
        /// <param name="dynamoModel">The DynamoModel to pass to MCPServer</param>
        /// <param name="dynamoVersion">The Dynamo version for version gating</param>
        /// <param name="dynamoViewModel">Optional DynamoViewModel for GUI mode; null in CLI mode.</param>
        /// <returns>Tuple indicating success and a message</returns>
        public static (bool Success, string Message) LoadAndInitialize(
            ICommandExecutive commandExecutive,
            DynamoModel dynamoModel,
            Version dynamoVersion,
            object dynamoViewModel)
        {
            try
            {
                // Loading happens once per process. Later calls reuse the context and the type,
                // including a null type, so a missing McpServerHost keeps failing below without a
                // reload.
                if (loadContext == null)
                {
                    // Get the path to MCPServer.dll in the mcp_server folder (which is in the same directory as ExtensionTool.dll)
                    string extensionToolDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Resolved relative to this assembly's own folder, not the working directory.
                    string mcpServerPath = Path.Combine(extensionToolDir, "mcp_server", "MCPServer.dll");

                    if (!File.Exists(mcpServerPath))
                    {
                        // Returns before the context is created, so a later call can retry once
                        // the file exists.
                        return (false, $"MCPServer.dll not found at: {mcpServerPath}");
                    }

                    // Create custom load context and load MCPServer
                    loadContext = new McpServerAssemblyLoadContext(mcpServerPath);
                    mcpServerAssembly = loadContext.LoadFromAssemblyPath(mcpServerPath);

                    // Get the McpServerHost type from the loaded assembly
                    mcpServerHostType = mcpServerAssembly.GetType("Dynamo.MCP.Server.McpServerHost");
                }

                if (mcpServerHostType == null)
                {
                    return (false, "McpServerHost type not found in MCPServer assembly");
                }

                // Call the static Initialize method
                var initializeMethod = mcpServerHostType.GetMethod(
                    "Initialize",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(ICommandExecutive), typeof(DynamoModel), typeof(Version), typeof(object) },
                    null);

                if (initializeMethod == null)
                {
                    return (false, "Initialize method not found in McpServerHost");
                }

                var result = initializeMethod.Invoke(null, new object[] { commandExecutive, dynamoModel, dynamoVersion, dynamoViewModel });
                
                // Only a ValueTuple<bool, string> counts. Element names don't matter at runtime,
                // but any other return type is reported as a failure.
                if (result is ValueTuple<bool, string> tuple)
                {
                    return tuple;
                }

                return (false, "Initialize method returned unexpected result");
            }
            catch (Exception ex)
            {
                // Since McpServerHost.Initialize is resolved through reflection, the useful
                // exception is normally wrapped. Surface that inner exception to DPM/Dynamo.
                var inner = ex is TargetInvocationException tie ? tie.InnerException ?? ex : ex;
                return (false, $"Failed to load and initialize MCPServer: {inner.Message}");
            }
        }

        /// <summary>
        /// Shuts down MCPServer if it was loaded.
        /// </summary>
        /// <returns>Status message</returns>
        public static string Shutdown()
        {
            // No-op when no context was ever loaded, for example when MCPServer.dll was missing.
            if (mcpServerHostType == null)
            {
                return "MCP Server was not loaded by the extension; nothing to shut down";
            }

            try
            {
                // Access the static Shutdown method from the loaded type
                var shutdownMethod = mcpServerHostType.GetMethod(
                    "Shutdown",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                
                if (shutdownMethod == null)
                {
                    return "Shutdown method not found in McpServerHost";
                }

                var result = shutdownMethod.Invoke(null, null);
                // A null or non-string return is still treated as a completed shutdown.
                return result as string ?? "MCP Server shutdown completed";
            }
            catch (Exception ex)
            {
                // Reflection wraps errors from the server's Shutdown, so the inner message is the
                // one shown.
                var inner = ex is TargetInvocationException tie ? tie.InnerException ?? ex : ex;
                return $"Failed to shut down MCPServer: {inner.Message}";
            }
        }
    }

    /// <summary>
    /// Host-side guard that keeps MCP startup explicit and avoids accidental startup in normal Dynamo.
    /// </summary>
    internal static class McpStartupPolicy
    {
        /// <summary>
        /// Must appear as a whole argument and is compared case-insensitively, so a form such as
        /// "--dynamo-mcp-enable=true" does not enable startup.
        /// </summary>
        internal const string EnableArgument = "--dynamo-mcp-enable";

        /// <summary>
        /// Determines whether the current host was explicitly asked to start the MCP server.
        /// </summary>
        /// <param name="reason">Human-readable reason when startup is skipped.</param>
        /// <returns>True when process arguments contain the explicit enable switch; otherwise false.</returns>
        internal static bool IsEnabledForCliHost(out string reason) =>
            IsEnabledForCliHost(Environment.GetCommandLineArgs(), out reason);

        /// <summary>
        /// Checks the given arguments for the explicit enable switch.
        /// </summary>
        internal static bool IsEnabledForCliHost(IReadOnlyList<string> args, out string reason)
        {
            // A null list or null entries count as not enabled rather than failing.
            if (args is not null)
            {
                foreach (var argument in args)
                {
                    if (argument is not null
                        && argument.Equals(EnableArgument, StringComparison.OrdinalIgnoreCase))
                    {
                        // Empty on success. OnMessageLogged drops empty messages, so nothing would
                        // be logged from it.
                        reason = string.Empty;
                        return true;
                    }
                }
            }

            reason = $"a CLI host starts the MCP server only when launched with {EnableArgument}.";
            return false;
        }
    }

    /// <summary>
    /// Starts the MCP server when Dynamo runs with its user interface.
    /// </summary>
    public class McpViewExtension : Dynamo.Wpf.Extensions.IViewExtension, IDisposable, ILogSource
    {
        private Version dynamoVersion;
        private int disposed;
        private bool startedServer;

        /// <summary>
        /// Raised when the extension logs a message.
        /// </summary>
        public event Action<ILogMessage> MessageLogged;

        /// <summary>
        /// Unique Id of the Extension
        /// </summary>
        public string UniqueId => "FAB268A8-6C83-4389-8AB8-F9AE92D6091E";

        /// <summary>
        /// Name of the Extension
        /// </summary>
        public string Name => "Dynamo MCP View Extension";

        /// <summary>
        /// Triggered on startup.
        /// </summary>
        /// <param name="viewStartupParams">Exposing access to internal Dynamo properties</param>
        public void Startup(Dynamo.Wpf.Extensions.ViewStartupParams viewStartupParams)
        {
            dynamoVersion = viewStartupParams.DynamoVersion;

            if (dynamoVersion < new Version(4, 0, 0))
            {
                OnMessageLogged("Dynamo MCP View Extension is incompatible with this version of Dynamo. You need Dynamo Version 4.0.0 or higher to connect to the MCP Server", true);
                return;
            }
        }

        /// <summary>
        /// Loads MCPServer and initialises the MCP Server when Dynamo is ready.
        /// </summary>
        /// <param name="viewLoadedParams">Parameters supplying the DynamoViewModel and related services.</param>
        public void Loaded(Dynamo.Wpf.Extensions.ViewLoadedParams viewLoadedParams)
        {
            try
            {
                // Uses dynamic binding through Microsoft.CSharp to reach DynamoWindow. If the
                // member is missing, the binder throws, and the catch below logs the error and
                // rethrows.
                var dynamoViewModel = ((dynamic)viewLoadedParams).DynamoWindow?.DataContext as Dynamo.ViewModels.DynamoViewModel;
                if (dynamoViewModel == null)
                {
                    OnMessageLogged("Dynamo Model is null. Cannot initialize MCP Server.", true);
                    return;
                }

                var dynamoModel = dynamoViewModel.Model;
                // CLI sessions are left to McpExtension.
                if (dynamoModel.CLIMode)
                {
                    return;
                }

                // As in McpExtension.Ready: Startup has already logged a version below 4.0.0.
                if (dynamoVersion < new Version(4, 0, 0))
                {
                    return;
                }

                var result = McpServerLoader.LoadAndInitialize(viewLoadedParams.CommandExecutive, dynamoModel, dynamoVersion, dynamoViewModel);
                if (result.Success)
                {
                    startedServer = true;
                    OnMessageLogged(result.Message, false);
                }
                else
                {
                    // Same as in McpExtension: a failed load is logged in the catch and rethrown,
                    // and startedServer stays false.
                    throw new Exception(result.Message);
                }
            }
            catch (Exception ex)
            {
                OnMessageLogged($"Error initializing MCP Server: {ex.Message}", true);
                throw;
            }
        }

        /// <summary>
        /// The shutdown method will be called when Dynamo is shut down.
        /// </summary>
        public void Shutdown()
        {
            Dispose();
        }

        /// <summary>
        /// Implementation of IDisposable
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            if (!startedServer)
            {
                return;
            }

            var result = McpServerLoader.Shutdown();
            OnMessageLogged(result);
        }

        /// <summary>
        /// Triggered event handler for logging message.
        /// <param name="msg">Log Message to be surfaced</param>
        /// <param name="isError">Indication if the message should be shown as error or info</param>
        /// </summary>
        private void OnMessageLogged(string msg, bool isError = false)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            if (MessageLogged != null)
            {
                var logMessage = isError
                    ? LogMessage.Error("MCP: " + msg)
                    : LogMessage.Info("MCP: " + msg);
                MessageLogged?.Invoke(logMessage);
            }
        }
    }
}
