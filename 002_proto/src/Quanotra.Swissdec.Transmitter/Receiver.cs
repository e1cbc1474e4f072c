/*
 * Tracks one receiver of a case through its exchange with the distributor, keeping State and Error
 * in the case's saved JSON. Each public step takes the cabinet's Gate lock and checks the current
 * state with Require. It then moves to the next state, calling the distributor where the step
 * needs it. Polling runs on the cabinet's scheduler, once per polling period. It stops when the
 * distributor reports a result or a pending completion release, when a SOAP fault comes back, or
 * when it times out; Continue then takes the next step that needs no one. Each state change saves
 * the case, logs it and tells the cabinet.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Quanotra.Swissdec.Services;

namespace Quanotra.Swissdec.Transmitter
{
    public enum ReceiverState
    {
        Created,
        Declared,
        Processing,
        CompletionReleasePending,
        CompletionReleased,
        ResultAvailable,
        ResultIntegrated,
        Paused,
        Failed
    }

    /// <summary>
    /// A receiver of a case (e.g. avs), with its state in the exchange with the distributor.
    /// </summary>
    [JsonObject (MemberSerialization.OptIn)]
    public sealed class Receiver
    {
        internal Receiver(Case @case, string name)
        {
            this.Case = @case;
            this.Name = name;
        }

        [JsonConstructor]
        private Receiver()
        {
        }

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public ReceiverState State { get; private set; }

        [JsonProperty]
        public string Error { get; private set; }

        /// <summary>
        /// Case is not serialized, so a receiver built through the private JSON constructor needs
        /// Case set before any step.
        /// </summary>
        public Case Case { get; internal set; }

        public string Spec => this.Case.Spec + ":" + this.Name;

        /// <summary>
        /// For a receiver named avs this is result-avs.xml in the case folder; Poll writes that
        /// file when the result is available.
        /// </summary>
        public string ResultPath => Path.Combine (this.Case.Folder.FullName, "result-" + this.Name + ".xml");

        public bool IsCompleted => this.State == ReceiverState.ResultIntegrated || this.State == ReceiverState.Failed;

        /// <summary>
        /// Releases the completion the distributor asked for, then polls again.
        /// </summary>
        public void Release()
        {
            // If the distributor answers with a SOAP fault, Exchange marks the receiver Failed and
            // rethrows, so polling does not start again.
            lock (this.Case.Cabinet.Gate)
            {
                this.Require (ReceiverState.CompletionReleasePending);
                this.Exchange (d => d.ReleaseCompletion (this.Case.JobKey, this.Name), ReceiverState.CompletionReleased);
                this.StartPolling ();
            }
        }

        /// <summary>
        /// Acknowledges the result to the distributor: the result is integrated.
        /// </summary>
        public void Acknowledge()
        {
            lock (this.Case.Cabinet.Gate)
            {
                this.Require (ReceiverState.ResultAvailable);
                this.Exchange (d => d.Acknowledge (this.Case.JobKey, this.Name), ReceiverState.ResultIntegrated);
            }
        }

        /// <summary>
        /// The completion release has started: polling pauses.
        /// </summary>
        public void StartCompletion()
        {
            lock (this.Case.Cabinet.Gate)
            {
                // Polling is stopped before the state changes, and a poll already under way then
                // finds its handle gone and ends.
                this.Require (ReceiverState.Declared, ReceiverState.Processing, ReceiverState.CompletionReleasePending, ReceiverState.CompletionReleased);
                this.StopPolling ();
                this.SetState (ReceiverState.Paused);
            }
        }

        /// <summary>
        /// The completion release is done: polling resumes.
        /// </summary>
        public void CompleteCompletion()
        {
            lock (this.Case.Cabinet.Gate)
            {
                // No distributor call is made here: the state goes straight to CompletionReleased
                // and polling starts again.
                this.Require (ReceiverState.Paused, ReceiverState.CompletionReleasePending);
                this.SetState (ReceiverState.CompletionReleased);
                this.StartPolling ();
            }
        }

        public void Resume()
        {
            lock (this.Case.Cabinet.Gate)
            {
                this.Require (ReceiverState.Paused);
                this.SetState (ReceiverState.Processing);
                this.StartPolling ();
            }
        }

        /// <summary>
        /// Takes the next step that needs no one: polling, or the automatic release or acknowledgement.
        /// </summary>
        internal void Continue()
        {
            // Release and Acknowledge take the Gate lock again, and a Monitor lock is reentrant,
            // so the call from Poll, which holds that lock, does not block. Any exception is only
            // logged, including a SOAP fault rethrown after the state went to Failed. Created,
            // Paused, Failed, ResultIntegrated, and manual release or integration do nothing here.
            try
            {
                switch (this.State)
                {
                    case ReceiverState.Declared:
                    case ReceiverState.Processing:
                    case ReceiverState.CompletionReleased:
                        this.StartPolling ();
                        break;
                    case ReceiverState.CompletionReleasePending when this.Case.Cabinet.CompletionKind == CompletionKind.Auto:
                        this.Release ();
                        break;
                    case ReceiverState.ResultAvailable when this.Case.Cabinet.ResultIntegrationServiceKind == ResultIntegrationServiceKind.Automatic:
                        this.Acknowledge ();
                        break;
                }
            }
            catch (Exception e)
            {
                this.Case.Log ($"{this.Spec} {e.Message}");
            }
        }

        internal void SetState(ReceiverState state, string error = null)
        {
            // Nothing happens when both state and error are unchanged, so repeated Processing
            // answers save and log only once. Calling it without an error clears any earlier
            // error.
            if (state != this.State || error != this.Error)
            {
                this.State = state;
                this.Error = error;
                this.Case.Save ();
                this.Case.Log ($"{this.Spec} {state}" + (error != null ? ": " + error : string.Empty));
                this.Case.Cabinet.OnChanged ();
            }
        }

        internal void StopPolling()
        {
            // Clearing the field is what makes a poll already running see a different handle and
            // stop.
            this.polling?.Dispose ();
            this.polling = null;
        }

        internal object GetStatus(bool full)
        {
            return new
            {
                this.Name,
                this.State,
                this.Error,
                Result = full && File.Exists (this.ResultPath) ? File.ReadAllText (this.ResultPath) : null
            };
        }

        private void StartPolling()
        {
            // A second call while polling runs does nothing, so Continue and Resume cannot
            // schedule two loops.
            if (this.polling == null)
            {
                var polling = new SingleAssignmentDisposable ();
                // The count belongs to one polling run, so each restart counts up to MaxPolls
                // afresh.
                var polls = 0;

                this.polling = polling;
                // The first poll comes one polling period after the start; the next is scheduled
                // only when Poll returns true.
                polling.Disposable = this.Case.Cabinet.Scheduler.Schedule (this.Case.PollingPeriod, next =>
                {
                    if (this.Poll (polling, ++polls))
                    {
                        next (this.Case.PollingPeriod);
                    }
                });
            }
        }

        /// <summary>
        /// Asks the distributor for the result; false when polling ends.
        /// </summary>
        private bool Poll(IDisposable polling, int polls)
        {
            var result = default (DistributorResult);
            var error = default (Exception);

            try
            {
                // The distributor is asked outside the Gate lock, so a slow answer does not hold
                // up the other steps.
                result = this.Case.Distributor.GetResult (this.Case.JobKey, this.Name);
            }
            catch (Exception e)
            {
                error = e;
            }

            lock (this.Case.Cabinet.Gate)
            {
                // Polling was stopped or restarted while the request ran, so this answer is
                // dropped.
                if (this.polling != polling)
                {
                    return false;
                }

                // A SOAP fault is final for the receiver; any other error is only logged and still
                // counts as one poll.
                if (error is Xml.SoapFaultException fault)
                {
                    this.StopPolling ();
                    this.SetState (ReceiverState.Failed, FaultText (fault));
                    return false;
                }

                if (error != null)
                {
                    this.Case.Log ($"{this.Spec} {error.Message}");
                }
                else if (result.State == DistributorResultState.Processing)
                {
                    this.SetState (ReceiverState.Processing);
                }
                else
                {
                    // Any distributor state other than Processing or Available means a completion
                    // release is pending. The file is written before the state change, so the
                    // state turns ResultAvailable only after the file is written.
                    if (result.State == DistributorResultState.Available)
                    {
                        result.Document.Save (this.ResultPath);
                    }

                    this.StopPolling ();
                    this.SetState (result.State == DistributorResultState.Available ? ReceiverState.ResultAvailable : ReceiverState.CompletionReleasePending);
                    // With the new state set, Continue may release or acknowledge at once when the
                    // cabinet is set to do so automatically.
                    this.Continue ();
                    return false;
                }

                // With MaxPolls at 10, polls 1 to 9 that bring no result return true; the tenth
                // ends polling about ten periods after the start.
                if (polls < MaxPolls)
                {
                    return true;
                }

                this.StopPolling ();
                // ErrorOnTimeout makes the timeout final; any other strategy pauses the receiver,
                // and Resume can start polling again.
                this.SetState (this.Case.Settings.PollingStrategyKind == PollingStrategyKind.ErrorOnTimeout ? ReceiverState.Failed : ReceiverState.Paused, "Polling timed out");
                return false;
            }
        }

        private void Exchange(Action<Distributor> exchange, ReceiverState state)
        {
            try
            {
                // Only a SOAP fault marks the receiver Failed; other exceptions leave the state as
                // it was and propagate.
                exchange (this.Case.Distributor);
            }
            catch (Xml.SoapFaultException e)
            {
                this.SetState (ReceiverState.Failed, FaultText (e));
                throw;
            }

            this.SetState (state);
        }

        internal static string FaultText(Xml.SoapFaultException e)
        {
            // Falls back to the exception message when the fault or its fault string is null.
            return e.Fault?.FaultString ?? e.Message;
        }

        private void Require(params ReceiverState[] states)
        {
            if (Array.IndexOf (states, this.State) < 0)
            {
                throw new InvalidOperationException ($"{this.Spec} is {this.State}, not {string.Join (" or ", states)}");
            }
        }

        private const int MaxPolls = 10;

        private IDisposable polling;
    }
}
