#region
using System;
using System.Runtime.InteropServices;
using UnityEngine;

#endregion

namespace TPLib
{
    /// <summary>
    /// Debug信息类
    /// </summary>
    public static class TPDebug
    {
#if UNITY_WEBGL
        [DllImport("__Internal")]
        private static extern void WebLog(string str);

        [DllImport("__Internal")]
        private static extern void WebLogWarning(string str);

        [DllImport("__Internal")]
        private static extern void WebLogError(string str);
#endif
        #region Messages
        private static void AddContextInfoToMessage(ref string message,UnityEngine.Object context)
        {
            message = "[" + context.name + " (" + context.GetType().Name + ")] > " + message;
        }
        #endregion
        #region Debug.Log
        public static void Log(object message, UnityEngine.Object context = null)
        {
            var message2 = message.ToString();
            if (context != null) AddContextInfoToMessage(ref message2, context);
            if (context != null)
                Debug.Log(message2,context);
            else
            {
                Debug.Log(message2);
            }
            OnLogForwarding(LogType.Log, message2);

        }

        public static void LogWarning(object message, UnityEngine.Object context = null)
        {
            var message2 = message.ToString();
            if (context != null) AddContextInfoToMessage(ref message2, context);
            if (context != null)
                Debug.LogWarning(message2, context);
            else
            {
                Debug.LogWarning(message2);
            }
            OnLogForwarding(LogType.Warning, message2);
        }

        public static void LogError(object message, UnityEngine.Object context = null)
        {
            var message2 = message.ToString();
            if (context != null) AddContextInfoToMessage(ref message2, context);
            if (context != null)
                Debug.LogError(message2, context);
            else
            {
                Debug.LogError(message2);
            }
            OnLogForwarding(LogType.Error, message2);
        }

        public static event Action<LogType, string> LogForwarding;

        private static void OnLogForwarding(LogType logType, string msg)
        {
            if (LogForwarding != null)
            {
                LogForwarding(logType, msg);
            }
        }
        #endregion
    }
}
