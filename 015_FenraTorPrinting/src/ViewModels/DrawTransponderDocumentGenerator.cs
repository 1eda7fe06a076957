/*
 * Specializes the draw document into a transponder list by switching on the inherited
 * ShowTransponders flag and naming the output "Transponders". It also reuses the base table
 * header, relabeling the "_champ" column with the transponder caption and blanking "_pb".
 */
using System.Collections.Generic;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;

namespace FenraTor.Printing.ViewModels
{
    public class DrawTransponderDocumentGenerator : DrawDocumentGenerator
    {
        public DrawTransponderDocumentGenerator(IAppContext appContext, PrintContext printContext)
            : base(appContext, printContext)
        {
            ShowTransponders = true;
        }

        protected override string DocumentName => "Transponders";

        protected override Dictionary<string, string> GetTableHeader(bool isChampionship)
        {
            var header = base.GetTableHeader(isChampionship);
            header["_champ"] = ResourceManager.GetString("Print_Draw_Transponder");
            header["_pb"] = string.Empty;
            return  header;
        }
    }
}
