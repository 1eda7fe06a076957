using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.Port.Concrete.Protocols.Scoreboard.Venus7000
{
    /// <summary>
    /// VENUS 7000送信インターフェース
    /// </summary>
    public interface IVenus7000Sender : IDisposable
    {
        /// <summary>
        /// パケットを送信する
        /// </summary>
        /// <param name="address">送信先IPアドレス</param>
        /// <param name="mainPort">メインパケット送信ポート</param>
        /// <param name="timingPort">タイミングパケット送信ポート</param>
        /// <param name="mainPacket">メインパケット</param>
        /// <param name="timingPacket">タイミングパケット</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        Task SendAsync(string address, int mainPort, int timingPort, byte[] mainPacket, byte[]? timingPacket, CancellationToken cancellationToken);
    }
}
