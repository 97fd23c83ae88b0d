/*
 * Describes the command-line switches the tool accepts: each entry holds the name written after
 * "--", a help text and a callback, with one variant taking no value and one receiving the text
 * after "=".
 */
namespace LauncherWindowsUtils
{
    internal class CommandBase
    {
        public readonly string LowerCasePrefix;
        public readonly string Prefix;
        public readonly string Description;
     
        public CommandBase(string prefix, string description)
        {
            // Computed once so the argument loop can compare it against each lowercased argument,
            // which makes switch names case-insensitive.
            LowerCasePrefix = prefix.ToLower();
            Prefix = prefix;
            Description = description;
        }
    }

    internal class Command : CommandBase
    {
        public readonly CommandExecutor Executor;
        
        public delegate void CommandExecutor();

        public Command(string prefix, string description, CommandExecutor executor) : base(prefix, description)
        {
            Executor = executor;
        }
    }

    internal class CommandWithArgument : CommandBase
    {
        public readonly string ArgumentName;
        public readonly CommandWithArgumentExecutor Executor;

        /// <summary>
        /// When false, a matching argument without "=value" is skipped; when true, the callback
        /// runs with null instead.
        /// </summary>
        public readonly bool Optional;

        public CommandWithArgument(string prefix, string description, string argumentName,
            CommandWithArgumentExecutor executor, bool optional = false) : base(prefix, description)
        {
            ArgumentName = argumentName;
            Executor = executor;

            Optional = optional;
        }

        public delegate void CommandWithArgumentExecutor(string value);
    }
}
