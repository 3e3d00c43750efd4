namespace DentalNesting.InterOp
{
    /// <summary>
    /// Named message kinds for the NestingToMDW writer. Each value equals the MessageType it is
    /// sent as, so a status message is a main step message.
    /// </summary>
    public static class NestingTextMessage
    {
        public enum eTextMessageType
        {
            Status = (int)MessageType.MainStepMessage,
        }
    }
}
