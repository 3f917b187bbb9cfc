/*
 * Formats an error entry as a dashed separator line followed by tab-indented date, message, caller
 * and optional parameter lines, then appends it to a log file in the folder named by the ErrorPath
 * app setting. Both Write overloads build this text and pass it to SaveErrorFile, which reports
 * success as a bool instead of throwing on I/O errors.
 */
using System.Configuration;
using System.Text;
using System.IO;
using System;

namespace OBBEVEX.Internal.MVC.Common
{
    public class ErrorLog
    {
        static public bool Write(System.String ExceptionMessage, System.String Module, System.String Parameters)
        {
            // GetValue throws when ErrorPath is missing from appSettings, so that key must be
            // configured before any error can be logged.
            AppSettingsReader r = new AppSettingsReader();
            string logFilePath = System.Convert.ToString(r.GetValue("ErrorPath", typeof(string)));
            string NewLine = Environment.NewLine;

            StringBuilder sbMessage = new StringBuilder();
            sbMessage.Append("---------------------------------------------------------------------------------------" + NewLine);
            sbMessage.Append("\t Date: " + DateTime.Now + NewLine);
            sbMessage.Append("\tMessage: " + ExceptionMessage + NewLine);
            sbMessage.Append("\tCalled from: " + Module + NewLine);
            sbMessage.Append("\t Data Values: " + Parameters + NewLine);

            string Details = sbMessage.ToString();
            // Append is passed as true, so each entry is added after the earlier ones in the same
            // file.
            return SaveErrorFile(logFilePath + "\\ProviderComplaintsInternalMVC.log", ref Details, true);
        }
        /// <summary>
        /// Writes the same entry as the three-argument overload but without the Data Values line;
        /// Module defaults to an empty string, which leaves the Called from line blank.
        /// </summary>
        static public bool Write(System.String ExceptionMessage, System.String Module = "")
        {
            AppSettingsReader r = new AppSettingsReader();
            string logFilePath = System.Convert.ToString(r.GetValue("ErrorPath", typeof(string)));
            string NewLine = Environment.NewLine;

            StringBuilder sbMessage = new StringBuilder();
            sbMessage.Append("---------------------------------------------------------------------------------------" + NewLine);
            sbMessage.Append("\t Date: " + DateTime.Now + NewLine);
            sbMessage.Append("\tMessage: " + ExceptionMessage + NewLine);
            sbMessage.Append("\tCalled from: " + Module + NewLine);

            string Details = sbMessage.ToString();
            return SaveErrorFile(logFilePath + "\\ProviderComplaintsInternalMVC.log", ref Details, true);
        }
        static public bool SaveErrorFile(string FilePath, ref string FileContent, bool Append = false)
        {
            AppSettingsReader r = new AppSettingsReader();
            string AttachedFileErrorDir = System.Convert.ToString(r.GetValue("ErrorPath", typeof(string)));
            StreamWriter sWriter = null;
            try
            {
                sWriter = new StreamWriter(FilePath, Append);
                sWriter.Write(FileContent);
                return true;
            }
            catch (IOException)
            {
                // Only an IOException becomes false; other failures, such as access being denied,
                // propagate to the caller.
                return false;
            }
            finally
            {
                // Closing in finally flushes the text even though the try block has already
                // returned true.
                if (sWriter != null)
                    sWriter.Close();
            }
        }
    }
}
