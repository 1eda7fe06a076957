/*
 * Lists document kinds as a plain enum without storage codes.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    public enum DocumentTypes
    {
        Generic,
        Draw,
        Result,
        LapTime,
        WorldCup,
        Classification
    }
}
