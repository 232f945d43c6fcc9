namespace enova365.Mailer.API
{
    /// <summary>
    /// The result of ApiModel.SendMail: whether it succeeded, and the message.
    /// </summary>
    public class OperationStatus
    {
        public OperationStatus(bool status, string msg)
        {
            Status = status;
            Msg = msg;
        }

        public bool Status { get; }
        public string Msg { get; }
    }
}
