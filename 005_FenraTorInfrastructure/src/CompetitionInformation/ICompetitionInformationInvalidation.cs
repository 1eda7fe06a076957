/*
 * Declares a single callback that receives an untyped persisted entity.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

public interface ICompetitionInformationInvalidation
{
    void Persisted(object entity);
}
