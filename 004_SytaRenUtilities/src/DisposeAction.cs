/*
 * Runs the action it was built with when disposed, so a using block can end with custom cleanup.
 */
using System;

namespace SytaRen.Utilities
{
	public struct DisposeAction : IDisposable
	{
		private Action disposeAction;
		public DisposeAction(Action action)
		{
			this.disposeAction = action;
		}
		public void Dispose()
		{
			disposeAction();
		}
	}
}
