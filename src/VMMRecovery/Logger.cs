/*
 * Builds a line from the local time of day, the kind and the message, such as "14:03:27 [Error]
 * text", and passes it to every MessageLogged subscriber. With no subscriber, the line is dropped.
 */
using System;

namespace VMMStateRecoveryAdmin
{
    public static class Logger
    {
        #region Events

        /// <summary>
        /// Raised with each stamped line; the main window appends it to its log.
        /// </summary>
        public static event Action<String> MessageLogged;

        #endregion

        #region Methods

        public static void LogMessage(String message)
        {
            Log("Message", message);
        }

        public static void LogSuccess(String message)
        {
            Log("Success", message);
        }

        public static void LogError(String message)
        {
            Log("Error", message);
        }

        private static void Log(String kind, String message)
        {
            // The delegate is copied before the null check so that a handler removed on another
            // thread between the check and the call cannot cause a null call.
            var messageLogged = MessageLogged;
            if (messageLogged != null)
            {
                messageLogged(String.Format("{0:HH:mm:ss} [{1}] {2}", DateTime.Now, kind, message));
            }
        }
        #endregion
    }
}
