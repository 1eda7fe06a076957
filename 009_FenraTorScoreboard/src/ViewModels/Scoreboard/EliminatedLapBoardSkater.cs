/*
 * Builds a display row for an eliminated skater on the lap board, copying the participant's
 * numbers and country and composing an upper-case short name from the first-name initial and the
 * last name.
 */
using System;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public sealed class EliminatedLapBoardSkater
{
    public EliminatedLapBoardSkater(RaceSnapshotParticipant participant)
    {
        Cnr = participant.Cnr;
        CapNumber = participant.CapNumber;
        var firstName = participant.FirstName?.Trim();
        // GetNextTextElement takes the first whole text element, so a letter with combining marks
        // stays intact; "anna" and "smith" give "A. SMITH", while a missing first name gives only
        // the last name.
        var initial = string.IsNullOrEmpty(firstName)
            ? string.Empty
            : System.Globalization.StringInfo.GetNextTextElement(firstName).ToUpperInvariant() + ". ";
        ShortName = (initial + participant.LastName?.Trim()).Trim().ToUpperInvariant();
        CountryCode = participant.Country;
    }

    public int Cnr { get; }
    public int CapNumber { get; }
    public string ShortName { get; }
    public string CountryCode { get; }
}
