// Stand-in for the host application's API: only the members that src/ExtensionTool.cs uses.
using Dynamo.Extensions;
using Dynamo.Models;
using System;

namespace Dynamo.Extensions
{
    /// <summary>
    /// An extension that the host loads in every session.
    /// </summary>
    public interface IExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(StartupParams startupParams);
        void Ready(ReadyParams readyParams);
        void Shutdown();
    }

    /// <summary>
    /// Runs the host's commands; the session's own implementation is handed to the extensions.
    /// </summary>
    public interface ICommandExecutive
    {
    }

    /// <summary>
    /// What the host hands to IExtension.Startup.
    /// </summary>
    public class StartupParams
    {
        public StartupParams(Version dynamoVersion) => DynamoVersion = dynamoVersion;

        public Version DynamoVersion { get; }
    }

    /// <summary>
    /// What the host hands to IExtension.Ready.
    /// </summary>
    public class ReadyParams
    {
        /// <summary>
        /// The session's model, kept non-public as in the host.
        /// </summary>
        private readonly DynamoModel dynamoModel;

        public ReadyParams(DynamoModel dynamoModel, ICommandExecutive commandExecutive)
        {
            this.dynamoModel = dynamoModel;
            CommandExecutive = commandExecutive;
        }

        public ICommandExecutive CommandExecutive { get; }
    }
}

namespace Dynamo.Logging
{
    /// <summary>
    /// A message that a log source raises.
    /// </summary>
    public interface ILogMessage
    {
        string Message { get; }
        bool IsError { get; }
    }

    /// <summary>
    /// Something whose messages the host shows in its log.
    /// </summary>
    public interface ILogSource
    {
        event Action<ILogMessage> MessageLogged;
    }

    /// <summary>
    /// An info or error message.
    /// </summary>
    public class LogMessage : ILogMessage
    {
        private LogMessage(string message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        public string Message { get; }
        public bool IsError { get; }

        public static LogMessage Info(string message) => new LogMessage(message, false);
        public static LogMessage Error(string message) => new LogMessage(message, true);
    }
}

namespace Dynamo.Models
{
    /// <summary>
    /// The session's model.
    /// </summary>
    public class DynamoModel
    {
        public DynamoModel(bool cliMode) => CLIMode = cliMode;

        /// <summary>
        /// True in a command-line session.
        /// </summary>
        public bool CLIMode { get; }
    }
}

namespace Dynamo.ViewModels
{
    /// <summary>
    /// The view model of a desktop session.
    /// </summary>
    public class DynamoViewModel
    {
        public DynamoViewModel(DynamoModel model) => Model = model;

        public DynamoModel Model { get; }
    }
}

namespace Dynamo.Wpf.Extensions
{
    /// <summary>
    /// An extension that the host loads in desktop sessions only.
    /// </summary>
    public interface IViewExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(ViewStartupParams viewStartupParams);
        void Loaded(ViewLoadedParams viewLoadedParams);
        void Shutdown();
    }

    /// <summary>
    /// The host's main window; no WPF here, only the DataContext that holds the view model.
    /// </summary>
    public class DynamoWindow
    {
        public DynamoWindow(object dataContext) => DataContext = dataContext;

        public object DataContext { get; }
    }

    /// <summary>
    /// What the host hands to IViewExtension.Startup.
    /// </summary>
    public class ViewStartupParams
    {
        public ViewStartupParams(Version dynamoVersion) => DynamoVersion = dynamoVersion;

        public Version DynamoVersion { get; }
    }

    /// <summary>
    /// What the host hands to IViewExtension.Loaded.
    /// </summary>
    public class ViewLoadedParams
    {
        public ViewLoadedParams(ICommandExecutive commandExecutive, DynamoWindow dynamoWindow)
        {
            CommandExecutive = commandExecutive;
            DynamoWindow = dynamoWindow;
        }

        public ICommandExecutive CommandExecutive { get; }
        public DynamoWindow DynamoWindow { get; }
    }
}
