/*
 * Icon kinds for the confirmation dialog; None shows no image.
 */
namespace FenraTor.Infrastructure.Controls.MessageBox
{
    public enum MessageBoxImage
    {
        None,
        Warning,
        Information,
        Question,
        Error
    }
}
