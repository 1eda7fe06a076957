/*
 * Declares a championship controller class that has no fields, members or behavior.
 */
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Controllers
{
  public class ChampionshipController
  {
  }
}
