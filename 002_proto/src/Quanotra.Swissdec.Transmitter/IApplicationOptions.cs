/*
 * Declares the option sets of the commands as a hierarchy of read-only interfaces. Status options
 * extend ICommandOptions. Cabinet options add a cabinet reference and the Run and Wait flags to
 * the status options, and each cabinet command's interface adds its own values on top.
 * IEngineCheckInteropOptions and IEnginePingOptions take only the status options,
 * IApplicationExitOptions takes only ICommandOptions, and IEngineSettingsOptions extends nothing.
 * The empty interfaces add no members, so a command that needs only inherited options still has a
 * type of its own.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using Quanotra.Swissdec.Services;

namespace Quanotra.Swissdec.Transmitter
{
    public interface IStatusCommandOptions : ICommandOptions
    {
        IEnumerable<string> Arguments { get; }
        string StatusPath { get; }
        int StatusCount { get; }
        bool FullStatus { get; }
    }

    public interface ICabinetCommandOptions : IStatusCommandOptions
    {
        string CabinetReferenceId { get; }
        bool Run { get; }
        bool Wait { get; }
    }

    public interface IEngineOpenCabinetOptions : ICabinetCommandOptions
    {
        bool InstantiateCantonsOfTaxation { get; }
        CaseSettings DefaultCaseSettings { get; }
        CompletionKind CompletionKind { get; }
        ResultIntegrationServiceKind ResultIntegrationServiceKind { get; }
        ClientKind ClientKind { get; }
        IntPtr ClientWipcHandle { get; }
        IScheduler Scheduler { get; }
    }

    /// <summary>
    /// Empty, so the close command has a distinct type over the cabinet options.
    /// </summary>
    public interface IEngineCloseCabinetOptions : ICabinetCommandOptions
    {
    }

    public interface ICabinetCreateCaseOptions : ICabinetCommandOptions
    {
        IEnumerable<string> ReceiverSpecs { get; }
        string CaseToSubstituteSpec { get; }
        CaseSettings CaseSettings { get; }
        /// <summary>
        /// Nullable, so null can stand for a flag that was not given.
        /// </summary>
        bool? TestCase { get; }
    }

    public interface IBarcode2DOptions : ICabinetCommandOptions
    {
        IEnumerable<string> EmployeeIds { get; }
        string OutputPath { get; }
        IEnumerable<string> CaseSpecs { get; }
        /// <summary>
        /// The image format is System.Drawing's ImageFormat, and the default extension is a
        /// separate string beside it.
        /// </summary>
        System.Drawing.Imaging.ImageFormat ImageFormat { get; }
        string DefaultExtension { get; }
    }

    public interface ICabinetLogOptions : ICabinetCommandOptions
    {
    }

    public interface ICabinetReleaseCompletionOptions : ICabinetCommandOptions
    {
        IEnumerable<string> CaseReceiverSpecs { get; }
    }

    public interface ICabinetMergeOptions : ICabinetCommandOptions
    {
        bool DeleteSource { get; }
    }

    public interface IEngineCheckInteropOptions : IStatusCommandOptions
    {
        Configuration Configuration { get; }
        SwissdecVersion Version { get; }
        ClientKind ClientKind { get; }
        /// <summary>
        /// Nullable like TestCase, so the second operand may be absent.
        /// </summary>
        decimal? Operand2 { get; }
        string DecimalSeparator { get; }
        TimeSpan Delay { get; }
    }

    public interface IEnginePingOptions : IStatusCommandOptions
    {
        Configuration Configuration { get; }
        SwissdecVersion Version { get; }
        int Count { get; }
        /// <summary>
        /// Count, Period and Delay are separate values; Period and Delay are both given as
        /// TimeSpan.
        /// </summary>
        TimeSpan Period { get; }
        TimeSpan Delay { get; }
    }

    public interface ICabinetNotifyOptions : ICabinetCommandOptions
    {
        IEnumerable<string> ResultIntegratedSpecs { get; }
        IEnumerable<string> CompletionStartedSpecs { get; }
        IEnumerable<string> CompletionCompletedSpecs { get; }
        IEnumerable<string> ResumePollingSpecs { get; }
    }

    public interface ICabinetCompleteOptions : ICabinetCommandOptions
    {
    }

    public interface ICabinetStowOptions : ICabinetCommandOptions
    {
    }

    public interface ICabinetGetStatusOptions : ICabinetCommandOptions
    {
    }

    public interface IApplicationExitOptions : ICommandOptions
    {
    }

    /// <summary>
    /// The engine settings given on the "sd" command line.
    /// </summary>
    public interface IEngineSettingsOptions
    {
        bool SslValidation { get; }
    }
}
