using System;
using System.Collections.Generic;

namespace CLSCLientLibrary.Interface
{
    /// <summary>
    /// Client for the remote logging service. Each operation comes in an async and a sync form,
    /// with or without a scenario.
    /// </summary>
    public interface ICloudLoggingService
    {
        /// <summary>
        /// Endpoint the messages are posted to.
        /// </summary>
        Uri CurrentCloudLoggingServiceUrl { get; }
        /// <summary>
        /// Path of the configuration file the client reads its settings from.
        /// </summary>
        String ConfigurationFilepath { get; }

        /// <summary>
        /// Configures CloudLoggingService with a scenario and tracking prefix id, sends message and basicLogData/additionalLogData asynchronously.
        /// </summary>
        /// <param name="scenario">The CLS-configured scenario to tie back to (i.e. TestDriveRequest)</param>
        /// <param name="message">The message to log (i.e. "Button Clicked")</param>
        /// <param name="type">The type of message (the severity) - <see cref="MessageType"/></param>
        /// <param name="basicLogData">The dictionary of basic custom attributes to log</param>
        /// <param name="additionalLogData" >The dictionary of domain-specific custom attributes to log</param>
        /// <param name="callBack">optional; will be invoked when response is received</param>
        void LogAsync(String scenario, String message, MessageType type, IDictionary<string, string> basicLogData, IDictionary<string, string> additionalLogData, Action<CLSResponse> callBack);

        /// <summary>
        /// Configures CloudLoggingService with a tracking prefix id, sends message and basicLogData/additionalLogData asynchronously.
        /// </summary>
        /// <param name="message">The message to log (i.e. "Button Clicked")</param>
        /// <param name="type">The type of message (the severity)</param>
        /// <param name="basicLogData">The dictionary of basic custom attributes to log</param>
        /// <param name="additionalLogData" >The dictionary of domain-specific custom attributes to log</param>
        /// <param name="callBack">optional; will be invoked when response is received</param>
        void LogAsync(String message, MessageType type, IDictionary<string, string> basicLogData, IDictionary<string, string> additionalLogData, Action<CLSResponse> callBack);

        /// <summary>
        /// Configures CloudLoggingService with a scenario and tracking prefix id, sends message and basicLogData/additionalLogData synchronously.
        /// </summary>
        /// <param name="scenario">The CLS-configured scenario to tie back to (i.e. TestDriveRequest)</param>
        /// <param name="message">The message to log (i.e. "Button Clicked")</param>
        /// <param name="type">The type of message (the severity) - <see cref="MessageType"/></param>
        /// <param name="basicLogData">The dictionary of basic custom attributes to log</param>
        /// <param name="additionalLogData" >The dictionary of domain-specific custom attributes to log</param>
        /// <returns>CLSResponse with CLSResult Status.Succeeded or Status.Failed</returns>
        CLSResponse LogSync(String scenario, String message, MessageType type, IDictionary<string, string> basicLogData, IDictionary<string, string> additionalLogData);

        /// <summary>
        /// Configures CloudLoggingService with a tracking prefix id, sends message and basicLogData/additionalLogData synchronously.
        /// </summary>
        /// <param name="message">The message to log (i.e. "Button Clicked")</param>
        /// <param name="type">The type of message (the severity)</param>
        /// <param name="basicLogData">The dictionary of basic custom attributes to log</param>
        /// <param name="additionalLogData" >The dictionary of domain-specific custom attributes to log</param>
        /// <returns>CLSResponse with CLSResult Status.Succeeded or Status.Failed</returns>
        CLSResponse LogSync(String message, MessageType type, IDictionary<string, string> basicLogData, IDictionary<string, string> additionalLogData);
    }
}
