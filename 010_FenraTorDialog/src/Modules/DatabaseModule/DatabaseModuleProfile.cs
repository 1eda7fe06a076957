/*
 * Configures AutoMapper so individual and team records both become RecordListItem rows for one
 * record list. Individual rows take holder name, country and category from the linked Skater, with
 * gender serving as the category. Team rows take them from the record itself. Other members map by
 * matching names.
 */
using AutoMapper;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using Xceed.Wpf.Toolkit;

namespace FenraTor.Dialog.Modules.DatabaseModule;

public class DatabaseModuleProfile : Profile
{
    public DatabaseModuleProfile()
    {

        // IsTeam is ignored in both maps, so the mapping alone doesn't mark which rows are teams.
        CreateMap<IndividualRecord, RecordListViewModel.RecordListItem>()
            .ForMember(dest => dest.RecordHolder, opt => opt.MapFrom(src => src.Skater.FullName))
            .ForMember(dest => dest.RecordCountry, opt => opt.MapFrom(x => x.Skater.Country))
            .ForMember(dest => dest.Category, opt => opt.MapFrom(src => src.Skater.Gender))
            .ForMember(dest => dest.IsTeam, opt => opt.Ignore());

        CreateMap<TeamRecord, RecordListViewModel.RecordListItem>()
            .ForMember(dest => dest.RecordHolder, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.RecordCountry, opt => opt.MapFrom(src => src.Country))
            .ForMember(dest => dest.Category, opt => opt.MapFrom(src => src.Category))
            .ForMember(dest => dest.IsTeam, opt => opt.Ignore());

    }
}
