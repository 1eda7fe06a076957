/*
 * Builds the update options (application name, package id, feed address and a five-second delay
 * before the automatic check) as a new object on each call.
 */
using System;
using FenraTor.Infrastructure.Services.Updates;

namespace FenraTor
{
    internal static class UpdateConfiguration
    {
        public static ApplicationUpdateOptions Create()
        {
            return new ApplicationUpdateOptions(
                ApplicationName: "FenraTor",
                PackageId: "BelbeNix.FenraTor",
                FeedUri: new Uri("https://deploy.example/FenraTor/velopack"),
                AutomaticCheckDelay: TimeSpan.FromSeconds(5));
        }
    }
}
