/*
 * Manages one cabinet folder and its numbered case folders under active and stowed. A shared lock
 * guards the case list, the log file and status output; each change to the cases goes through
 * OnChanged, which feeds the changed subject behind the -n status files and Wait, and sends the
 * status to the client window when one was given. Commands create, merge, run, wait for, stow and
 * report cases; Dispose stops the cases, ends the subscriptions and completes the subject, which
 * releases any Wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Quanotra.Runtime.Remoting.Services.Wipc;
using Quanotra.Swissdec.Services;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// A cabinet: a folder holding cases, opened by the engine under a reference ID.
    /// </summary>
    public sealed class Cabinet : ICommandTarget
    {
        public Cabinet(Engine engine, string referenceId, DirectoryInfo folder, IEngineOpenCabinetOptions options)
        {
            this.Engine = engine;
            this.ReferenceId = referenceId;
            this.Folder = folder;
            this.EntityId = Guid.NewGuid ();
            // Registered on the engine's command bus first; the registration is disposed in
            // Dispose.
            this.registration = engine.CommandBus.Register (this, engine.CommandScheduler);

            folder.Create ();
            // Reloads existing cases: numeric subfolders of active, in numeric order.
            this.cases.AddRange (CaseFolders (this.Folder, Active).Select (f => new Case (this, f)));

            this.DefaultCaseSettings = options.DefaultCaseSettings;
            this.CompletionKind = options.CompletionKind;
            this.ResultIntegrationServiceKind = options.ResultIntegrationServiceKind;
            this.Scheduler = options.Scheduler;

            // The window service is set up only when the client passed a window handle.
            if (options.ClientWipcHandle != IntPtr.Zero)
            {
                this.wipcServices = new WipcServiceRepository ();
                this.wipcService = this.wipcServices.Get (options.ClientWipcHandle);
            }
        }

        public Guid EntityId { get; }
        public Engine Engine { get; }
        public string ReferenceId { get; }
        public DirectoryInfo Folder { get; }
        public CaseSettings DefaultCaseSettings { get; }
        public CompletionKind CompletionKind { get; }
        public ResultIntegrationServiceKind ResultIntegrationServiceKind { get; }
        public IScheduler Scheduler { get; }

        public IEnumerable<Case> Cases
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate while cases are
                // added or stowed.
                lock (this.Gate)
                {
                    return this.cases.ToArray ();
                }
            }
        }

        /// <summary>
        /// True for a cabinet with no cases.
        /// </summary>
        public bool IsCompleted => this.Cases.All (c => c.IsCompleted);

        /// <summary>
        /// Gets the case with that spec (e.g. "active\1"); throws when there is none.
        /// </summary>
        public Case GetCase(string caseSpec)
        {
            // Slashes become backslashes, outer ones are dropped, and the match ignores case:
            // "/Active/1/" finds active\1.
            var spec = caseSpec.Replace ('/', '\\').Trim ('\\');

            return this.Cases.FirstOrDefault (c => string.Equals (c.Spec, spec, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException ($"No case '{caseSpec}' in cabinet {this.ReferenceId}");
        }

        /// <summary>
        /// Gets the receiver of a case receiver spec (e.g. "active\1:avs"); throws when there is none.
        /// </summary>
        public Receiver GetReceiver(string caseReceiverSpec)
        {
            // The last colon splits case and receiver: active\1:avs gives case active\1 and
            // receiver avs.
            var colon = caseReceiverSpec.LastIndexOf (':');

            if (colon < 0)
            {
                throw new ArgumentException ($"'{caseReceiverSpec}' is not a case receiver spec (e.g. active\\1:avs)");
            }

            return this.GetCase (caseReceiverSpec.Substring (0, colon)).GetReceiver (caseReceiverSpec.Substring (colon + 1));
        }

        /// <summary>
        /// Creates the case "active/&lt;n&gt;" with a copy of the declaration; its settings default to the cabinet's.
        /// </summary>
        public Case CreateCase(string declarationPath, IEnumerable<string> receivers, CaseSettings settings, bool testCase, string caseToSubstitute)
        {
            // Receiver names repeated in any case, such as avs and AVS, count once; the first
            // spelling is kept.
            var names = receivers.Distinct (StringComparer.OrdinalIgnoreCase).ToArray ();

            if (names.Length == 0)
            {
                throw new ArgumentException ("No receiver: give one or more -r RCV");
            }

            try
            {
                // Loaded only to check the file; the file itself is copied unchanged below.
                XDocument.Load (declarationPath);
            }
            catch (Exception e)
                when (e is System.Xml.XmlException || e is IOException)
            {
                throw new ArgumentException ($"{declarationPath} is not a readable XML declaration: {e.Message}", e);
            }

            // A Debug configuration is taken as unset and replaced by the cabinet's; each kind
            // falls back to the cabinet's, then to PauseOnTimeout or Standard. Example: (Debug,
            // null, Fast) with defaults (Release, ErrorOnTimeout, null) gives (Release,
            // ErrorOnTimeout, Fast).
            settings = new CaseSettings (
                settings.Configuration == Configuration.Debug ? this.DefaultCaseSettings.Configuration : settings.Configuration,
                settings.PollingStrategyKind ?? this.DefaultCaseSettings.PollingStrategyKind ?? PollingStrategyKind.PauseOnTimeout,
                settings.PollingRateKind ?? this.DefaultCaseSettings.PollingRateKind ?? PollingRateKind.Standard);

            // Numbering, folder creation and adding happen under one lock, so two concurrent
            // creates cannot get the same number.
            lock (this.Gate)
            {
                var folder = this.CreateCaseFolder ();

                File.Copy (declarationPath, Path.Combine (folder.FullName, "declaration.xml"));

                var @case = new Case (this, folder, settings, testCase, caseToSubstitute, names);

                this.Add (@case, $"{@case.Spec} created for {string.Join (", ", names)}");

                return @case;
            }
        }

        /// <summary>
        /// Runs the cases not completed: declares them, then polls their receivers in the background.
        /// </summary>
        public IEnumerable<Case> Run(IEnumerable<Case> cases)
        {
            // Completed cases are skipped; ToArray runs each case once and fixes the list that
            // Wait will watch.
            var started = cases.Where (c => !c.IsCompleted).ToArray ();

            started.ForEach (c => c.Run ());

            return started;
        }

        /// <summary>
        /// Waits until those cases are completed, or the cabinet is closed.
        /// </summary>
        public void Wait(IEnumerable<Case> cases)
        {
            // The subscription is made before the first check, so a change between check and
            // subscribe is not missed; completion of changed, from Dispose, also releases the
            // wait.
            using (var done = new System.Threading.ManualResetEventSlim ())
            using (this.changed.Subscribe (onNext: _ => { if (cases.All (c => c.IsCompleted)) done.Set (); }, onCompleted: done.Set))
            {
                if (cases.All (c => c.IsCompleted))
                {
                    done.Set ();
                }

                done.Wait ();
            }
        }

        /// <summary>
        /// Runs those cases, waits for them with -w, then writes the status of -s.
        /// </summary>
        public void Complete(ICabinetCommandOptions options, IEnumerable<Case> cases)
        {
            // Waits only for the cases just started; the status is written after the wait, showing
            // the final state.
            var started = this.Run (cases);

            if (options.Wait)
            {
                this.Wait (started);
            }

            this.WriteStatus (options);
        }

        /// <summary>
        /// Moves the completed cases from active/ to stowed/.
        /// </summary>
        public IEnumerable<Case> Stow()
        {
            lock (this.Gate)
            {
                // Only completed cases move; each folder keeps its number, which is why new
                // numbers also count stowed folders.
                var stowed = this.cases.Where (c => c.IsCompleted).ToArray ();

                foreach (var @case in stowed)
                {
                    Directory.CreateDirectory (Path.Combine (this.Folder.FullName, Stowed));
                    @case.Folder.MoveTo (Path.Combine (this.Folder.FullName, Stowed, @case.Folder.Name));
                    this.cases.Remove (@case);
                    @case.Log ($"{@case.Spec} stowed");
                }

                // Listeners hear of the change only when something moved.
                if (stowed.Any ())
                {
                    this.OnChanged ();
                }

                return stowed;
            }
        }

        /// <summary>
        /// Adds the active cases of another cabinet folder as new cases; deletes that folder when asked.
        /// </summary>
        public IEnumerable<Case> Merge(string folderPath, bool deleteSource)
        {
            var source = new DirectoryInfo (folderPath);

            if (!source.Exists)
            {
                throw new ArgumentException ($"No folder {source.FullName}");
            }

            lock (this.Gate)
            {
                // Each active case of the source gets a new number here, with its top-level files
                // copied; ToArray runs this lazy query before the source can be deleted.
                var merged = CaseFolders (source, Active).Select (from =>
                {
                    var folder = this.CreateCaseFolder ();

                    from.GetFiles ().ForEach (file => file.CopyTo (Path.Combine (folder.FullName, file.Name)));

                    var @case = new Case (this, folder);

                    this.Add (@case, $"{@case.Spec} merged from {from.FullName}");

                    return @case;
                }).ToArray ();

                if (deleteSource)
                {
                    source.Delete (true);
                }

                return merged;
            }
        }

        public IEnumerable<string> ReadLog()
        {
            // A cabinet never logged to has no file and yields no lines.
            return File.Exists (this.LogPath) ? File.ReadAllLines (this.LogPath) : Enumerable.Empty<string> ();
        }

        /// <summary>
        /// One line a receiver: its spec and state.
        /// </summary>
        public IEnumerable<string> GetStates()
        {
            // Flattens all receivers of all cases in case order; the error is appended after a
            // colon only when present.
            return this.Cases.SelectMany (c => c.Receivers).Select (r => $"{r.Spec} {r.State}" + (r.Error != null ? ": " + r.Error : string.Empty));
        }

        public string GetStatus(bool full)
        {
            // Serialized under the lock, so the case list and their statuses come from one moment;
            // nulls are left out and enums written as names.
            lock (this.Gate)
            {
                var status = new
                {
                    Cabinet = this.ReferenceId,
                    Folder = this.Folder.FullName,
                    Completed = this.IsCompleted,
                    Cases = this.cases.Select (c => c.GetStatus (full))
                };

                return JsonConvert.SerializeObject (status, JsonSettings);
            }
        }

        /// <summary>
        /// Writes the status file of -s (none when the command has no -s): the first now, then one per change for -n N (-n0: until completed).
        /// </summary>
        public void WriteStatus(IStatusCommandOptions options)
        {
            if (options.StatusPath == null)
            {
                return;
            }

            Action<int> write = n => File.WriteAllText (StatusPath (options, n), this.GetStatus (options.FullStatus));

            // Writing the first file and subscribing under the lock means no change, which also
            // takes the lock, falls between them.
            lock (this.Gate)
            {
                write (1);

                // More files follow unless -n1 asked for one, or -n0 was given and all is already
                // completed.
                if (options.StatusCount != 1 && !(options.StatusCount == 0 && this.IsCompleted))
                {
                    // Changes are numbered from 2: with -n 3, the next two changes write files 2
                    // and 3, then the subscription ends.
                    var changes = this.changed.Select ((_, i) => i + 2);

                    // -n0 stops once a change finds the cabinet completed.
                    changes = options.StatusCount == 0 ? changes.TakeUntil (_ => this.IsCompleted) : changes.Take (options.StatusCount - 1);

                    // Kept until Dispose, which ends any subscription still open.
                    this.subscriptions.Add (changes.Subscribe (write));
                }
            }
        }

        public bool Equals(IEntity other)
        {
            return other != null && other.EntityId == this.EntityId;
        }

        public override string ToString()
        {
            return $"{this.ReferenceId} ({this.Folder.FullName})";
        }

        public void Dispose()
        {
            this.registration.Dispose ();

            lock (this.Gate)
            {
                this.cases.ForEach (c => c.Stop ());
                this.subscriptions.Dispose ();
                // Completing changed releases every Wait still blocked on this cabinet.
                this.changed.OnCompleted ();
            }

            this.wipcServices?.Release (this.wipcService);
            this.wipcServices?.Dispose ();
        }

        /// <summary>
        /// Indented JSON, null members left out, enums written as names.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter () }
        };

        /// <summary>
        /// One lock for the case list, the log file, status writes and change notifications; being
        /// internal, it is reachable from the rest of the assembly.
        /// </summary>
        internal readonly object Gate = new object ();

        internal static string LogLine(string text)
        {
            // Prefixes local time to second precision and ends with a newline.
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}";
        }

        internal void Log(string text)
        {
            lock (this.Gate)
            {
                File.AppendAllText (this.LogPath, LogLine (text));
            }
        }

        /// <summary>
        /// Tells the status change: to the -n status files, and to the client window of --hwnd.
        /// </summary>
        internal void OnChanged()
        {
            lock (this.Gate)
            {
                // The subject runs its subscribers here, under the lock, so status files are
                // written before OnChanged returns.
                this.changed.OnNext (Unit.Default);

                // Sent only with a client window; the result is not awaited and errors are only
                // traced.
                this.wipcService?
                    .Send (this.GetStatus (false), s => s, s => s, (s, answer) => true)
                    .Subscribe (onNext: _ => { }, onError: e => Diagnostics.TraceMT.WriteLine ($"#### Cabinet {this.ReferenceId}: {e.Message}"));
            }
        }

        private string LogPath => Path.Combine (this.Folder.FullName, "cabinet.log");

        /// <summary>
        /// Callers hold Gate; the case is logged before listeners are told.
        /// </summary>
        private void Add(Case @case, string logText)
        {
            this.cases.Add (@case);
            @case.Log (logText);
            this.OnChanged ();
        }

        private DirectoryInfo CreateCaseFolder()
        {
            // The next number is the largest in active or stowed plus one, 1 when there are none:
            // active 1 and 3 with stowed 4 give 5. Gaps are not reused, and callers hold Gate.
            var n = CaseFolders (this.Folder, Active).Concat (CaseFolders (this.Folder, Stowed)).Select (f => int.Parse (f.Name)).DefaultIfEmpty ().Max () + 1;

            return this.Folder.CreateSubdirectory (Path.Combine (Active, n.ToString ()));
        }

        private static IEnumerable<DirectoryInfo> CaseFolders(DirectoryInfo cabinetFolder, string name)
        {
            var folder = new DirectoryInfo (Path.Combine (cabinetFolder.FullName, name));

            // Non-numeric folder names are ignored; order is numeric, so 10 comes after 9.
            return folder.Exists
                ? folder.GetDirectories ().Where (d => int.TryParse (d.Name, out _)).OrderBy (d => int.Parse (d.Name))
                : Enumerable.Empty<DirectoryInfo> ();
        }

        /// <summary>
        /// The n-th status file of -s: its path, else "./&lt;verb&gt;&lt;n&gt;.json", in the client's folder.
        /// </summary>
        internal static string StatusPath(IStatusCommandOptions options, int n)
        {
            // An empty -s gives "<verb><n>.json" even for -n1; a single file keeps the given path;
            // otherwise n goes before the extension, so out.json with n 2 gives out2.json.
            // Relative paths are taken from the client's folder.
            var path = options.StatusPath == string.Empty ? $"{options.CommandVerb}{n}.json"
                : options.StatusCount == 1 ? options.StatusPath
                : Path.ChangeExtension (options.StatusPath, null) + n + Path.GetExtension (options.StatusPath);

            return Path.Combine (options.CurrentWorkingDirectory, path);
        }

        private const string Active = "active";
        private const string Stowed = "stowed";

        private readonly List<Case> cases = new List<Case> ();
        /// <summary>
        /// Signals each change; completed in Dispose.
        /// </summary>
        private readonly Subject<Unit> changed = new Subject<Unit> ();
        private readonly CompositeDisposable subscriptions = new CompositeDisposable ();
        private readonly WipcServiceRepository wipcServices;
        private readonly IWipcService wipcService;
        private readonly IDisposable registration;
    }
}
