/*
 * Builds a printable document in four steps: load a named template, merge fixed header fields,
 * then let a subclass query the database and merge its own data. GenerateDocument calls
 * GetQueryable, FilterQueryable, OrderQueryable and MergeDocument in that order, all with one
 * database context that lives only for that call. A field-merging handler turns a pageNumber field
 * into page and page-count fields and inserts Picture values as images. Helpers format event and
 * competition headers, dates and revision file suffixes from the shared PrintContext selection.
 */
using GemBox.Document;
using GemBox.Document.MailMerging;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.Resources.I18N;
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows;
using FenraTor.Printing.Services;

namespace FenraTor.Printing.ViewModels.Abstract
{
    /// <summary>
    /// Defines the <see cref="BaseDocumentGenerator" />
    /// </summary>
    public abstract class BaseDocumentGenerator<T> : BindableBase, IDocumentGenerator where T : class
    {
        #region Fields
        /// <summary>
        /// Shared by every generator; GetString looks up the Strings resources for the current UI
        /// culture.
        /// </summary>
        protected static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));
        protected readonly IAppContext AppContext;
        protected readonly PrintContext PrintContext;
        protected readonly PrintService PrintService;
        /// <summary>
        /// Matches a file name made of word characters and spaces with a png, jpg, jpeg or gif
        /// extension, for example "Logo 1.png".
        /// </summary>
        protected readonly Regex LogoFieldNameRegex = new(@"^[\w\s]+\.(png|jpe?g|gif)$");
        #endregion

        /// <summary>
        /// The app context must also implement IFenraTorContext, or the cast that builds the
        /// print service throws InvalidCastException.
        /// </summary>
        protected BaseDocumentGenerator(IAppContext appContext, PrintContext printContext)
        {
            this.AppContext = appContext;
            this.PrintContext = printContext;
            this.PrintService = new PrintService((IFenraTorContext)appContext);
        }

        #region Properties

        protected Categories? SelectedCategory => PrintContext.Category;
        protected Divisions? SelectedDivision => PrintContext.Division;
        /// <summary>
        /// A missing competition id becomes 0 instead of null.
        /// </summary>
        protected int SelectedCompetitionId => PrintContext.CompetitionId ?? default;
        protected PrintVersions? SelectedPrintVersion => PrintContext.PrintVersion;
        protected bool GroupByCategory => PrintContext.GroupByCategory;

        #endregion

        #region Abstract Properties

        protected abstract string TemplateName { get; }
        public abstract string FileName { get; }
        public abstract string OutputPath { get; }

        /// <summary>
        /// Subclasses build the base query, narrow it by the selection and then order it. Each step
        /// gets the same context that MergeDocument later uses.
        /// </summary>
        protected abstract IQueryable<T> GetQueryable(IDbContext context);
        protected abstract IQueryable<T> FilterQueryable(IDbContext context, IQueryable<T> queryable);
        protected abstract IOrderedQueryable<T> OrderQueryable(IDbContext context, IQueryable<T> queryable);
        protected abstract void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<T> queryable);

        #endregion

        #region Methods

        /// <summary>
        /// The GenerateDocument
        /// </summary>
        /// <returns>The <see cref="DocumentModel"/></returns>
        public DocumentModel GenerateDocument()
        {
            // A missing template shows a message box and returns null without opening the
            // database. Other load errors propagate.
            DocumentModel document = null;

            try
            {
                document = PrintService.GetDocumentTemplate(TemplateName);
            }
            catch (FileNotFoundException error)
            {
                ShowMissingTemplate(error);
            }

            if (document is null)
            {
                return null;
            }

            // The handler is attached before the first Execute, so header pictures and page
            // numbers are handled. It stays attached for any merges MergeDocument runs later on
            // this document.
            document.MailMerge.FieldMerging += MailMergeOnFieldMerging;
            // This first merge fills header fields common to all templates; StyleCodeDate and
            // Portrait are always passed as empty and true.
            document.MailMerge.Execute(new { Print_CreatedOn = ResourceManager.GetString("Print_CreatedOn"), Now = DateTime.Now, StyleCodeDate = "", Portrait = true });

            // The context is disposed when GenerateDocument returns, so MergeDocument must read
            // everything it needs from the ordered query before returning.
            using var context = AppContext.GetDbContext();
            var queryable = GetQueryable(context);
            queryable = FilterQueryable(context, queryable);
            var orderedQueryable = OrderQueryable(context, queryable);
            MergeDocument(document, context, orderedQueryable);

            return document;
        }

        /// <summary>
        /// Kept out of GenerateDocument, so that generating needs WPF only when a template is missing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowMissingTemplate(FileNotFoundException error)
        {
            MessageBox.Show(error.Message, "File not found!");
        }

        /// <summary>
        /// Fields without a value keep their default merge behaviour; only pageNumber and Picture
        /// values are replaced.
        /// </summary>
        protected void MailMergeOnFieldMerging(object sender, FieldMergingEventArgs e)
        {
            if (!e.IsValueFound)
            {
                return;
            }

            if (e.FieldName == "pageNumber")
            {
                RunPageNumbering(e);
            }
            else if (e.Value is Picture)
            {
                e.Inlines.Clear();
                e.Inlines.Add((Picture)e.Value);
            }
        }

        /// <summary>
        /// Example: the format "Page {Page} of {NumPage}" becomes the run "Page ", a Page field,
        /// the run " of " and a NumPages field. Text in braces that is neither token is dropped. An
        /// empty resource leaves the field with no content.
        /// </summary>
        private void RunPageNumbering(FieldMergingEventArgs e)
        {
            e.Inlines.Clear();
            var pageNumberFormatString = ResourceManager.GetString("Print_PageNumberFormatString");

            if (string.IsNullOrEmpty(pageNumberFormatString))
            {
                return;
            }

            // Split the specified "Page Number Format" string into inlines.
            var inlineText = "";

            foreach (var character in pageNumberFormatString)
            {
                switch (character)
                {
                    case '{':
                        e.Inlines.Add(new Run(e.Document, inlineText));
                        inlineText = "{";

                        break;

                    case '}':
                        inlineText += "}";

                        switch (inlineText)
                        {
                            case "{Page}":
                                e.Inlines.Add(new Field(e.Document, FieldType.Page));
                                break;

                            case "{NumPage}":
                                e.Inlines.Add(new Field(e.Document, FieldType.NumPages));
                                break;
                        }

                        inlineText = "";

                        break;

                    default:
                        inlineText += character;
                        break;
                }
            }

            // Text after the last token is kept unless it is only whitespace.
            if (!string.IsNullOrWhiteSpace(inlineText))
            {
                e.Inlines.Add(new Run(e.Document, inlineText));
            }

            // Clear "Field" formatting. Formatting will be handled by "Run" inlines.
            e.Field.CharacterFormat.ClearFormatting();
        }

        /// <summary>
        /// Returns an object whose property names serve as merge fields. The event name and track
        /// line are upper-cased. Track, its Country and their names are dereferenced without null
        /// checks.
        /// </summary>
        protected object BuildSkateEvent(Event skatingEvent)
        {
            return new
            {
                Event_Name = skatingEvent.Name.ToUpper(),
                Event_TrackNamePlaceCountryCode = $"{skatingEvent.Track.Name} - {skatingEvent.Track.Place} ({skatingEvent.Track.Country.Code.ToUpper()})".ToUpper(),
                Event_StartEndDate = GetEventDateString(skatingEvent)
            };
        }

        /// <summary>
        /// documentType picks the localized heading for Draw, Result, LapTimes or Transponders; any
        /// other value gives no heading. Example: Result with Revision2 gives the upper-cased
        /// heading, a space, the competition name, a space, then the lower-cased Revision2 label
        /// between asterisks. With no revision the name ends in a space. With no heading it starts
        /// with one.
        /// </summary>
        protected object BuildCompetition(Competition competition, string documentType, PrintVersions? selectedPrintVersion)
        {
            var doctype = "";

            switch (documentType)
            {
                case "Draw":
                    doctype = ResourceManager.GetString("Print_Draw_Draw");
                    break;

                case "Result":
                    doctype = ResourceManager.GetString("Print_Result_Result");
                    break;

                case "LapTimes":
                    doctype = ResourceManager.GetString("Print_LapTimes_LapTimes");
                    break;

                case "Transponders":
                    doctype = ResourceManager.GetString("Print_Draw_Transponders");
                    break;
            }

            var revisionMarker = "";

            switch (selectedPrintVersion)
            {
                case PrintVersions.Revision1:
                    revisionMarker = $"*{ResourceManager.GetString("PrintVersions_Revision1").ToLower()}*";
                    break;

                case PrintVersions.Revision2:
                    revisionMarker = $"*{ResourceManager.GetString("PrintVersions_Revision2").ToLower()}*";
                    break;

                case PrintVersions.Revision3:
                    revisionMarker = $"*{ResourceManager.GetString("PrintVersions_Revision3").ToLower()}*";
                    break;

                case PrintVersions.Revision4:
                    revisionMarker = $"*{ResourceManager.GetString("PrintVersions_Revision4").ToLower()}*";
                    break;

                default:
                    revisionMarker = "";
                    break;
            }

            return new { Competition_Name = $"{doctype?.ToUpper() + ' ' + competition.Name }{' '}{revisionMarker}", Competition_ScheduleTimeDate = GetCompetitionDateString(competition), Competition_ScheduleNumber = competition.ScheduleNumber };
        }

        /// <summary>
        /// When the two dates share a month number, only the start day appears before the full end
        /// date; otherwise the start also shows its month. Years are not compared.
        /// </summary>
        private string GetEventDateString(Event skatingEvent)
        {
            if (skatingEvent is null)
            {
                return "";
            }

            if (skatingEvent.Start.Month == skatingEvent.End.Month)
            {
                return $"{skatingEvent.Start:dd} - {skatingEvent.End:dd MMM yyyy}";
            }

            return $"{skatingEvent.Start:dd MMM} - {skatingEvent.End: dd MMM yyyy}";
        }
        /// <summary>
        /// Gives a file-name suffix from _rev-1 to _rev-4; null or any other version gives an empty
        /// string.
        /// </summary>
        protected string GetRevisionFileNameString(PrintVersions? printVersion)
        {
            switch (printVersion)
            {
                case PrintVersions.Revision1:
                    return "_rev-1";
                case PrintVersions.Revision2:
                    return "_rev-2";
                case PrintVersions.Revision3:
                    return "_rev-3";
                case PrintVersions.Revision4:
                    return "_rev-4";
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Writes the full weekday, day, full month name and year in the current culture.
        /// </summary>
        private string GetCompetitionDateString(Competition competition)
        {
            if (competition is null)
            {
                return "";
            }

            return $"{competition.ScheduleTime:dddd, dd MMMM yyyy}";
        }
        #endregion
    }
}
