/*
 * Event data for a device error: a timestamp whose units are set by the raiser, plus a message.
 */
using System;

namespace Branelor.DeviceTools
{
	public class DeviceErrorArgs : EventArgs
	{
		public DeviceErrorArgs(long timeStamp, string message)
		{
			TimeStamp = timeStamp;
			Message = message;
		}

		public long TimeStamp { get; private set; }

		public string Message { get; private set; }
	}
}
