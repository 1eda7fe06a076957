/*
 * Carries one parsed running-time message to the skating clock's subscribers.
 */
namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public class ScgRunningTimeEventArgs
    {
        public RunningTimeMessage? RunningTimeMessage { get; set; }
    }
}
