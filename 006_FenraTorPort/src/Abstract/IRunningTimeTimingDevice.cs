/*
 * Adds one event, raised with RunningTimeUpdateEventArgs, to the common timing device members, so
 * callers can subscribe to running time updates without knowing the concrete clock.
 */
using System;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Port.Abstract
{
    public interface IRunningTimeTimingDevice
        : ITimingDevice
    {
        /// <summary>
        /// 走行タイム更新イベント。
        /// </summary>
        event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;
    }
}
