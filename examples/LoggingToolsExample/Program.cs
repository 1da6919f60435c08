// Logs the words after the first argument, one line each, to the log file the first argument names.
using LoggingTools;

if (args.Length < 1)
{
    Console.WriteLine("usage: LoggingToolsExample <log file> [message ...]");
    return 1;
}

Logging.log_filename = args[0];
foreach (var message in args.Skip(1))
    Logging.Log(message);

Console.WriteLine(File.Exists(args[0]) ? File.ReadAllText(args[0]) : "(nothing logged)");
return 0;
