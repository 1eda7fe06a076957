/*
 * Gives an outgoing message one way to render itself as text.
 */
namespace FenraTor.Port.Abstract
{
    public interface IMessage
    {
        string ToDataString();
    }
}
