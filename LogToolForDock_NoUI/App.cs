/*
 * Provides process-wide helpers through static members: a log4net logger fetched on first use,
 * folder paths resolved against the application base directory, a settable dock type, a runner for
 * external command-line tools and an XML loader. The path properties compute and cache their value
 * on first read, and reading TempPath or OutputPath can create that folder on disk. Both helper
 * methods log failures through the shared logger and report them through their return value
 * instead of throwing.
 */
using log4net;
using System;
using System.IO;
using System.Management;
using System.Xml;

namespace LogToolForDock_NoUI
{    
    class App
    {
        /// <summary>
        /// Filled from log4net by name on the first read of log; later reads return the same
        /// instance.
        /// </summary>
        private static ILog _log = null;
        public static ILog log
        {
            get
            {
                if (_log == null)
                {
                    _log = LogManager.GetLogger("LogToolForDock_NoUI");
                }
                return _log;
            }
        }

        private static string exePath = "";
        public static string ExePath
        {
            get
            {
                // The empty-string default marks the value as not yet resolved, so the base
                // directory is looked up once.
                if (string.IsNullOrEmpty(exePath))
                {
                    exePath = AppDomain.CurrentDomain.BaseDirectory;
                }
                return exePath;
            }
        }

        private static string tempPath = "";
        public static string TempPath
        {
            get
            {
                // A value given through the setter is kept as is, and only an empty value falls
                // back to the temp folder under ExePath. The existence check runs on every read,
                // so a deleted folder is recreated.
                if (string.IsNullOrEmpty(tempPath))
                {
                    tempPath = Path.Combine(ExePath, "temp");
                }
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                return tempPath;
            }
            set
            {
                tempPath = value;
            }
        }

        private static string outputPath = "";
        public static string OutputPath
        {
            get
            {
                // The folder is created only while the path is first built; once the path is
                // cached, later reads skip the existence check.
                if (string.IsNullOrEmpty(outputPath))
                {
                    outputPath = Path.Combine(ExePath, "output");
                    if (!Directory.Exists(outputPath))
                    {
                        Directory.CreateDirectory(outputPath);
                    }
                }
                return outputPath;
            }
        }

        private static string dockType = "";
        public static string DockType
        {
            get
            {
                return dockType;
            }
            set
            {
                dockType = value;
            }
        }       

        /// <summary>
        /// Returns true when the tool starts and its exit code can be read and logged, whatever
        /// that code is; any exception is logged and gives false. When redirectOutputFile is given,
        /// the tool's standard output is saved to that file.
        /// </summary>
        public static bool CallCommandLineTool(string toolPath, string arguments = "", string workingDir = "", string redirectOutputFile = "")
        {
            bool output = true;
            try
            {
                using (System.Diagnostics.Process prc = new System.Diagnostics.Process())
                {
                    prc.StartInfo.UseShellExecute = false;
                    prc.StartInfo.FileName = toolPath;
                    if (!string.IsNullOrEmpty(arguments))
                    {
                        prc.StartInfo.Arguments = arguments;
                    }
                    if (!string.IsNullOrEmpty(workingDir))
                    {
                        prc.StartInfo.WorkingDirectory = workingDir;
                    }
                    prc.StartInfo.CreateNoWindow = true;
                    if (!string.IsNullOrEmpty(redirectOutputFile))
                    {
                        prc.StartInfo.RedirectStandardOutput = true;
                    }
                    prc.Start();
                    // Output is read while the tool runs, so a full pipe cannot stall it. The wait is
                    // capped at 30 minutes (30×60×1000 = 1,800,000 ms).
                    var stdout = string.IsNullOrEmpty(redirectOutputFile) ? null : prc.StandardOutput.ReadToEndAsync();
                    prc.WaitForExit(30 * 60 * 1000);
                    if (!string.IsNullOrEmpty(redirectOutputFile))
                    {
                        File.WriteAllText(redirectOutputFile, stdout.Result);
                    }
                    App.log.Info($"{Path.GetFileName(toolPath)} exit, exit code is {prc.ExitCode}.");
                }
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message);
                output = false;
            }
            return output;
        }
        /// <summary>
        /// Returns null after logging when the file is missing, unreadable or not well-formed XML,
        /// so callers must check the result.
        /// </summary>
        public static XmlDocument LoadXMLFile(string path)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(path);
                return xmldoc;
            }
            catch (Exception ex)
            {
                App.log.Error(ex.Message);
                return null;
            }
        }
    }
}
