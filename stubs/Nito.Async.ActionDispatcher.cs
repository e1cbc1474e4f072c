// Stand-in for Nito.Async's ActionDispatcher, which no package registry serves:
// Run() executes the queued actions on the calling thread until QueueExit().
using System;
using System.Collections.Concurrent;

namespace Nito.Async
{
	public sealed class ActionDispatcher : IDisposable
	{
		private readonly BlockingCollection<Action> actions = new BlockingCollection<Action> ();

		private bool exit;


		public void Run()
		{
			while (!this.exit)
			{
				this.actions.Take () ();
			}
		}

		public void QueueAction(Action action)
		{
			this.actions.Add (action);
		}

		public void QueueExit()
		{
			this.actions.Add (() => this.exit = true);
		}

		public void Dispose()
		{
			this.actions.Dispose ();
		}
	}
}
