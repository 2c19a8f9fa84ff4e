/*
 * Declares byte-backed enumerations for LED modes, log thresholds and severities, and prompt
 * dialog buttons, button sets and icons.
 */
namespace Utilities
{
    public enum LEDMode : byte { Solid, Flash, Railroad }

    public enum LogEventThresholdType : byte { Debug, Verbose, Info, Warning, Error }

    public enum LogEventThreshold : byte { LowThresholdValue, HighThresholdValue }

    public enum LogEventSevereLevelType : byte { Info, Warning, Error }

    public enum PromptFormButton : byte { Ok, No, Cancel, Yes, Save, NoSave, Retry, Delete }

    public enum PromptFormButtonConfig : byte { Ok, OkCancel, YesNo, YesNoCancel, SaveNoSaveCancel, RetryCancel, DeleteCancel }

    /// <summary>
    /// None is declared last, so its value is 6, while an uninitialised PromptFormIcon defaults to
    /// zero, which is Tick.
    /// </summary>
    public enum PromptFormIcon : byte { Tick, Cross, Question, Info, Warning, Exclamation, None}
}
