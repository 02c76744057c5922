/*
 * Wraps a success flag and a message from a device operation in a tuple that cannot be reassigned
 * from outside. Ok results carry an empty message, and Create unpacks an existing tuple.
 */
using System;

namespace Branelor.DeviceTools
{
	public class DeviceResult
	{
		public static DeviceResult CreateOkResult()
			=> new DeviceResult(true, string.Empty);

		public static DeviceResult CreateFailResult(string msg)
			=> new DeviceResult(false, msg);

		public static DeviceResult Create(Tuple<bool, string> tuple)
			=> new DeviceResult(tuple.Item1, tuple.Item2);

		Tuple<bool, string> result;

		public DeviceResult(bool isOk, string msg)
		{
			result = Tuple.Create(isOk, msg);
		}

		public bool IsOK()
			=> result.Item1;

		public string Message => result.Item2;
	}
}
