/*
 * Replaces the weather and ice conditions of one competition on the result API. It fetches the
 * competition detail by IsuId and ScheduleNumber, swaps its condition list for the command's, and
 * sends the whole detail back with a PUT.
 */
using System.Threading.Tasks;
using RestSharp;
using FenraTor.API.Client;
using FenraTor.API.Model;
using FenraTor.Dialog.Commands;
using FenraTor.Infrastructure.Interfaces;
using AutoMapper;

namespace FenraTor.Dialog.CommandHandlers;

public class UploadConditionsCommandHandler : IAppAsyncCommandHandler<UploadConditionsCommand>
{
    private readonly IResultApiClient _apiClient;

    public UploadConditionsCommandHandler(IResultApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<int> HandleAsync(UploadConditionsCommand command)
    {
        var competitionDetail = await _apiClient.CompetitionDetailEndPointAsync(command.IsuId, command.ScheduleNumber);
        
        // Returns -1 without sending anything when no detail comes back; 0 means the PUT was sent.
        if (competitionDetail == null)
        {
            return -1;
        }

        // The list is cleared rather than merged, so a condition that is not in the command is
        // dropped on upload.
        competitionDetail.Conditions.Clear();
        
        foreach (var condition in command.Conditions)
        {
            // Each timestamp is converted to UTC before it is sent.
            competitionDetail.Conditions.Add(new ApiCondition
            {
                AirTemperature = condition.AirTemperature,
                Occasion = condition.OccasionDbValue,
                IceTemperature = condition.IceTemperature,
                TimeStamp = condition.TimeStamp.ToUniversalTime(),
                Humidity = condition.Humidity
            });
        }

        await _apiClient.CompetitionDetailEndPointAsync(command.IsuId, command.ScheduleNumber, competitionDetail, Method.PUT);

        return 0;
    }
}
