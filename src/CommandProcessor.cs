/*
 * Matches "--name" or "--name=value" arguments against a fixed command table and runs each
 * matching callback in table order, not argument order. The callbacks share state through private
 * fields: earlier commands record the updater executable and the delete-shortcut choice, and
 * shortcut creation then reads them. Shortcut creation runs the updater as a child process and can
 * remove the desktop shortcut it produced, unless one already pointed at the same executable.
 * Shortcuts are matched by file name or by resolving each .lnk target through the Shell COM
 * object. Unmatched arguments are reported, followed by the help listing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LauncherWindowsUtils
{
    internal class CommandProcessor
    {
        private readonly CommandBase[] _commands;

        /// <summary>
        /// Set only by deleteNewShortcut; CreateShortcut reads it to decide whether to remove a
        /// newly created shortcut.
        /// </summary>
        private bool _deleteNewShortcut;
        /// <summary>
        /// Null means the shortcut is looked up by its target executable instead of by file name.
        /// </summary>
        private string _deleteShortcutWithName;

        private string _updaterPath;

        public CommandProcessor() // Ensure commands are order by 'highest' priority. Deleting a shortcut should be one of the last things to do...
        {
            // deleteNewShortcut and updaterPath must come before createShortcut because
            // CreateShortcut reads the fields they set, so "--createShortcut --updaterPath=x"
            // works in either argument order.
            _commands = new CommandBase[]
            {
                new CommandWithArgument("deleteNewShortcut",
                    "Whether a new desktop shortcut should be deleted", "shortcutName",
                    DeleteNewShortcut, true),

                new CommandWithArgument("updaterPath",
                    "Supplies the Path for the squirrel updater (required for createShortcut)", "path", UpdaterPath,
                    false),

                new CommandWithArgument("createShortcut",
                    "Uses Squirrels Update.exe to create a new shortcut", "target", CreateShortcut, true),
                
                new CommandWithArgument("openUrl",
                    "Opens a URL in the preferred web browser", "url", OpenUrl,
                    false )
            };
        }

        public void ProcessCommand(string[] args)
        {
            if (args.Length == 0)
            {
                DisplayHelp();
                return;
            }

            // Holds the argument strings that triggered a command; its count and contents decide
            // which arguments are reported as ignored.
            var commandsExecuted = new System.Collections.Generic.List<string>();
            foreach (var command in _commands)
            {
                var prefix = "--" + command.LowerCasePrefix;
                // Because of the breaks below, only the first argument matching a command runs it;
                // any later argument for the same command is reported as ignored.
                foreach (var arg in args)
                {
                    // This is a prefix match, so "--createShortcutXYZ" also matches, and its
                    // suffix "XYZ" is then handled like a missing "=".
                    if (arg.ToLower().StartsWith(prefix))
                    {
                        if (command is CommandWithArgument)
                        {
                            var argumentCommand = (CommandWithArgument)command;
                            var suffix = arg.Substring(prefix.Length);
                            if (!suffix.StartsWith("="))
                            {
                                // A required value is missing, so this argument is passed over and
                                // later arguments are still tried for the same command.
                                if (!argumentCommand.Optional)
                                    continue;
                                // Optional commands run with null; for example, a bare
                                // "--deleteNewShortcut" enables deletion with automatic lookup.
                                suffix = null;
                            }
                            else
                            {
                                // Only the "=" is dropped, so "--openUrl=" yields an empty string,
                                // not null.
                                suffix = suffix.Substring(1);
                            }
                            try
                            {
                                argumentCommand.Executor.Invoke(suffix);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error while executing command " + command.Prefix + ": " +
                                                  ex.Message);
                            }

                            // The argument counts as executed even when the callback threw, so a
                            // failure is not reported again as an ignored argument.
                            commandsExecuted.Add(arg);
                            break;
                        }

                        var normalCommand = (Command)command;
                        try
                        {
                            normalCommand.Executor.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error while executing command " + command.Prefix + ": " +
                                              ex.Message);
                        }

                        commandsExecuted.Add(arg);
                        break;
                    }
                }

                // Once as many arguments have been consumed as were given, the remaining commands
                // are not scanned.
                if (commandsExecuted.Count == args.Length)
                    break; // No need to continue, all arguments have been processed.
            }

            if (commandsExecuted.Count != args.Length)
            {
                Console.WriteLine("One or multiple arguments have been ignored:");
                foreach (var arg in args)
                    if (!commandsExecuted.Contains(arg))
                        Console.WriteLine("  - \"" + arg + "\"");

                Console.WriteLine();
                DisplayHelp();
            }
        }

        /// <summary>
        /// When a name was given, this returns Desktop\name.lnk if that file exists and null if it
        /// does not. Only a null name, or an exception while checking, falls through to the search
        /// by target executable.
        /// </summary>
        private string getMatchingShortcutPath(string target)
        {
            if (_deleteShortcutWithName != null)
            {
                Console.WriteLine("Checking for shortcut with name " + _deleteShortcutWithName);
                try
                {
                    var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    var shortcutPath = desktopPath + "\\" + _deleteShortcutWithName + ".lnk";
                    if (!File.Exists(shortcutPath))
                        return null;
                    return shortcutPath;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error while checking for shortcut " + _deleteShortcutWithName + ": " +
                                      ex.Message);
                }
            } // Could not find shortcut with name, will try to find it automatically...

            return GetMatchingShortcut(target);
        }

        /// <summary>
        /// Needs updaterPath to have run first; the exception thrown otherwise is caught and
        /// printed by ProcessCommand.
        /// </summary>
        private void CreateShortcut(string target)
        {
            if (_updaterPath == null)
                throw new Exception("UpdaterPath has not been set, cannot create Squirrel Shortcut");
            if (target == null)
                target = "PeldeLorLauncher.exe";
            string existingShortcut = null;

            // The lookup must happen before the updater runs; otherwise the freshly created
            // shortcut would be found and taken for a preexisting one.
            if (_deleteNewShortcut)
            {
                existingShortcut = getMatchingShortcutPath(target);
                if (existingShortcut != null)
                    Console.WriteLine("Found existing shortcut for " + target +
                                      ", no need to remove it after recreation (" + existingShortcut + ")");
                else
                    Console.WriteLine("Found no existing shortcut for " + target +
                                      ", will delete it after it was created");
            }

            Console.WriteLine("Creating shortcut for " + target);
            // Quotes are removed so the switch stays one quoted argument: a target of a"b.exe
            // becomes "--createShortcut=ab.exe". SpawnProcess waits for the updater to exit, so
            // the new shortcut exists before the search below.
            Program.SpawnProcess(_updaterPath, "\"--createShortcut=" + target.Replace("\"", "") + "\"");
            Console.WriteLine("Shortcuts for " + target + " have been created...");

            // A shortcut that existed beforehand is kept; only one that appeared during this run
            // is deleted.
            if (!_deleteNewShortcut || existingShortcut != null) return;
            var shortcutToDelete = getMatchingShortcutPath(target);
            if (shortcutToDelete == null)
            {
                Console.WriteLine("Could not find a shortcut to delete...");
                return;
            }

            try
            {
                File.Delete(shortcutToDelete);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while deleting shortcut " + shortcutToDelete + ": " + ex.Message);
            }

            Console.WriteLine("Removing unwanted shortcut...");
        }

        /// <summary>
        /// Only stores state; nothing is deleted until createShortcut runs, which comes later in
        /// the table.
        /// </summary>
        private void DeleteNewShortcut(string value)
        {
            _deleteNewShortcut = true;
            if (value != null)
                Console.WriteLine("Setting shortcut name to " + value);
            else
                Console.WriteLine("Shortcut name is null, will check automatically");
            _deleteShortcutWithName = value;
        }

        private void UpdaterPath(string path)
        {
            _updaterPath = path;
        }
        
        /// <summary>
        /// url is never null here, because the command is not optional and ProcessCommand calls it
        /// only with text after "=".
        /// </summary>
        private void OpenUrl(string url)
        {
            if (url.Contains("${machineId}"))
            {
                // Returns the SHA-256 of the registry MachineGuid as 64 lowercase hex characters,
                // or null when it cannot be read.
                var machineId = Program.GetMachineId();
                if (machineId == null)
                    machineId = "unknown";
                url = url.Replace("${machineId}", machineId);
            }
            
            Console.WriteLine("Opening URL " + url);
            try
            {
                // UseShellExecute hands the string to the shell, which opens it with the handler
                // registered for its scheme.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error opening URL: " + ex.Message);
            }
        }

        private void DisplayHelp()
        {
            Console.WriteLine(
                "Available actions (Actions are sorted by priority. Actions listed first will be executed first):");

            foreach (var command in _commands)
            {
                var prefix = "  + " + command.Prefix;
                CommandWithArgument withArgument;
                if ((withArgument = command as CommandWithArgument) != null)
                {
                    // Required values appear as "=<path>" and optional ones as "=(shortcutName)",
                    // for example "  + deleteNewShortcut=(shortcutName): Whether a new desktop
                    // shortcut should be deleted".
                    prefix += "=" + (withArgument.Optional ? "(" : "<");
                    prefix += withArgument.ArgumentName;
                    prefix += withArgument.Optional ? ")" : ">";
                    prefix += ": " + command.Description;
                }

                Console.WriteLine(prefix);
            }
        }

        /// <summary>
        /// Returns the first desktop .lnk whose resolved target ends with targetExe, ignoring case,
        /// so "App.exe" also matches "C:\Tools\MyApp.exe". Any exception, including one from a
        /// single shortcut, ends the whole search and yields null.
        /// </summary>
        private static string GetMatchingShortcut(string targetExe)
        {
            try
            {
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcuts = Directory.GetFiles(desktopPath, "*.lnk");
                foreach (var lnkFile in shortcuts)
                {
                    var targetPath = GetShortcutTargetPath(lnkFile);
                    if (!string.IsNullOrEmpty(targetPath) &&
                        targetPath.EndsWith(targetExe, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Shortcut '" + lnkFile + "' targets the specified executable. (" +
                                          targetPath + ")");
                        return lnkFile;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error searching for the correct shortcut: " + ex.Message);
                // Ignore errors (Probably we didn't find the shortcut)
            }

            return null; // No shortcut exists for the new icon, excellent!
        }

        /// <summary>
        /// Resolves the target through late-bound calls on the Shell.Application COM object:
        /// NameSpace(folder), Items(), Item(fileName), then the Path of GetLink. Each intermediate
        /// object is kept in a local so the finally block can release it even if a later step
        /// fails.
        /// </summary>
        public static string GetShortcutTargetPath(string lnkPath)
        {
            if (!File.Exists(lnkPath))
                throw new FileNotFoundException();

            object shell = null, shortcutFolder = null, folderItems = null, item = null, shortcutObj = null;

            try
            {
                // Create a Shell object
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                // ReSharper disable once PossibleNullReferenceException
                shell = Activator.CreateInstance(shellType);

                // Get the shortcut folder
                var shortcutPath = Path.GetDirectoryName(lnkPath);
                var shortcutFileName = Path.GetFileName(lnkPath);
                // ReSharper disable once PossibleNullReferenceException
                shortcutFolder = shellType.InvokeMember(
                    "NameSpace",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                // Get the shortcut file
                folderItems = shortcutFolder.GetType().InvokeMember(
                    "Items",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shortcutFolder,
                    null);

                item = folderItems.GetType().InvokeMember(
                    "Item",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    folderItems,
                    new object[] { shortcutFileName });

                // Retrieve the target path
                shortcutObj = item.GetType().InvokeMember(
                    "GetLink",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    item,
                    null);

                var targetPath = (string)shortcutObj.GetType().InvokeMember(
                    "Path",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcutObj,
                    null);

                return targetPath;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Release COM objects
                if (shortcutObj != null) Marshal.ReleaseComObject(shortcutObj);
                // Objects are released in reverse order of creation; a null entry means that step
                // was never reached.
                if (item != null) Marshal.ReleaseComObject(item);
                if (folderItems != null) Marshal.ReleaseComObject(folderItems);
                if (shortcutFolder != null) Marshal.ReleaseComObject(shortcutFolder);
                if (shell != null) Marshal.ReleaseComObject(shell);
            }
        }
    }
}
