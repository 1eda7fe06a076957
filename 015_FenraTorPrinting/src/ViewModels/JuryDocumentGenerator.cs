/*
 * Produces the judge protocol from the draw data. It picks a Word template per distance and adds
 * the protocol title, laps-to-go, notes and instruction captions to the header built by the base
 * draw generator.
 */
using System.Collections.Generic;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;

namespace FenraTor.Printing.ViewModels
{
    public class JuryDocumentGenerator(IAppContext appContext, PrintContext printContext) : DrawDocumentGenerator(appContext, printContext)
    {

        /// <summary>
        /// A DistanceId of 3 gives "jury_3.docx". If SelectedCompetition is null, the null operand
        /// concatenates as empty, giving "jury_.docx".
        /// </summary>
        protected override string TemplateName => "jury_" + SelectedCompetition?.Distance.DistanceId + ".docx";

        protected override string DocumentName => "judge_protocol";

        protected override Dictionary<string, string> GetTableHeader(bool isChampionship)
        {
            var header = base.GetTableHeader(isChampionship);
            header["_judgeProtocolName"] = ResourceManager.GetString("Print_JudgeProtocol_DocumentName");
            header["_lapsToGo"] = ResourceManager.GetString("Print_JudgeProtocol_LapsToGo");
            header["_notesHeader"] = ResourceManager.GetString("Print_Notes");
            header["_instructions"] = ResourceManager.GetString("Print_JudgeProtocol_Instructions");
            return header;
        }
    }
}
