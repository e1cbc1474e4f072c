/*
 * Binds one case folder to its persisted state and drives its declaration. The first constructor
 * fills the opt-in JSON members from case.json, if present, and relinks the receivers; the second
 * also stores new settings and receiver names, then saves. Run, under the cabinet's gate, declares
 * once through the configuration's distributor or writes export.xml for an export configuration.
 * It then marks the newly created receivers Declared, or Failed on a SOAP fault, and for
 * non-export cases lets every receiver continue. Log writes to case.log and to the cabinet's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// A case of a cabinet: a folder "active/&lt;n&gt;" holding a declaration and its state.
    /// </summary>
    [JsonObject (MemberSerialization.OptIn)]
    public sealed class Case
    {
        internal Case(Cabinet cabinet, DirectoryInfo folder)
        {
            this.Cabinet = cabinet;
            this.Folder = folder;
            // Needs a parent folder; a folder "3" under "active" gives the spec "active\3".
            this.Spec = folder.Parent.Name + "\\" + folder.Name;
            this.DeclarationPath = Path.Combine (folder.FullName, "declaration.xml");

            if (File.Exists (this.StatePath))
            {
                // Only the [JsonProperty] members are filled, including the private receivers list
                // under the key "Receivers".
                JsonConvert.PopulateObject (File.ReadAllText (this.StatePath), this, Cabinet.JsonSettings);
            }

            // Gives each receiver read from case.json this case as its owner.
            this.receivers.ForEach (r => r.Case = this);
        }

        /// <summary>
        /// Runs the loading constructor first, so any values from an existing case.json are then
        /// overwritten; Save persists the result right away.
        /// </summary>
        internal Case(Cabinet cabinet, DirectoryInfo folder, CaseSettings settings, bool testCase, string caseToSubstitute, IEnumerable<string> receivers)
            : this (cabinet, folder)
        {
            this.Settings = settings;
            this.TestCase = testCase;
            this.CaseToSubstitute = caseToSubstitute;
            this.receivers.AddRange (receivers.Select (name => new Receiver (this, name)));
            this.Save ();
        }

        public string Spec { get; }
        public string DeclarationPath { get; }
        public Cabinet Cabinet { get; }
        public DirectoryInfo Folder { get; }

        [JsonProperty]
        public CaseSettings Settings { get; private set; }

        [JsonProperty]
        public bool TestCase { get; private set; }

        [JsonProperty]
        public string CaseToSubstitute { get; private set; }

        [JsonProperty]
        public string JobKey { get; private set; }

        public IEnumerable<Receiver> Receivers => this.receivers;

        /// <summary>
        /// Eiv and EivPlain never send; they write the request to a file instead.
        /// </summary>
        public bool IsExport => this.Settings.Configuration == Configuration.Eiv || this.Settings.Configuration == Configuration.EivPlain;

        /// <summary>
        /// True when every receiver is completed (an export case: once exported).
        /// </summary>
        public bool IsCompleted => this.receivers.All (r => r.IsCompleted || (this.IsExport && r.State == ReceiverState.Declared));

        public Receiver GetReceiver(string name)
        {
            // The first receiver whose name matches, ignoring case; if none matches, this throws
            // ArgumentException.
            return this.receivers.FirstOrDefault (r => string.Equals (r.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException ($"Case {this.Spec} has no receiver '{name}'");
        }

        /// <summary>
        /// Fast polls every 1 second; any other kind polls every 10 seconds.
        /// </summary>
        internal TimeSpan PollingPeriod => TimeSpan.FromSeconds (this.Settings.PollingRateKind == PollingRateKind.Fast ? 1 : 10);

        internal Distributor Distributor => Distributor.Get (this.Settings.Configuration);

        /// <summary>
        /// Declares the case once (an export case writes its request instead), then moves its receivers on.
        /// </summary>
        internal void Run()
        {
            // The lock serializes declaring and state changes with other users of the same cabinet
            // gate.
            lock (this.Cabinet.Gate)
            {
                // A snapshot taken before any state changes, so only receivers that were Created
                // now are declared or failed.
                var created = this.receivers.Where (r => r.State == ReceiverState.Created).ToArray ();

                // A non-export case declares only while it has no job key; an export case rewrites
                // export.xml whenever a receiver is still Created.
                if (created.Any () && (this.JobKey == null || this.IsExport))
                {
                    var declaration = XDocument.Load (this.DeclarationPath);
                    // The request names every receiver of the case, not only the created ones.
                    var names = this.receivers.Select (r => r.Name);
                    var distributor = this.Distributor;

                    try
                    {
                        if (this.IsExport)
                        {
                            File.WriteAllText (Path.Combine (this.Folder.FullName, "export.xml"), distributor.CreateDeclareSalaryRequest (declaration, names, this.TestCase, this.CaseToSubstitute));
                            this.Log ($"{this.Spec} exported");
                        }
                        else
                        {
                            this.JobKey = distributor.DeclareSalary (declaration, names, this.TestCase, this.CaseToSubstitute);
                        }
                    }
                    catch (Xml.SoapFaultException e)
                    {
                        created.ForEach (r => r.SetState (ReceiverState.Failed, Receiver.FaultText (e)));
                        // Skips the Continue step, so the failed receivers are not polled in this
                        // run.
                        return;
                    }

                    created.ForEach (r => r.SetState (ReceiverState.Declared));
                }

                // Export receivers stay Declared, and IsCompleted counts that state as done.
                if (!this.IsExport)
                {
                    this.receivers.ForEach (r => r.Continue ());
                }
            }
        }

        internal void Stop()
        {
            this.receivers.ForEach (r => r.StopPolling ());
        }

        internal void Save()
        {
            // Serializes the opt-in members and the receivers list into case.json, replacing the
            // file.
            File.WriteAllText (this.StatePath, JsonConvert.SerializeObject (this, Cabinet.JsonSettings));
        }

        internal void Log(string text)
        {
            File.AppendAllText (this.LogPath, Cabinet.LogLine (text));
            this.Cabinet.Log (text);
        }

        internal object GetStatus(bool full)
        {
            // Log is null unless full is set and case.log exists.
            return new
            {
                this.Spec,
                this.Settings,
                this.TestCase,
                this.CaseToSubstitute,
                this.JobKey,
                Completed = this.IsCompleted,
                Receivers = this.receivers.Select (r => r.GetStatus (full)),
                Log = full && File.Exists (this.LogPath) ? File.ReadAllLines (this.LogPath) : null
            };
        }

        private string StatePath => Path.Combine (this.Folder.FullName, "case.json");
        private string LogPath => Path.Combine (this.Folder.FullName, "case.log");

        [JsonProperty ("Receivers")]
        private readonly List<Receiver> receivers = new List<Receiver> ();
    }
}
