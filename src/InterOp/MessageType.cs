namespace DentalNesting.InterOp
{
    /// <summary>
    /// Kinds of text messages sent by the CNC interop writers, passed as the int messageType of
    /// SendTextMessage. A main step message becomes the current step text and clears the progress
    /// text; a progress message only replaces the progress text and is shown without the
    /// reconstruction display suffix; a log-only message is stored and logged but raises no
    /// progress update.
    /// </summary>
    public enum MessageType
    {
        LogOnly = 0,
        MainStepMessage = 1,
        ProgressMessage = 2,
    }
}
