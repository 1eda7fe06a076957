/*
 * Timing device kinds offered for selection. Values are implicit and count from 0 in declaration
 * order, so inserting or reordering members changes the number of every later member wherever that
 * number is stored or used as an index.
 */
namespace FenraTor.Infrastructure.Interfaces
{
    public enum ClockChoice
    {
        AlgeTimyUsb,
        AlgeTimySerial,
        AlgeTimyUdpclient,
        AlgeTdCSerial,
        AlgeTdCDualSerial,
        FdsTBox,
        LynxResult,
        MyLapsX2Transponder,
        MyLapsX2Optical,
        AmbNetwork,
        LifFileReader,
        LynxScoreboardStream,
        ScgDbPhotoReader,
        SeikoDisplayBus,
        PelvaNorSerial,
        PelvaNorTcpServer,
        StQuantumSerial,
        StQuantumTcpClient,
        MicroGateRei2,
        FenraTorTransponderServer,
        PelvaNorUbidium,
        VantageTimer,
        VantagePhoto,
        StOlympicOptical,
        StOlympicTransponder,
        StOlympicPhotoFinish,
        FenraTorCompetitionClock
    }
}
