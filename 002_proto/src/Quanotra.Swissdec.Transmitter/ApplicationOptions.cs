/*
 * Defines the command-line option classes, one per verb, all parsed with NDesk.Options. Each
 * constructor registers its switches on the shared OptionSet, either directly or through helpers
 * in StatusCommandOptions and CabinetCommandOptions, and then calls Parse. Parse skips the verb,
 * runs the option handlers, and keeps the leftover positional arguments after rejecting any that
 * still start with a dash. CreateCommand then uses Application.Current's engine (opening the
 * cabinet named by the reference ID for cabinet verbs) and wraps the options and context in a
 * command. Parse failures become CommandLineException, and help or error text combines the banner,
 * the usage line built from the verb and argument prototypes, and the option descriptions.
 */
using Quanotra.ConsoleUI;
using Quanotra.Swissdec.Services;
using NDesk.Options;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Quanotra.Swissdec.Transmitter
{

    /// <summary>
    /// Options for the barcode verb. Switches labelled "(Client)" and "(Server)" share a single
    /// parse.
    /// </summary>
    public class BarCode2DOptions : CabinetCommandOptions, IBarcode2DOptions
    {
        internal const string Verb = "barcode";

        public BarCode2DOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            // A local holds the parsed format because a readonly field cannot be assigned from the
            // handler lambda. It defaults to Bmp and is copied into the field after parsing.
            var format = ImageFormatKind.Bmp;
            // A value that cannot be converted to the enum raises an OptionException, which Parse
            // rethrows as CommandLineException.
            this.OptionSet.Add<ImageFormatKind> ("f|format=", "Image format (bmp, gif, png)", v => format = v);
            this.OptionSet.Add ("o|out=", "(Client) Image output path", v => this.OutputPath = v);

            this.AddCabinetReferenceIdOption ("(Server)");
            // Repeating -c or -i appends to the list rather than replacing earlier values.
            this.OptionSet.Add ("c|case=", "(Server) Case specifications", v => this.caseSpecs.Add (v));
            this.OptionSet.Add ("i|eid=", "(Server) Employee IDs", v => this.employeeIds.Add (v));
            this.AddWaitOption ("(Server)");


            this.Arguments = this.Parse (args);

            this.imageFormatKind = format;
        }

        public IEnumerable<string> EmployeeIds => this.employeeIds;
        public string OutputPath { get; private set; }
        public IEnumerable<string> CaseSpecs => this.caseSpecs;
        /// <summary>
        /// Maps the parsed enum onto the System.Drawing image format; any value other than the
        /// three listed throws NotImplementedException.
        /// </summary>
        public System.Drawing.Imaging.ImageFormat ImageFormat
        {
            get
            {
                switch (this.imageFormatKind)
                {
                    case ImageFormatKind.Bmp:
                        return System.Drawing.Imaging.ImageFormat.Bmp;
                    case ImageFormatKind.Gif:
                        return System.Drawing.Imaging.ImageFormat.Gif;
                    case ImageFormatKind.Png:
                        return System.Drawing.Imaging.ImageFormat.Png;
                    default:
                        throw new NotImplementedException ();
                }
            }
        }
        /// <summary>
        /// Built from the enum name, so Png gives ".png".
        /// </summary>
        public string DefaultExtension => "." + this.imageFormatKind.ToString ().ToLowerInvariant ();
        /// <summary>
        /// True when no cabinet ID was given. That selects the internal command path; with an ID,
        /// CreateCommand opens that cabinet instead.
        /// </summary>
        public override bool IsInternal => this.CabinetReferenceId == null;
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetBarCode2DCommand (this, this.Context, cabinet.EntityId);
        }

        public override IInternalCommand CreateInternalCommand()
        {
            return new InternalBarcode2DCommand (this);
        }

        /// <summary>
        /// Appended to the usage line, for example "  sd barcode [OPTIONS]* IN-DECLARATION-FILE".
        /// </summary>
        protected override IEnumerable<string> ArgumentPrototypes
        {
            get
            {
                yield return "IN-DECLARATION-FILE";
            }
        }

        private readonly ImageFormatKind imageFormatKind;
        private readonly List<string> caseSpecs = new List<string>();
        private readonly List<string> employeeIds = new List<string>();
    }

    /// <summary>
    /// Options for the log verb; the cabinet reference ID is its only option besides help.
    /// </summary>
    public class CabinetLogOptions : CabinetCommandOptions, ICabinetLogOptions
    {
        internal const string Verb = "log";

        public CabinetLogOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            this.Arguments = this.Parse (args);
        }

        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetLogCommand (this, this.Context, cabinet.EntityId);
        }
    }

    public class CabinetReleaseCompletionOptions : CabinetCommandOptions, ICabinetReleaseCompletionOptions
    {
        internal const string Verb = "release";

        public CabinetReleaseCompletionOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            // Each --rcv occurrence is added to the list, so several receivers can be given.
            this.OptionSet.Add ("r|rcv=", "Case receiver specifications" + "\n" + "Exemple: --rcv=active\\1:avs", v => this.caseReceiverSpecs.Add (v));
            this.AddStatusPathOption ();
            this.AddFullStatusOption ();
            // Parse stores the leftover arguments in Arguments itself, so discarding the return
            // value here still sets them.
            this.Parse (args);
        }

        public IEnumerable<string> CaseReceiverSpecs => this.caseReceiverSpecs;
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetReleaseCompletionCommand (this, this.Context, cabinet.EntityId);
        }

        private readonly List<string> caseReceiverSpecs = new List<string> ();
    }

    public class CabinetMergeOptions : CabinetCommandOptions, ICabinetMergeOptions
    {
        internal const string Verb = "merge";

        public CabinetMergeOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            this.AddStatusPathOption ();
            this.AddFullStatusOption ();
            this.AddRunOption ();
            this.AddWaitOption ();
            // A flag with no value: the handler gets a non-null value when the switch is present.
            // NDesk also accepts a trailing "-" (as in --del-), which passes null and leaves it
            // false.
            this.OptionSet.Add ("d|del", "Delete merged swissdec folder", v => this.DeleteSource = v != null);
            Parse (args);
        }

        public bool DeleteSource { get; private set; }
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetMergeCommand (this, this.Context, cabinet.EntityId);
        }

        protected override IEnumerable<string> ArgumentPrototypes
        {
            get
            {
                yield return "SWISSDEC-FOLDER";
            }
        }
    }

    /// <summary>
    /// Base for verbs that write status files. StatusCount defaults to 1 and stays 1 unless the
    /// count option is registered and supplied.
    /// </summary>
    public abstract class StatusCommandOptions : CommandOptions, IStatusCommandOptions
    {
        protected StatusCommandOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.StatusCount = 1;
        }

        public string StatusPath { get; protected set; }
        public int StatusCount { get; protected set; }
        public bool FullStatus { get; protected set; }

        protected void AddStatusOptions()
        {
            this.AddStatusPathOption ();
            this.AddStatusCountOption ();
            this.AddFullStatusOption ();
        }

        protected void AddStatusPathOption()
        {
            // The trailing colon makes the value optional. A bare --status passes null, which is
            // stored as an empty string, so the request can be told apart from an unset (null)
            // path; the help text shows the default name pattern.
            this.OptionSet.Add ("s|status:", $"Status file path (./{this.CommandVerb}<n>.json)", v => this.StatusPath = v ?? string.Empty);
        }

        protected void AddFullStatusOption()
        {
            // Accepts the "+" and "-" flag suffixes mentioned in the help text: "-u-" leaves
            // FullStatus false.
            this.OptionSet.Add ("u|full", $"Creates full status file (-, +)", v => this.FullStatus = v != null);
        }

        protected void AddStatusCountOption()
        {
            // Per the help text, -n0 means running until completion rather than writing a fixed
            // number of files.
            this.OptionSet.Add<int> ("n|count=", "Number of status files to create (1)\n-n0 : stops when completed", v => this.StatusCount = v);
        }

    }

    /// <summary>
    /// Options for the check verb. Defaults are the distributor configuration, version V4, the
    /// production client kind and no delay.
    /// </summary>
    public class EngineCheckInteropOptions : StatusCommandOptions, IEngineCheckInteropOptions
    {
        internal const string Verb = "check";

        public EngineCheckInteropOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.Configuration = Configuration.Distributor;
            this.Version = SwissdecVersion.V4;
            this.ClientKind = ClientKind.Production;
            this.Delay = TimeSpan.Zero;
            // The culture is captured so that --dsep can install a modified clone for the rest of
            // the parse and the finally block can restore the original. NDesk runs handlers left
            // to right, so --dsep only affects --op2 or --delay values that come after it.
            var cultureInfo = Thread.CurrentThread.CurrentCulture;

            this.DecimalSeparator = cultureInfo.NumberFormat.NumberDecimalSeparator;
            this.OptionSet.Add ("dsep=", "Number Decimal separator (" + this.DecimalSeparator + ")", v =>
            {
                this.DecimalSeparator = v;
                // A clone is changed rather than the current culture, so the captured original
                // stays intact for the restore.
                var newCultureInfo = cultureInfo.Clone () as CultureInfo;
                newCultureInfo.NumberFormat.NumberDecimalSeparator = v;
                newCultureInfo.NumberFormat.CurrencyDecimalSeparator = v;
                Thread.CurrentThread.CurrentCulture = newCultureInfo;
            });
            this.OptionSet.Add<Configuration> ("p|piv=", "PIV server (debug, release, showcase, debugnext, debugpatch, distributorstable, distributornext)", v => this.Configuration = v);
            // The integer is cast straight to the version enum, for example 3 gives the value
            // numbered 3.
            this.OptionSet.Add<int> ("v|ver=", "PIV protocol (4, 3)", v => this.Version = (SwissdecVersion) v);

            this.OptionSet.Add<decimal> ("o|op2=", "Operand 2 (1.00)", v => this.Operand2 = v);

            // The value is in minutes, so 1.5 gives a 90-second delay.
            this.OptionSet.Add<double> ("d|delay=", "Local time delay (0 [mn])", v => this.Delay = TimeSpan.FromMinutes (v));

            this.AddStatusPathOption ();

            try
            {
                this.Arguments = this.Parse (args);
            }
            finally
            {
                // Runs even when parsing throws, so a failed parse never leaves the thread on the
                // modified culture.
                Thread.CurrentThread.CurrentCulture = cultureInfo;
            }
        }

        public Configuration Configuration { get; private set; }
        public SwissdecVersion Version { get; private set; }
        public ClientKind ClientKind { get; private set; }
        /// <summary>
        /// Stays null unless --op2 is given.
        /// </summary>
        public decimal? Operand2 { get; private set; }
        public string DecimalSeparator { get; private set; }
        public TimeSpan Delay { get; private set; }
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            return new EngineCheckInteropCommand (this, this.Context, Application.Current.Engine.EntityId);
        }

    }

    /// <summary>
    /// Options for the ping verb: one request, one-second period and no delay by default.
    /// </summary>
    public class EnginePingOptions : StatusCommandOptions, IEnginePingOptions
    {
        internal const string Verb = "ping";

        public EnginePingOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.Configuration = Configuration.Distributor;
            this.Version = SwissdecVersion.V4;
            this.Count = 1;
            this.Period = TimeSpan.FromSeconds (1);
            this.Delay = TimeSpan.Zero;

            this.OptionSet.Add<Configuration> ("p|piv=", "PIV server (debug, release)", v => this.Configuration = v);
            this.OptionSet.Add<int> ("v|ver=", "PIV protocol (4, 3)", v => this.Version = (SwissdecVersion) v);
            // Here -n sets the request count, not StatusCount; this class never registers the
            // status count option, so the two do not clash.
            this.OptionSet.Add<int> ("n|count=", "Number of requests to send", v => this.Count = v);
            // The value is in seconds, so 0.5 gives 500 milliseconds between requests.
            this.OptionSet.Add<double> ("t|period=", "Time between requests (1 [sc])", v => this.Period = TimeSpan.FromSeconds (v));
            this.OptionSet.Add<double> ("d|delay=", "Local time delay (0 [mn])", v => this.Delay = TimeSpan.FromMinutes (v));
            this.AddStatusPathOption ();

            this.Arguments = this.Parse (args);
        }

        public Configuration Configuration { get; private set; }
        public SwissdecVersion Version { get; private set; }
        public int Count { get; private set; }
        public TimeSpan Period { get; private set; }
        public TimeSpan Delay { get; private set; }
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            return new EnginePingCommand (this, this.Context, Application.Current.Engine.EntityId);
        }
    }

    /// <summary>
    /// Shared base for cabinet verbs. CabinetReferenceId stays null until the cabinet option is
    /// registered and given, and Run and Wait are set only by their optional helpers.
    /// </summary>
    public abstract class CabinetCommandOptions : StatusCommandOptions, ICabinetCommandOptions
    {
        public CabinetCommandOptions(object context, string cwd, IEnumerable<string> args)
        : base (context, cwd, args)
        {
        }

        public string CabinetReferenceId { get; private set; }
        public bool Run { get; protected set; }
        public bool Wait { get; protected set; }

        protected void AddRunOption()
        {
            this.OptionSet.Add ("run", "Run cases", v => this.Run = v != null);
        }

        protected void AddWaitOption(string helpPrefix = null)
        {
            // A non-null prefix is placed before the base text, giving for example "(Server) Wait
            // for completion".
            var help = string.Join (" ", EnumerableEx.Return ("Wait for completion").StartWith (helpPrefix).NonNull ());
            this.OptionSet.Add ("w|wait", help, v => this.Wait = v != null);
        }

        protected void AddCabinetReferenceIdOption(string helpPrefix = null)
        {
            var help = string.Join (" ", EnumerableEx.Return ("Cabinet reference ID").StartWith (helpPrefix).NonNull ());
            this.OptionSet.Add ("b|cab=", help, v => this.CabinetReferenceId = v);
        }
    }

    /// <summary>
    /// Options for the notify verb. Each of the four spec switches can be repeated and collects
    /// into its own list.
    /// </summary>
    public class CabinetNotifyOptions : CabinetCommandOptions, ICabinetNotifyOptions
    {
        internal const string Verb = "notify";

        public CabinetNotifyOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            this.AddStatusPathOption ();
            this.AddFullStatusOption ();

            this.OptionSet.Add ("ri=", "Result integrated specifications" + "\n" + "Exemple: --ri=active\\1:avs", v => this.resultIntegratedSpecs.Add (v));
            this.OptionSet.Add ("crs=", "Completion release started   specifications" + "\n" + "Exemple: --crs=active\\1:avs", v => this.completionStartedSpecs.Add (v));
            this.OptionSet.Add ("crc=", "Completion release completed specifications" + "\n" + "Exemple: --crc=active\\1:avs", v => this.completionCompletedSpecs.Add (v));
            this.OptionSet.Add ("rsm=", "Resume polling" + "\n" + "Exemple: --rsm=active\\1:avs", v => this.resumePollingSpecs.Add (v));

            this.Parse (args);
        }

        public IEnumerable<string> ResultIntegratedSpecs => this.resultIntegratedSpecs;
        public IEnumerable<string> CompletionStartedSpecs => this.completionStartedSpecs;
        public IEnumerable<string> CompletionCompletedSpecs => this.completionCompletedSpecs;
        public IEnumerable<string> ResumePollingSpecs => this.resumePollingSpecs;
        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetNotifyCommand (this, this.Context, cabinet.EntityId);
        }

        private readonly List<string> resultIntegratedSpecs = new List<string> ();
        private readonly List<string> completionStartedSpecs = new List<string> ();
        private readonly List<string> completionCompletedSpecs = new List<string> ();
        private readonly List<string> resumePollingSpecs = new List<string> ();
    }

    public class CabinetCompleteOptions : CabinetCommandOptions, ICabinetCompleteOptions
    {
        /// <summary>
        /// The "run" verb belongs to this class and leads to a CabinetCompleteCommand; it is
        /// separate from the --run flag used by merge.
        /// </summary>
        internal const string Verb = "run";

        public CabinetCompleteOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            // Registers -s, -n and -u together.
            this.AddStatusOptions ();
            this.AddWaitOption ();
            this.Arguments = this.Parse (args);
        }

        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetCompleteCommand (this, this.Context, cabinet.EntityId);
        }
    }

    public class CabinetStowOptions : CabinetCommandOptions, ICabinetStowOptions
    {
        internal const string Verb = "stow";

        public CabinetStowOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            this.AddStatusPathOption ();
            this.AddFullStatusOption ();
            this.Parse (args);
        }

        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetStowCommand (this, this.Context, cabinet.EntityId);
        }
    }

    public class CabinetGetStatusOptions : CabinetCommandOptions, ICabinetGetStatusOptions
    {
        internal const string Verb = "status";

        /// <summary>
        /// Options for the status verb. The output path comes from the single optional positional
        /// argument, not from --status, which is never registered here.
        /// </summary>
        public CabinetGetStatusOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.AddCabinetReferenceIdOption ();
            this.AddStatusCountOption ();
            this.AddFullStatusOption ();

            this.Arguments = this.Parse (args);

            if (this.Arguments.Count () > 1)
            {
                throw new CommandLineException (this, "Too many arguments");
            }

            // "sd status out.json" gives "out.json"; "sd status" gives an empty string.
            this.StatusPath = this.Arguments.SingleOrDefault () ?? string.Empty;
        }

        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            var cabinet = Application.Current.Engine.OpenCabinet (this.CabinetReferenceId);
            return new CabinetGetStatusCommand (this, this.Context, cabinet.EntityId);
        }

        protected override IEnumerable<string> ArgumentPrototypes
        {
            get
            {
                yield return "[OUT-STATUS-FILE]";
            }
        }

    }

    /// <summary>
    /// Base for all verbs. It keeps the context, working directory and full command line, owns the
    /// OptionSet, and every subclass inherits -h.
    /// </summary>
    public abstract class CommandOptions : ICommandOptions
    {
        private readonly OptionSet optionSet;

        public abstract string CommandVerb { get; }

        protected CommandOptions(object context, string cwd, IEnumerable<string> args)
        {
            this.Context = context;
            this.CurrentWorkingDirectory = cwd;
            this.CommandLine = args;

            // Help is registered first, before any subclass switches.
            this.optionSet = new OptionSet {
                { "h|help", "Show this message", v => this.Help = v != null }
            };
        }

        public object Context { get; private set; }

        public string CurrentWorkingDirectory { get; private set; }
        public bool Help { get; private set; }
        public virtual bool IsInternal => false;

        public void ShowHelp()
        {
            Con.WriteLine (ConsoleColor.Cyan, Application.GetBanner () + this.GetUsage ());
        }

        /// <summary>
        /// Verbs that do not override this fail with the verb named in the message.
        /// </summary>
        public virtual ICommand CreateCommand()
        {
            throw new InvalidOperationException ($"Command not binded : '{this.CommandVerb}'");
        }

        public virtual IInternalCommand CreateInternalCommand()
        {
            throw new InvalidOperationException ($"Internal command not binded : '{this.CommandVerb}'");
        }

        public IEnumerable<string> CommandLine { get; private set; }
        public IEnumerable<string> Arguments { get; protected set; }

        /// <summary>
        /// The message is followed by a blank line and then the full usage block.
        /// </summary>
        public string CreateParsingErrorMessage(string innerMessage)
        {
            var output = new System.IO.StringWriter ();

            this.WriteParsingError (innerMessage, output);

            return output.ToString ();
        }

        protected OptionSet OptionSet => this.optionSet;
        protected virtual IEnumerable<string> ArgumentPrototypes => Enumerable.Empty<string> ();

        /// <summary>
        /// The first element is the verb and is skipped; for example ["merge","-b","X","dir"] hands
        /// "-b X dir" to NDesk, which returns ["dir"]. The result is assigned to Arguments and also
        /// returned.
        /// </summary>
        protected IEnumerable<string> Parse(IEnumerable<string> args)
        {
            try
            {
                return this.Arguments = this.ValidateArguments (this.OptionSet.Parse (args.Skip (1)));
            }
            catch (OptionException e)
            {
                throw new CommandLineException (this, e);
            }
        }

        /// <summary>
        /// Anything NDesk left over that starts with "-" is treated as an unknown option, so a
        /// positional value beginning with a dash is rejected as well.
        /// </summary>
        private IEnumerable<string> ValidateArguments(IEnumerable<string> args)
        {
            args.ForEach (arg =>
            {
                if (arg.StartsWith ("-"))
                    throw new CommandLineException (this, "unknown option " + arg);
            });

            return args;
        }

        private string GetUsage()
        {
            var output = new System.IO.StringWriter ();
            this.WriteUsage (output);
            return output.ToString ();
        }

        private void WriteParsingError(string message, System.IO.TextWriter output)
        {
            output.WriteLine (message);
            output.WriteLine ();

            this.WriteUsage (output);
        }

        /// <summary>
        /// Writes the usage line, for example "  sd status [OPTIONS]* [OUT-STATUS-FILE]", followed
        /// by the option descriptions.
        /// </summary>
        private void WriteUsage(System.IO.TextWriter output)
        {
            output.WriteLine ("Usage:");

            var prototype = string.Join (" ", new[] { "  sd", this.CommandVerb, "[OPTIONS]*" }.Concat (this.ArgumentPrototypes));
            output.WriteLine (prototype);
            output.WriteLine ();
            output.WriteLine ("Options:");
            output.Write (this.OptionSet.GetDescription ());
        }
    }

    /// <summary>
    /// Options for the exit verb. It has no switches besides help, and its command targets the
    /// application's own entity ID.
    /// </summary>
    public class ApplicationExitOptions : CommandOptions, IApplicationExitOptions
    {
        internal const string Verb = "exit";

        public ApplicationExitOptions(object context, string cwd, IEnumerable<string> args)
            : base (context, cwd, args)
        {
            this.Arguments = this.Parse (args);
        }

        public override string CommandVerb => Verb;

        public override ICommand CreateCommand()
        {
            return new ApplicationExitCommand (this, Application.Current.EntityId);
        }
    }
}
