/*
 * Exception carrying only a message; failed device info reads are wrapped in it.
 */
namespace Common.Driver
{
	using System;

	public class ProtocolException : Exception
	{
		public ProtocolException(string errorMsg) : base(errorMsg)
		{

		}
	}
}
