/*
 * Bit flags that qualify a time result. Several can be combined in one value, such as a fall
 * recorded with a manual time.
 */
using System;
using Google.Protobuf.Reflection;

namespace FenraTor.Port.Concrete.Protocols.Competition.KNSB.Models
{
    [Flags]
    public enum TimeInfo
    {
        /// <summary>
        /// Zero means no flag is set; Fall plus PersonalBest gives 5.
        /// </summary>
        None = 0,
        // 転倒
        Fall = 0b0000_0001,
        // 再スタート
        Restart = 0b0000_0010,
        // 自己記録
        PersonalBest = 0b0000_0100,
        // コースレコード
        TrackRecord = 0b0000_1000,
        // 国内記録
        NationalRecord = 0b0001_0000,
        // 世界記録
        WorldRecord = 0b0010_0000,
        // 競技外
        OutOfCompetition = 0b0100_0000,
        // 手記録
        ManualTime = 0b1000_0000,
        // コースレコード年齢
        TrackRecordAge = 0b1_0000_0000,
    }
}
