namespace FMScoring;

public static partial class StaffInterest
{
    sealed partial class Situation
    {
        /// <summary>
        /// What every term reads about the candidate against the club: whether he is employed and under
        /// contract, his standing (his reputation, held to what his ability bears), whether he is a big
        /// name, and the rust a spell out of work puts on his reputation.
        /// </summary>
        public Situation(StaffInterestPerson p, StaffInterestClub us)
        {
            P = p;
            Us = us;
            AtClub = p.ClubId == us.ClubId;
            Own = AtClub;
            National = p.NationId == us.NationId;
            // A job at a known club; a job code alone is a contract without a club.
            Employed = p.JobCode is not null && p.ClubId is > 0;
            HasContract = p.JobCode is not null;
            Big = p.WorldReputation > BigNameWorld;
            Standing = Math.Min(p.CurrentReputation, 50 * Math.Max(p.CurrentAbility, CaFloor));
            DaysInJob = Employed ? p.DaysSinceJoined : null;
            DaysOut = Employed ? 0 : Math.Max(0, p.DaysUnemployed ?? 0);
            // Only time out of work rusts a reputation.
            Rust = Employed ? 1 : RustFactor(p.WorldReputation, DaysOut, us.Reputation, Big);
        }
    }
}
