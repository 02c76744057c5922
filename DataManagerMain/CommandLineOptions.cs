using Branelor.Tools;


namespace DataManagerMain
{
    /// <summary>
    /// Only the '-l' switch is defined; ParseErrorMessage stays empty when parsing succeeds.
    /// </summary>
    public class CommandLineOptions
    {
        // Define Parameters
        /// <summary>
        /// The '-l' switch will cause a list to pop up of the files found on startup.
        /// </summary>
        public CmdLineParser.Option FileListOnStartUp { get; set; }

        /// <summary>
        /// Error message to display for parsing errors
        /// </summary>
        public string ParseErrorMessage { get; set; }

        /// <summary>
        /// Registers the accepted options and parses args immediately, so the option properties are
        /// filled once construction returns.
        /// </summary>
        public CommandLineOptions(string[] args)
        {
            // Define our option parser
            var optionsParser = new CmdLineParser();

            // Don't want any invalid options exceptions to be thrown
            // so set this flag to false
            optionsParser.ThrowInvalidOptionsException = false;

            // Parameters (options we accept). There are 3 different 
            // types of parameters: 
            // 1 - a switch that can be on or off
            // 2 - a string parameter (i.e. a name or path)
            // 3 - an integer
            FileListOnStartUp = optionsParser.AddBoolSwitch("-l", "List Files on Startup");

            // By default we don't display any error message from the
            // command line parser
            ParseErrorMessage = string.Empty;

            // Tell the command line parser to parse the arguments we 
            // were passed. If there were parse errors, the error message
            // will be stored in the ParseErrorMessage property but the 
            // program will continue
            try
            {
                optionsParser.Parse(args);
            }
            catch (CmdLineParser.InvalidOptionsException e)
            {
                // Parse errors do not stop startup; the message is kept here for the caller to
                // display.
                ParseErrorMessage = e.Message;
                return;
            }
        }
    }
}
