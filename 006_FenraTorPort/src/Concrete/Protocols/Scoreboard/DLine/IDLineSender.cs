using System;

namespace FenraTor.Port.Concrete.Protocols.Scoreboard.DLine
{
    /// <summary>
    /// D-LINE 2.0プロトコル送信インターフェース
    /// </summary>
    public interface IDLineSender : IDisposable
    {
        /// <summary>
        /// シリアルポートを開く
        /// </summary>
        /// <param name="portName">ポート名（例: "COM3"）</param>
        /// <param name="baudRate">ボーレート</param>
        void Open(string portName, int baudRate);

        /// <summary>
        /// パケットを送信する
        /// </summary>
        /// <param name="packet">送信するパケット文字列</param>
        void Send(string packet);

        /// <summary>
        /// シリアルポートを閉じる
        /// </summary>
        void Close();
    }
}
