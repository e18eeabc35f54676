/*
 * Combines a subject UUID and first and last names into one string.
 */
namespace ExternalServices.Helper
{
    public interface ICardCnFormatter
    {
        string Format(string subjectUuid, string firstName, string lastName);
    }
}
