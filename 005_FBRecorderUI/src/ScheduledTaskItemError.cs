/*
 * Names the error states of a scheduled task item; None, being zero, is the default.
 */
namespace FBRecorderUI
{
    public enum ScheduledTaskItemError
    {
        None,
        RecordingAreaIncorrect,
        InRecordState,
        UiInUse,
        SessionLocked,
        TimePassedOnAppStart,
    }
}
