/*
 * Disposable transaction for result calculation, finished by calling Commit.
 */
using System;

namespace FenraTor.RaceController.Services.Results
{
    internal interface IResultCalculationTransaction : IDisposable
    {
        void Commit();
    }
}
