using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LauncherWindowsUtils
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var commandProcessor = new CommandProcessor();
                commandProcessor.ProcessCommand(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while executing commands: " + ex.Message);
            }
            
            // The exit code is always 0, even when a command failed, because errors are only
            // written to the console.
            Environment.Exit(0); // Finish up the program
        }

        /// <summary>
        /// Reads the Windows MachineGuid. By default it returns the lowercase hex SHA-256 of its
        /// UTF-8 text, always 64 characters (32 bytes × 2). Returns null when the key or value is
        /// missing or reading fails.
        /// </summary>
        public static string GetMachineId(bool original = false)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        var machineGuid = key.GetValue("MachineGuid");
                        if (machineGuid != null)
                        {
                            if (original)
                                return machineGuid.ToString();
                            // Hash the machine ID using SHA256
                            var bytes = Encoding.UTF8.GetBytes(machineGuid.ToString());
                            using (var sha256 = SHA256.Create())
                            {
                                var hash = sha256.ComputeHash(bytes);
                                var sb = new StringBuilder();
                                foreach (var t in hash)
                                {
                                    // "x2" pads each byte to two lowercase digits, for example 10
                                    // becomes "0a", so the length stays fixed.
                                    sb.Append(t.ToString("x2"));
                                }

                                return sb.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting machine ID: " + ex.Message);
            }

            return null;
        }

        public delegate void Runnable();
        /// <summary>
        /// Runs the program hidden and blocks until it exits. Output is redirected and read in the
        /// background, then dropped, so a child that writes a lot cannot fill the pipe and stall.
        /// Start failures are printed, not thrown.
        /// </summary>
        public static void SpawnProcess(string fileName, string arguments)
        {
            var process = new Process();
            
            try
            {
                // Configuration for process
                var start = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Handling events for the process
                process.StartInfo = start;
                // Exited fires only when EnableRaisingEvents is set, which this code never does.
                process.Exited += (sender, e) =>
                {
                    process.Dispose();
                };

                // Start the process
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Wait for process to exit
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
