/*
 * Runs an action and returns the exception it threw, or null when it finished normally.
 */
using System;

namespace MelveNix.src
{
	public static class ExceptionHandler
	{
		public static Exception CatchException(Action action)
		{
			Exception? exception = null;
			try
			{
				action.Invoke();
			}
			catch (Exception ex) { exception = ex; }
			return exception;
		}
	}
}
