/*
 * Finds the install directory in the registry and runs PowerShell scripts there as child
 * processes, collecting their standard output on a second thread. An instance carries state
 * between calls: scriptRunning controls the reader loop, and scriptOutput keeps growing with every
 * run, which is why the service creates a new instance for each start and stop. The master
 * password reaches a script through an environment variable rather than its command line.
 */
using System;

namespace certman_service
{
    public class CmManager
    {
        /// <summary>
        /// Must be true before the reader thread starts, or updateOutput's loop exits at once
        /// without reading anything.
        /// </summary>
        private bool scriptRunning = false;
        /// <summary>
        /// Never cleared, so a second script run by the same instance appends to the first run's
        /// text.
        /// </summary>
        private String scriptOutput = "";
        public CmManager() 
        {
        }

        /// <summary>
        /// Tries the primary key first and then the alternate key, whose default is the WOW6432Node
        /// path. The value gets a trailing backslash, so "C:\App" becomes "C:\App\", and the
        /// directory must exist. Every error is rethrown with an "Unable to obtain the installation
        /// location" prefix, so inner messages carry that phrase twice.
        /// </summary>
        public String GetInstallLocation()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(certman_service.Properties.CmSettings.Default.RegistryKeyName);
                if(key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(certman_service.Properties.CmSettings.Default.AltRegistryKeyName);
                }

                if (key != null)
                {
                    Object val = key.GetValue(certman_service.Properties.CmSettings.Default.RegistryValueName);
                    // Closed before the checks below, since those can throw and would otherwise
                    // leave the key open.
                    key.Close();
                    if (val != null)
                    {
                        String location = val as String;
                        if (!location.EndsWith("\\"))
                        {
                            location = location + "\\";
                        }
                        if (!System.IO.Directory.Exists(location))
                        {
                            throw new Exception("The installation location that has been registered: " + location + " does not exist on the file system");
                        }
                        return location;
                    }
                    else
                        throw new Exception("Unable to obtain the installation location. The registry key exists but the value for the location was empty. Either the install script has not been run (or failed to set the installation location in the registry) or the account this service is running under does not have permissions to read the registry");
                }
                else
                {
                    throw new Exception("Unable to obtain the installation location. Either the install script has not been run (or failed to set the installation location in the registry) or the account this service is running under does not have permissions to read the registry");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unable to obtain the installation location. Error: " + e.Message);
            }
        }


        /// <summary>
        /// Returns the script's exit code and throws if the script file is missing. The path is
        /// quoted after -File, so spaces in it work, and the execution policy is bypassed for this
        /// one run only.
        /// </summary>
        public int RunPowershellScript(String powerShellScript, String workingDir, String masterPassword)
        {
            System.Diagnostics.Process process = null;
            System.Threading.Thread thread = null;

            try
            {
                if (System.IO.File.Exists(powerShellScript))
                {
                    System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-executionpolicy bypass -File \"" + powerShellScript + "\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true

                    };
                    // A null or empty password adds no variable; otherwise the script reads it
                    // from the cmmasterpassword variable.
                    if(masterPassword != null && masterPassword.Length > 0)
                    { 
                        processStartInfo.EnvironmentVariables.Add("cmmasterpassword", masterPassword);
                    }
                    processStartInfo.WorkingDirectory = workingDir;

                    process = System.Diagnostics.Process.Start(processStartInfo);
                    // stderr is drained and dropped, so a script that writes much to it does not
                    // block on a full pipe.
                    process.BeginErrorReadLine();
                    thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(updateOutput));

                    // Set just before the reader thread starts, so the loop condition is already
                    // true on its first check.
                    scriptRunning = true;
                    thread.Start(process);

                    process.WaitForExit();
                    // The reader drains what the script wrote; a process that the script left
                    // running may hold the output open, so the wait is bounded.
                    thread.Join(5000);
                    scriptRunning = false;

                    // Read here, before the finally block disposes the process.
                    return process.ExitCode;

                }
                else
                {
                    throw new Exception("The script: " + powerShellScript + " does not exist. Either the installation was not run or did not complete succesfully or the file has been moved. The location and name of this script can be altered in the Service settings");
                }
            }
            catch (Exception e)
            {
                // On any error after the start, the child process is killed and awaited; the
                // rethrown exception keeps only the message.
                if (process != null)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                throw new Exception(e.Message);
            }
            finally
            {
                // Clearing the flag makes the reader loop end at its next check; after that the
                // thread and process are torn down, and any error from that cleanup is dropped.
                scriptRunning = false;
                try
                {
                    if (thread != null)
                    {
                        thread.Abort();
                    }
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }




        /// <summary>
        /// Runs on its own thread and appends each non-empty stdout line, followed by CRLF, to
        /// scriptOutput, until the end of the stream. stderr is not kept.
        /// </summary>
        private void updateOutput(Object obj)
        {
            // The loop ends when the flag is cleared, when ReadLine returns null, or when an error
            // occurs.
            while (scriptRunning)
            {
                try
                {
                    System.Diagnostics.Process process = (System.Diagnostics.Process)obj;
                    String line = process.StandardOutput.ReadLine();
                    // A null line means the script's stdout has closed.
                    if (line == null)
                    {
                        break;
                    }

                    if (line.Length > 0)
                    {
                        scriptOutput += line + "\r\n";
                    }
                }
                catch (Exception e)
                {
                    // Logged rather than rethrown, because an exception on this thread would not
                    // reach RunPowershellScript.
                    Logger.WriteToEventLog("There was an error sending the output to the output log file.  Error: " + e.Message, Logger.LogType.ERROR);
                    break;
                }
            }
        }

        /// <summary>
        /// Holds everything collected so far by this instance; it stays empty if no script has
        /// written to stdout.
        /// </summary>
        public String GetScriptOutput()
        {
            return scriptOutput;
        }
    }
}
