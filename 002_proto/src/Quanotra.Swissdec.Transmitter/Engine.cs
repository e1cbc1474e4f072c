/*
 * Holds the open cabinets and is registered on the command bus as a target from construction until
 * Dispose. The list is guarded by its own lock; Cabinets hands out copies. Open checks the
 * arguments, rejects a folder that is already open, builds the cabinet and adds it under a
 * case-insensitively unique reference ID, disposing it if that fails. Close removes, disposes and
 * logs in that order. Dispose unregisters first, then disposes every cabinet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;

namespace Quanotra.Swissdec.Transmitter
{
    /// <summary>
    /// The Swissdec transmitter engine: the target of open, close, ping and check; owns the open cabinets.
    /// </summary>
    public sealed class Engine : ICommandTarget
    {
        public Engine(IApplication application, Services.SwissdecServicesRepositories repositories, ICommandBus commandBus, IScheduler commandScheduler)
        {
            this.Application = application;
            this.Repositories = repositories;
            this.CommandBus = commandBus;
            this.CommandScheduler = commandScheduler;
            this.EntityId = Guid.NewGuid ();
            this.registration = commandBus.Register (this, commandScheduler);
        }

        public Guid EntityId { get; }
        public IApplication Application { get; }
        public Services.SwissdecServicesRepositories Repositories { get; }
        public ICommandBus CommandBus { get; }
        public IScheduler CommandScheduler { get; }

        public IEnumerable<Cabinet> Cabinets
        {
            get
            {
                lock (this.cabinets)
                {
                    // A copy, so callers iterate without holding the lock while cabinets are added
                    // or removed.
                    return this.cabinets.ToArray ();
                }
            }
        }

        /// <summary>
        /// Gets the open cabinet with that reference ID; with no ID, the only open cabinet.
        /// </summary>
        public Cabinet OpenCabinet(string cabinetReferenceId)
        {
            var cabinets = this.Cabinets.ToArray ();

            if (cabinetReferenceId != null)
            {
                // Matched ignoring case, as in Add; the error lists the open IDs.
                return cabinets.FirstOrDefault (c => string.Equals (c.ReferenceId, cabinetReferenceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException ($"Cabinet '{cabinetReferenceId}' is not open" + OpenIds (cabinets));
            }

            // Without an ID, exactly one open cabinet is needed: zero or two or more throw.
            switch (cabinets.Length)
            {
                case 0: throw new InvalidOperationException ("No cabinet is open");
                case 1: return cabinets[0];
                default: throw new InvalidOperationException ("Several cabinets are open, name one with -b" + OpenIds (cabinets));
            }
        }

        /// <summary>
        /// Opens the folder of the command line (created if missing) as a cabinet, under its reference ID or the folder's name.
        /// </summary>
        public Cabinet Open(IEngineOpenCabinetOptions options)
        {
            // Exactly one argument, the cabinet folder, is accepted.
            if (options.Arguments.Count () != 1)
            {
                throw new CommandLineException (options, "One CAB-FOLDER expected");
            }

            if (options.ClientWipcHandle != IntPtr.Zero && !Platform.WinNT)
            {
                throw new ArgumentException ("--hwnd: WIPC runs on Windows only");
            }

            // Relative paths resolve against the command's working directory. Trimming a trailing
            // separator lets "cab" and "cab/" match by FullName in the next check.
            var folder = new DirectoryInfo (Path.Combine (options.CurrentWorkingDirectory, options.Arguments.Single ()).TrimEnd (Path.DirectorySeparatorChar));
            // Compared ordinally, so the same folder given with a different letter case is not
            // found here.
            var open = this.Cabinets.FirstOrDefault (c => c.Folder.FullName == folder.FullName);

            if (open != null)
            {
                throw new InvalidOperationException ($"{folder.FullName} is open already as cabinet '{open.ReferenceId}'");
            }

            // Without an explicit reference ID, the folder's name is used.
            var cabinet = new Cabinet (this, options.CabinetReferenceId ?? folder.Name, folder, options);

            try
            {
                this.Add (cabinet);
            }
            catch
            {
                cabinet.Dispose ();
                throw;
            }

            cabinet.Log ($"Cabinet {cabinet.ReferenceId} opened, {cabinet.Cases.Count ()} case(s)");

            return cabinet;
        }

        public void Close(Cabinet cabinet)
        {
            // Removed first, so lookups no longer find a cabinet that is being disposed.
            this.Remove (cabinet);
            cabinet.Dispose ();
            cabinet.Log ($"Cabinet {cabinet.ReferenceId} closed");
        }

        public bool Equals(IEntity other)
        {
            return other != null && other.EntityId == this.EntityId;
        }

        public void Dispose()
        {
            // Unregistering first stops the bus from routing new commands while the cabinets are
            // disposed.
            this.registration.Dispose ();

            foreach (var cabinet in this.Cabinets)
            {
                cabinet.Dispose ();
            }
        }

        internal void Add(Cabinet cabinet)
        {
            lock (this.cabinets)
            {
                if (this.cabinets.Any (c => string.Equals (c.ReferenceId, cabinet.ReferenceId, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException ($"Cabinet '{cabinet.ReferenceId}' is already open");
                }

                this.cabinets.Add (cabinet);
            }
        }

        internal void Remove(Cabinet cabinet)
        {
            lock (this.cabinets)
            {
                // Removing a cabinet that is not in the list does nothing.
                this.cabinets.Remove (cabinet);
            }
        }

        private static string OpenIds(IEnumerable<Cabinet> cabinets)
        {
            // Cabinets "a" and "b" give " (open: a, b)"; with none, the suffix is empty.
            return cabinets.Any () ? " (open: " + string.Join (", ", cabinets.Select (c => c.ReferenceId)) + ")" : string.Empty;
        }

        private readonly List<Cabinet> cabinets = new List<Cabinet> ();
        private readonly IDisposable registration;
    }
}
