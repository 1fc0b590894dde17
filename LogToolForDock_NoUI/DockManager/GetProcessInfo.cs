/*
 * Runs an external tool hidden with its standard output captured, waits for it to end, and returns
 * its output, nothing, or its exit code according to the caller label in proceessFunction.
 */
using System;
using System.Diagnostics;

namespace DockManager
{
    public class GetProcessInfo
    {
         /// <summary>
         /// For "GenerateDockDevice()" the output comes back as lines each ending in "\n". For
         /// "ExtractFWPackage()" the result is empty. Any other label returns the exit code as
         /// text, for example "0".
         /// </summary>
         public static string ProccessFirmware(string localPath, string arguments, int waitingTime, string proceessFunction)
        {
            string returnValue = String.Empty;
            Process process = new Process();  //new process instance
            ProcessStartInfo start = new ProcessStartInfo(); //start information of the process
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.CreateNoWindow = true;
            start.FileName = localPath;
            start.WorkingDirectory = System.IO.Path.GetDirectoryName(localPath); //changes working directory to the localpath being passed into this method
            start.Arguments = arguments;
            process.StartInfo = start;
           
            process.StartInfo.Verb = "runas";
            process.Start();
            try
            {
                // Throws for a process without a graphical message loop, such as a console tool;
                // the exception is ignored so the call continues.
                process.WaitForInputIdle();
            }
            catch (Exception) { }
            
            System.IO.StringReader output = new System.IO.StringReader(process.StandardOutput.ReadToEnd()); //read before waiting, so a full pipe does not block the process
            process.WaitForExit();

            if (proceessFunction == "GenerateDockDevice()")
            {
                while (output.Peek() != -1)
                {
                    string line = output.ReadLine();
                    returnValue += line + "\n";
                }
            }
            else if (proceessFunction != "ExtractFWPackage()")
            {
                returnValue = process.ExitCode.ToString();
            }
            process.Close();
            return returnValue;
        }

    }
}
