namespace MelveNix.src
{
	public static class CanDriverException
	{

		/// <summary>
		/// Adding more information to the exception stating which Can driver
		/// has experienced an error.
		/// </summary>
		/// <param name="exception"></param>
		/// <param name="canDevice"> candle, pcan, korlan, or others </param>
		/// <returns>New Exception with more informaiton about the driver</returns>
		public static Exception AddCanDriverPref(this Exception exception, Enums.CanDeviceTypes canDevice)
		{
			// The original exception is not kept as the inner exception; only its message
			// survives, with the driver name in front.
			return new Exception($"{canDevice}: {exception.Message}");
		}

	}

	public class ControllerApplicationException : Exception
	{
		public ControllerApplicationException(string J1939Message) : base(J1939Message) { }

	}


	public class TouchEncoderException : Exception
	{
		private ITouchEncoder TE { get; }

		/// <summary>
		/// The message includes TE.Interface, which reads the device address on the bus when the
		/// exception is built.
		/// </summary>
		public TouchEncoderException(ITouchEncoder TE, string J1939Message) : base($"Touch Encoder {TE.Interface} : {J1939Message}")
		{
			this.TE = TE;
		}
	}

	public class UnexpectedMessageException : Exception
	{
		public j1939.Messages.J1939Message Msg { get; }
		public UnexpectedMessageException(j1939.Messages.J1939Message msg) : base($"Unexpected Message: {msg}")
		{
			this.Msg = msg;
		}
	}

}
