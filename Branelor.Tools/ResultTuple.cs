/*
 * Holds an immutable pair of a success flag and a message; the success factory uses an empty
 * message and the failure factory takes the caller's message.
 */
using System;

namespace Branelor.Tools
{
    /// <summary>
    /// Result of an operation: success flag and message.
    /// </summary>
    public class ResultTuple
    {
        private readonly Tuple<bool, string> result;

        public ResultTuple(bool isOk, string message)
        {
            result = Tuple.Create(isOk, message);
        }

        public static ResultTuple CreateOkTuple() => new ResultTuple(true, string.Empty);

        public static ResultTuple CreateFailTuple(string message) => new ResultTuple(false, message);

        /// <summary>
        /// Takes Item1 as the flag and Item2 as the message.
        /// </summary>
        public static ResultTuple Create(Tuple<bool, string> tuple) => new ResultTuple(tuple.Item1, tuple.Item2);

        public bool IsOK() => result.Item1;

        public string Message => result.Item2;
    }
}
