using System;

namespace Branelor.WebUpdate
{
    /// <summary>
    /// Settings of an update check: the product asked for, the update server and how the user is asked.
    /// </summary>
    public class WebUpdateSettings
    {
        /// <summary>
        /// Environment variable that holds the address of the update server.
        /// </summary>
        public const string ServerAddressVariable = "BRANELOR_WEBUPDATE_SERVER";

        public enum enDialogStyle
        {
            /// <summary>no dialog, check only</summary>
            NONE,
            /// <summary>modal dialog that lets the user choose to download the update</summary>
            ModalWithChoiceMinimizeToTray
        }

        public WebUpdateSettings(string product)
        {
            Product = product;
            ServerAddress = Environment.GetEnvironmentVariable(ServerAddressVariable) ?? "http://127.0.0.1:8080/";
        }

        /// <summary>
        /// The product name the server is asked for.
        /// </summary>
        public string Product { get; private set; }

        /// <summary>
        /// Base address of the update server (default: the environment variable BRANELOR_WEBUPDATE_SERVER, else 127.0.0.1:8080).
        /// </summary>
        public string ServerAddress { get; set; }

        public enDialogStyle DialogStyle { get; set; }
    }
}
