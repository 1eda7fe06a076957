/*
 * Declares two internal enums; OpticalCell lists Unknown first, so Unknown is its default value.
 */
namespace FenraTor.ImportExport.Services;

internal enum OpticalCell
{
    Unknown,
    Inner,
    Outer,
}

internal enum TimingPair
{
    OpticalTransponder,
    OpticalPhotoFinish,
    TransponderPhotoFinish,
    OpticalCompetition,
    TransponderCompetition,
    PhotoFinishCompetition,
}
