namespace FenraTor.Port.Concrete.Protocols.Competition.KNSB.Models
{
    /// <summary>
    /// Read first from every KNSB message to learn its kind before the full message is read.
    /// </summary>
    public class MessageType
    {
        public string TypeName { get; set; }
    }
}
