/*
 * Writes timestamped trace lines to a UTF-8 log file. Each entry point builds a list of lines,
 * each prefixed with the local date and time, and passes it to one writer that appends them only
 * when logging is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DigitalSignatureWrapper
{
    public static class CustomLogger
    {
        // Modificar según la plataforma
        private static string logsDirectory = @"d:\LANLENOR\temp\Indratoken\";
        /// <summary>
        /// While false, the writer returns without touching the file system, so callers can trace
        /// freely.
        /// </summary>
        private static bool logsEnabled = false;

        public static void traceSimpleLog(String trace)
        {
            List<String> listTraces = new List<String>();
            listTraces.Add(getTraceDateTime() + trace);
            traceLog(listTraces);
        }

        private static void traceLog(System.Exception ex)
        {
            List<String> listTraces = new List<String>();
            listTraces.Add(getTraceDateTime() + "ex.Data: " + ex.Data);
            listTraces.Add(getTraceDateTime() + "ex.Message: " + ex.Message);
            listTraces.Add(getTraceDateTime() + "ex.StackTrace: " + ex.StackTrace);
            listTraces.Add(getTraceDateTime() + "ex.Source: " + ex.Source);
            listTraces.Add(getTraceDateTime() + "ex.HResult: " + ex.HResult);
            listTraces.Add(getTraceDateTime() + "ex.InnerException: " + ex.InnerException);
            listTraces.Add(getTraceDateTime() + "ex.HelpLink: " + ex.HelpLink);
            // The ToString line repeats the message, stack trace and inner exception in one block.
            listTraces.Add(getTraceDateTime() + "ex.ToString(): " + ex.ToString());

            traceLog(listTraces);
        }

        private static String getTraceDateTime()
        {
            return System.DateTime.Now.ToString() + " : ";
        }

        /// <summary>
        /// Escribe en el registro de trazas
        /// </summary>
        /// <param name="traces">Textos del registro a trazar</param>
        private static void traceLog(List<String> traces)
        {
            if (logsEnabled)
            {
                // GetDirectoryName drops the trailing backslash of logsDirectory, so the separator
                // is added back here. AppendAllLines creates the file if it is missing.
                File.AppendAllLines(Path.GetDirectoryName(logsDirectory) + "\\DigitalSignatureNativeWrapper.log", traces, Encoding.UTF8);
            }
        }
    }
}
