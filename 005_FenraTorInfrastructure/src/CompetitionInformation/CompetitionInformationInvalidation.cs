/*
 * Invalidates cached competition information whenever an entity is persisted. An event clears its
 * event's entry, and a competition clears its own entry within its event. A track, official or
 * record clears the currently selected event, if one is set. Entities of any other type are
 * ignored, and failures are logged as warnings instead of escaping, because an async void method
 * gives callers no task to observe.
 */
using System;

namespace FenraTor.Infrastructure.CompetitionInformation
{
   public sealed class CompetitionInformationInvalidation : ICompetitionInformationInvalidation
   {
      private readonly Interfaces.IAppContext _app;
      private readonly ICompetitionInformationProvider _provider;

      public CompetitionInformationInvalidation(Interfaces.IAppContext app, ICompetitionInformationProvider provider)
      {
         _app = app;
         _provider = provider;
      }

      public async void Persisted(object entity)
      {
         try
         {
            switch (entity)
            {
               case DAL.Entities.Event persistedEvent:
                  await _provider.InvalidateAsync(persistedEvent.EventId);
                  break;
               case DAL.Entities.Competition persistedCompetition:
                  await _provider.InvalidateAsync(persistedCompetition.EventId, persistedCompetition.CompetitionId);
                  break;
               // These three types are scoped to the selected event from the app context; with no
               // event selected, nothing is invalidated.
               case DAL.Entities.Track:
               case DAL.Entities.Official:
               case DAL.Entities.Record:
                  if (_app.SelectedEvent is { } selectedEvent)
                  {
                     await _provider.InvalidateAsync(selectedEvent.EventId);
                  }

                  break;
            }
         }
         catch (Exception exception)
         {
            FenraTorEventSource.Log.Warning($"Error refreshing competition information: {exception}");
         }
      }
   }
}
