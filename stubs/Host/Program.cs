// Stand-in for the host application: loads the extensions through the definition files beside it,
// plays one desktop or command-line session and prints what they log.
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dynamo.Host
{
    /// <summary>
    /// The host's command executive, handed to the extensions.
    /// </summary>
    internal class CommandExecutive : ICommandExecutive
    {
    }

    internal static class Program
    {
        /// <summary>
        /// Plays a desktop session, or a command-line one with --cli, as version 4.0.0 unless
        /// --host-version names another.
        /// </summary>
        private static void Main(string[] args)
        {
            var cli = args.Contains("--cli");
            var versionAt = Array.IndexOf(args, "--host-version") + 1;
            var version = versionAt > 0 && versionAt < args.Length ? Version.Parse(args[versionAt]) : new Version(4, 0, 0);

            var extensions = Load<IExtension>("*_ExtensionDefinition.xml");
            var viewExtensions = cli ? new IViewExtension[0] : Load<IViewExtension>("*_ViewExtensionDefinition.xml");
            var model = new DynamoModel(cli);
            var commandExecutive = new CommandExecutive();
            Console.WriteLine($"{(cli ? "Command-line" : "Desktop")} session, version {version}");

            foreach (var extension in extensions)
            {
                Run(() => extension.Startup(new StartupParams(version)));
            }
            foreach (var extension in extensions)
            {
                Run(() => extension.Ready(new ReadyParams(model, commandExecutive)));
            }
            var window = new DynamoWindow(new DynamoViewModel(model));
            foreach (var viewExtension in viewExtensions)
            {
                Run(() => viewExtension.Startup(new ViewStartupParams(version)));
                Run(() => viewExtension.Loaded(new ViewLoadedParams(commandExecutive, window)));
            }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            foreach (var extension in extensions)
            {
                Run(extension.Shutdown);
            }
            foreach (var viewExtension in viewExtensions)
            {
                Run(viewExtension.Shutdown);
            }
        }

        /// <summary>
        /// Creates the type that each definition file beside the host names, from the assembly
        /// that it names relative to itself, and prints what the extension logs.
        /// </summary>
        private static T[] Load<T>(string pattern) =>
            Directory.GetFiles(AppContext.BaseDirectory, pattern).Select(file =>
            {
                var definition = XElement.Load(file);
                var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(file), definition.Element("AssemblyPath").Value));
                var extension = (T)Activator.CreateInstance(assembly.GetType(definition.Element("TypeName").Value, throwOnError: true));
                if (extension is ILogSource source)
                {
                    source.MessageLogged += message =>
                        Console.WriteLine($"[{(message.IsError ? "error" : "info")}] {message.Message}");
                }
                return extension;
            }).ToArray();

        /// <summary>
        /// Prints an exception that an extension throws, and goes on.
        /// </summary>
        private static void Run(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[exception] {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
