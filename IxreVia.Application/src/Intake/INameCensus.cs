/*
 * Declares per-nation name lookups: a readiness check, a draw with a given Random, and a find by
 * names.
 */
namespace IxreVia.Application.Intake;

public interface INameCensus
{
    bool KnowsEnough(int nationId);
    (uint FirstNameId, uint LastNameId, string FullName)? Draw(int nationId, Random rng);
    (uint FirstNameId, uint LastNameId)? Find(int nationId, string firstName, string surname);
}
