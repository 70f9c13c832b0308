/*
 * Forwards messages from the native library's logger into the C# Logger. ConnectToNativeLogger
 * registers one static delegate for the info, warning and error levels. The native side then calls
 * OnNativeLogCallback, which filters by Logger.ShowLogType and Logger.IgnoreNative and writes with
 * a "NAT: " prefix. DisconnectFromNativeLogger registers null for the same three levels.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;

namespace Alsaren.ProcessUnits.DisplayLib
{
    #region Interop定義
    public class NativeLogProxy
    {
        /// <summary>
        /// The level travels as a 4-byte integer and the delegate as a native function pointer.
        /// </summary>
        [DllImport("libAlsaren_VCL_Native.so", CharSet = CharSet.Ansi)]
        public static extern void LogAddCallback([MarshalAs(UnmanagedType.I4)] NativeLogLevel level, LogCallback func);
    }
    #endregion

    /// <summary>
    /// AndroidのネイティブLogを管理する。
    /// </summary>
    public class AndroidNativeLogManager
    {
        /// <summary>
        /// Held in a static field so the delegate stays reachable while native code keeps its
        /// pointer; a delegate referenced only by a temporary could be collected and leave the
        /// native side calling freed memory.
        /// </summary>
        private static LogCallback _logCallback;
        /// <summary>
        /// ネイティブサイドのロガーにc#ロガーを接続する。
        /// </summary>
        public static void ConnectToNativeLogger()
        {
            // コールバック変数の作成
            _logCallback = new LogCallback(OnNativeLogCallback);

            // Logger::AddCallbackを呼び出す。
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelInfo, _logCallback);
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelWarn, _logCallback);
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelError, _logCallback);
        }

        /// <summary>
        /// ネイティブサイドのロガーのログの発生にフックするコールバック
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        private static void OnNativeLogCallback(NativeLogLevel level, string message)
        {
            var showLogType = Logger.ShowLogType;
            // LogType.None drops every native message, errors included.
            if (showLogType == LogType.None)
            {
                return;
            }

            // Errors are written even when IgnoreNative is set; Trim('\n') strips leading and
            // trailing newlines, so "fail\n" is logged as "NAT: fail".
            if (level == NativeLogLevel.LogLevelError)
            {
                Logger.WriteNativeLogIf(TraceLevel.Error, "NAT: {0}", new[] { message.Trim('\n') }, false);
                return;
            }

            if (Logger.IgnoreNative)
            {
                return;
            }

            if (level == NativeLogLevel.LogLevelWarn)
            {
                Logger.WriteNativeLogIf(TraceLevel.Warning, "NAT: {0}", new[] { message.Trim('\n') }, false);
            }
            else if (level == NativeLogLevel.LogLevelInfo)
            {
                // Info messages are written with TraceLevel.Off; levels other than the three
                // registered ones write nothing.
                Logger.WriteNativeLogIf(TraceLevel.Off, "NAT: {0}", new[] { message.Trim('\n') }, false);
            }
        }

        /// <summary>
        /// Passing null for each level replaces _logCallback with a null callback on the native
        /// side.
        /// </summary>
        public static void DisconnectFromNativeLogger()
        {
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelInfo, null);
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelWarn, null);
            NativeLogProxy.LogAddCallback(NativeLogLevel.LogLevelError, null);
        }
    }
}
