/*
 * Exposes the disposal of the engine's services as an observable. Dispose takes the monitor the
 * repository holds, disposes the repository, and then feeds the monitor's last value into an
 * AsyncSubject. If the monitor ends without a value, a default Unit is fed instead. With no
 * monitor held, an empty sequence completes the subject at once.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Quanotra.Collections;
using Quanotra.Reactive;

namespace Quanotra.Swissdec.Services
{
    /// <summary>
    /// The services of the engine; completes once their disposal has finished.
    /// </summary>
    public sealed class SwissdecServicesRepositories : IObservable<Unit>, IDisposable
    {
        public SwissdecServicesRepositories()
        {
            this.TaskPoolCompletionMonitorRepository = new TaskPoolCompletionMonitorRepository ();
        }

        public TaskPoolCompletionMonitorRepository TaskPoolCompletionMonitorRepository { get; }

        public IDisposable Subscribe(IObserver<Unit> observer)
        {
            return this.disposed.Subscribe (observer);
        }

        public void Dispose()
        {
            var monitor = this.TaskPoolCompletionMonitorRepository.Value;

            this.TaskPoolCompletionMonitorRepository.Dispose ();

            (monitor ?? Observable.Empty<Unit> ()).LastOrDefaultAsync ().Subscribe (this.disposed);
        }

        /// <summary>
        /// An AsyncSubject gives its final value and completion to late subscribers too, so
        /// subscribing after disposal has ended still works.
        /// </summary>
        private readonly AsyncSubject<Unit> disposed = new AsyncSubject<Unit> ();
    }

    /// <summary>
    /// Holds the one <see cref="ITaskPoolCompletionMonitor"/> that the remote commands run under.
    /// </summary>
    public sealed class TaskPoolCompletionMonitorRepository : SingleValueRepository<ITaskPoolCompletionMonitor>
    {
        public ITaskPoolCompletionMonitor Get()
        {
            // The factory given to GetOrAdd creates a monitor of the Waitable kind.
            return this.GetOrAdd (() => TaskPoolCompletionMonitor.Create (TaskPoolCompletionMonitorKind.Waitable));
        }
    }
}
