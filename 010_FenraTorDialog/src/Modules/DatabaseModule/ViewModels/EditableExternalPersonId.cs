/*
 * Holds one editable external identifier and maps its source enum to the short code stored in the
 * database, throwing for any unmapped value.
 */
using System;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

public class EditableExternalPersonId
{
	public ExternalPersonSource Source { get; set; }
	public string? Identifier { get; set; }

	public string DatabaseSourceValue
	{
		get
		{
			return Source switch
			       {
				       ExternalPersonSource.SpeedSkatingResults => "ssr",
				       ExternalPersonSource.SpeedSkatingNews => "ssn",
				       _ => throw new ArgumentOutOfRangeException()
			       };
		}
	}
}
