/*
 * Stores and reads the print version of one document type for one competition. Rows are keyed by
 * the competition id and the enum name stored as text. Each call opens its own database context
 * from the app context and disposes it before returning.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Linq;

namespace FenraTor.Printing.Services
{
    public class DocumentVersionService
    {
        private readonly IAppContext _appContext;

        public DocumentVersionService(IAppContext context)
        {
            _appContext = context;
        }

        /// <summary>
        /// Upsert: finds the row by competition and type name, adds a new one if none exists, then
        /// sets Version to the enum's integer value. Returns the row count that SaveChanges
        /// reports.
        /// </summary>
        public int StoreDocumentVersion(int competitionId, DocumentTypes documentType, PrintVersions version)
        {
            string documentTypeString;
            using IDbContext context = _appContext.GetDbContext();
            // Matching uses the enum name as a string, so renaming a DocumentTypes member stops it
            // matching rows already stored under the old name.
            documentTypeString = documentType.ToString();

            var documentVersion = context.Set<DocumentVersion>().FirstOrDefault(x => x.CompetitionId == competitionId
                && x.DocumentTypeDbValue == documentTypeString);

            if (documentVersion is null)
            {
                documentVersion = new DocumentVersion
                {
                    DocumentType = documentType,
                    CompetitionId = competitionId
                };
                context.Set<DocumentVersion>().Add(documentVersion);
            }

            documentVersion.Version = (int)version;

            return context.SaveChanges();
        }
        /// <summary>
        /// Returns null when no row exists for this competition and type; the context that read the
        /// row is disposed on return.
        /// </summary>
        public DocumentVersion GetDocumentVersion(int competitionId, DocumentTypes documentType)
        {
            string documentTypeString;
            using IDbContext context = _appContext.GetDbContext();
            documentTypeString = documentType.ToString();

            return context.Set<DocumentVersion>().FirstOrDefault(x => x.CompetitionId == competitionId
                && x.DocumentTypeDbValue == documentTypeString);
        }
    }
}
