/*
 * Builds the update options used at startup: the app id, the package id, the Velopack feed URI and
 * a five-second TimeSpan.
 */
using System;
using FenraTor.Infrastructure.Services.Updates;

namespace FenraTor.Scoreboard;

internal static class UpdateConfiguration
{
    public static ApplicationUpdateOptions Create()
        => new(
            "FenraTor.Scoreboard",
            "BelbeNix.FenraTor.Scoreboard",
            new Uri("https://deploy.belbenix.com/FenraTor_Scoreboard/velopack"),
            TimeSpan.FromSeconds(5));
}
