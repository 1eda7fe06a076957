// The update feed of the photo-finish program, as 007 and 009 have theirs.
using System;
using FenraTor.Infrastructure.Services.Updates;

namespace FenraTor.PhotoFinish;

internal static class UpdateConfiguration
{
    /// <summary>
    /// Application id, package id, update feed URL and a five second delay before the automatic check.
    /// </summary>
    public static ApplicationUpdateOptions Create()
        => new(
            "FenraTor.PhotoFinish",
            "BelbeNix.FenraTor.PhotoFinish",
            new Uri("https://deploy.belbenix.com/FenraTor_PhotoFinish/velopack"),
            TimeSpan.FromSeconds(5));
}
