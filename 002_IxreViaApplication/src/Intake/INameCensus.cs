namespace IxreVia.Application.Intake;

/// <summary>
/// Draw takes its Random from the caller instead of holding one.
/// </summary>
public interface INameCensus
{
    bool KnowsEnough(int nationId);
    (uint Face, uint Uid, string ShortName)? Draw(int nationId, Random rng);
    (uint Face, uint Uid)? Find(int nationId, string firstName, string surname);
}
