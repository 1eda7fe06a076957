/*
 * Picks the Word template and output file name for the detailed championship standings. The
 * template depends on the number of championship stages and on whether results are grouped by age
 * category. The rest of the generation is inherited from ClassificationDocumentGenerator.
 */
using FenraTor.DAL;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;

namespace FenraTor.Printing.ViewModels
{
    public class ClassificationDetailedDocumentGenerator : ClassificationDocumentGenerator
    {
        public ClassificationDetailedDocumentGenerator(IAppContext appContext, PrintContext printContext): base(appContext, printContext)
        {
        }

        protected override string TemplateName
        {
            get
            {
                // With 3 stages and grouping on, the name is
                // championship_detail_3_stages_by_age_category.docx. A null championship, or a
                // count outside 2 to 4, falls back to the default templates.
                switch (Championship?.Stages.Count ?? 0)
                {
                    case 2:
                    case 3:
                    case 4:
                        return GroupByCategory
                            ? $"championship_detail_{Championship?.Stages.Count}_stages_by_age_category.docx"
                            : $"championship_detail_{Championship?.Stages.Count}_stages.docx";
                    default:
                        return GroupByCategory
                            ? "championship_detail_default_by_age_category.docx"
                            : "championship_detail_default.docx";
                }
            }
        }

        /// <summary>
        /// The suffix is whatever DbEnum.GetDbValue returns for the selected category.
        /// </summary>
        public override string FileName => "Standing_detailed_" + DbEnum.GetDbValue(SelectedCategory);
    }
}
