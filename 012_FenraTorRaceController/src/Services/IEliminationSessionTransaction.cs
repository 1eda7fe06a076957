/*
 * Disposable transaction for an elimination session, finished by calling Commit.
 */
using System;

namespace FenraTor.RaceController.Services
{
    internal interface IEliminationSessionTransaction : IDisposable
    {
        void Commit();
    }
}
