using System;
using System.Collections.Generic;

namespace Branelor.Tools
{
    /// <summary>
    /// Matches command line arguments against the switches the program accepts.
    /// </summary>
    public class CmdLineParser
    {
        public class Option
        {
            public string Name { get; }

            public bool IsMatched { get; internal set; }

            internal Option(string name)
            {
                Name = name;
            }
        }

        public class InvalidOptionsException : Exception
        {
            public InvalidOptionsException(string message) : base(message)
            {
            }
        }

        private readonly List<Option> options = new List<Option>();

        /// <summary>
        /// Whether Parse throws an InvalidOptionsException for arguments that match no option.
        /// </summary>
        public bool ThrowInvalidOptionsException { get; set; } = true;

        /// <summary>
        /// Adds an on/off switch; the description is for the user only.
        /// </summary>
        public Option AddBoolSwitch(string name, string description)
        {
            var option = new Option(name);
            options.Add(option);
            return option;
        }

        public void Parse(string[] args)
        {
            var invalid = new List<string>();
            foreach (string arg in args)
            {
                Option option = options.Find(o => o.Name == arg);
                if (option != null)
                {
                    option.IsMatched = true;
                }
                else
                {
                    invalid.Add(arg);
                }
            }
            if (invalid.Count > 0 && ThrowInvalidOptionsException)
            {
                throw new InvalidOptionsException("Invalid options: " + string.Join(" ", invalid));
            }
        }
    }
}
