/*
 * View model for the World Cup view; its constructor is empty and it declares no members or state.
 */
using FenraTor.Infrastructure;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels;

public class WorldCupViewModel : ViewModel
{
    public WorldCupViewModel()
    {
    }
}
