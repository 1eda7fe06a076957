namespace FenraTor.Port.Concrete.Protocols.Competition.KNSB.Models
{
    /// <summary>
    /// Sent once after connecting, so the KNSB system knows which application is listening.
    /// </summary>
    public class HandShake
    {
        public string ApplicationName { get; set; }
        public string InstanceName { get; set; }
        public string Version { get; set; }
    }
}
