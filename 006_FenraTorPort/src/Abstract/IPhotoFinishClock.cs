/*
 * Adds a photo-finish passage event to the common timing device members.
 */
using System;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;

namespace FenraTor.Port.Abstract
{
    public interface IPhotoFinishClock
        : ITimingDevice
    {
        event EventHandler<PhotoFinishPassageEventArgs> Passing;
    }
}
