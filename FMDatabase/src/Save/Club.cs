using System.Buffers.Binary;
using System.IO;

namespace FMDatabase.Save;

/// <summary>A player joining or leaving a tracked club.</summary>
public sealed record SaveClubMove(
	DateOnly Date,
	bool IsIn,
	SaveClubMoveKind Kind,
	long Fee,
	uint? OtherTeam,
	uint? Reason)
{
	/// <remarks>
	/// Only a loan sends a player home; every other kind is permanent.
	/// </remarks>
	public bool IsPermanent => Kind != SaveClubMoveKind.Loan;
}

/// <summary>The transfer fees a club paid and received, with the number of paid signings and sales.</summary>
public sealed record SaveNetSpend(long FeesPaid, long FeesReceived, int PaidSignings, int PaidSales)
{
	/// <summary>Positive spent, negative earned.</summary>
	public long Net => FeesPaid - FeesReceived;
}

/// <summary>The transfer records and loan-in stints decoded from a save's transfer log.</summary>
public static class SaveTransferLogReader
{
	/// <summary>The record-history table the transfer log is a window onto.</summary>
	public const string EntryName = "person_record_history_dt";

	private static ReadOnlySpan<byte> Header => [3, 1, 116, 109, 99, 46, 2, 0];
	private const int HeaderLength = 8;
	private const int RowLength = 42;
	private const byte MoveEvent = 62;
	private const byte ExitEvent = 63;
	private const byte LoanEvent = 65;
	private const byte LoanClubEvent = 66;
	private const uint NoValue = 0xFFFFFFFF;
	private const int PartFeeOffset = 8;
	private const int ReasonOffset = 12;
	private const int RoleOffset = 16;
	private const int FeeOffset = 20;
	private const int EventOffset = 24;
	private const int TeamAOffset = 27;
	private const int PersonOffset = 31;
	private const int TeamCOffset = 38;

	public const uint PlayerRole = 1;
	/// <summary>The out-of-contract departure's <see cref="SaveClubExit.Reason"/> code.</summary>
	public const uint ContractExpiredReason = 2;
	/// <summary>The exit reason code of a staff replacement, which is not counted as a club move.</summary>
	public const uint StaffReplacedReason = 18;
	/// <summary>The exit reason code of a released player.</summary>
	public const uint ReleasedReason = 17;

	public static IReadOnlyList<SaveTransferDeal> Read(SaveContainer.Image image)
		=> (image is not null ? ReadLog(image) : throw new ArgumentNullException(nameof(image))).Deals;

	public static SaveHistoryLog ReadLog(SaveContainer.Image image)
		=> image is not null ? ParseLog(SaveContainer.ReadEntry(image, EntryName)) : throw new ArgumentNullException(nameof(image));

	public static IReadOnlyList<SaveTransferDeal> Parse(byte[] log)
		=> ParseLog(log).Deals;

	public static SaveHistoryLog ParseLog(byte[] log)
	{
		if (log is null) throw new ArgumentNullException(nameof(log));
		if (log.Length < HeaderLength || !log.AsSpan(0, HeaderLength).SequenceEqual(Header))
			throw new InvalidDataException($"{EntryName} does not start with the known header.");
		// Rows have a fixed length, so a partial trailing row means the entry was read wrongly.
		if ((log.Length - HeaderLength) % RowLength != 0)
			throw new InvalidDataException($"{EntryName} is {log.Length:N0} bytes, not a whole number of {RowLength}-byte rows.");

		var deals = new List<SaveTransferDeal>();
		var exits = new List<SaveClubExit>();
		// Counting borrow and return rows per date, parent, person and borrower means a loan
		// logged under both event kinds becomes one loan. For example, two borrow rows and one
		// return row give two loans.
		var loanCounts = new Dictionary<(DateOnly, uint, uint, uint), (int Borrows, int Returns)>();
		for (var row = HeaderLength; row < log.Length; row += RowLength)
		{
			var kind = log[row + EventOffset];
			if (kind is not (MoveEvent or ExitEvent or LoanEvent or LoanClubEvent)) continue;
			var raw = U32(log, row);
			if (raw == 124518401) continue;
			// Every row begins with its date. A row whose date does not decode to a year from 1900
			// to 2100 is dropped.
			if (FmDate.DecodeSlotted(raw, 1900, 2100) is not { } date) continue;
			var seller = Team(U32(log, row + TeamAOffset));
			var buyer = Team(U32(log, row + TeamCOffset));
			switch (kind)
			{
				case MoveEvent:
					deals.Add(new SaveTransferDeal(date, seller, buyer,
						Money(U32(log, row + FeeOffset)), Money(U32(log, row + PartFeeOffset)),
						U32(log, row + RoleOffset)));
					break;

				case ExitEvent:
					// An exit with no team cannot be tied to a club and is dropped.
					if (seller is { } team)
						exits.Add(new SaveClubExit(date, team, U32(log, row + ReasonOffset)));
					break;

				// Loan rows missing either team are dropped, because the direction of the loan
				// cannot be told.
				case LoanEvent or LoanClubEvent when seller is { } sellerTeam && buyer is { } buyerTeam:
				{
					var person = U32(log, row + PersonOffset);
					var key = (date, sellerTeam, person, buyerTeam);
					var (borrows, returns) = loanCounts.GetValueOrDefault(key);
					loanCounts[key] = kind == LoanEvent ? (borrows + 1, returns) : (borrows, returns + 1);
					break;
				}
			}
		}
		var loans = new List<SaveLoan>();
		// Each key yields the larger of its two counts, so a loan seen only as a return row still
		// appears.
		foreach (var ((date, sellerTeam, person, buyerTeam), (borrows, returns)) in loanCounts)
			for (var i = 0; i < Math.Max(borrows, returns); i++)
				loans.Add(new SaveLoan(date, sellerTeam, buyerTeam, Team(person)));

		// Stable sorts keep same-date entries in log order.
		return new SaveHistoryLog(
			deals.OrderBy(d => d.Date).ToArray(),
			exits.OrderBy(e => e.Date).ToArray(),
			loans.OrderBy(l => l.Date).ToArray());
	}

	/// <summary>Players moving into or out of the given club teams, oldest first.</summary>
	/// <remarks>
	/// A player deal or a loan counts when exactly one of its two teams is a club team.
	/// Every exit from a club team is an outgoing move, except a <see cref="StaffReplacedReason"/> exit.
	/// </remarks>
	public static IReadOnlyList<SaveClubMove> ClubMoves(SaveHistoryLog log, IReadOnlySet<uint> clubTeams)
	{
		if (log is null) throw new ArgumentNullException(nameof(log));
		if (clubTeams is null) throw new ArgumentNullException(nameof(clubTeams));
		var moves = new List<SaveClubMove>();
		foreach (var deal in log.Deals)
		{
			if (!deal.IsPlayer) continue;
			var isIn = deal.BuyerTeam is { } buyer && clubTeams.Contains(buyer);
			var isOut = deal.SellerTeam is { } seller && clubTeams.Contains(seller);
			// Moves between two club teams, and deals involving no club team, leave the club's
			// squad unchanged and are skipped.
			if (isIn != isOut)
				moves.Add(new SaveClubMove(deal.Date, isIn, SaveClubMoveKind.Transfer,
					deal.Fee, isIn ? deal.SellerTeam : deal.BuyerTeam, Reason: null));
		}
		foreach (var exit in log.Exits)
		{
			if (exit.Reason == StaffReplacedReason || !clubTeams.Contains(exit.Team)) continue;
			var kind = exit.Reason switch
			{
				ContractExpiredReason => SaveClubMoveKind.ContractExpired,
				ReleasedReason => SaveClubMoveKind.Released,
				_ => SaveClubMoveKind.Left,
			};
			moves.Add(new SaveClubMove(exit.Date, IsIn: false, kind, Fee: 0, OtherTeam: null, Reason: exit.Reason));
		}
		foreach (var loan in log.Loans)
		{
			var isIn = clubTeams.Contains(loan.BorrowerTeam);
			if (isIn != clubTeams.Contains(loan.ParentTeam))
				moves.Add(new SaveClubMove(loan.Date, isIn, SaveClubMoveKind.Loan, Fee: 0,
					isIn ? loan.ParentTeam : loan.BorrowerTeam, Reason: null));
		}
		// The sort is stable, so on the same date deals come before exits, and exits before loans.
		return moves.OrderBy(m => m.Date).ToArray();
	}

	/// <summary>The fees the given club teams paid and received in player deals.</summary>
	/// <remarks>
	/// Only player deals with a non-zero fee in which exactly one side is a club team are counted,
	/// limited to the dates from <paramref name="from"/> to <paramref name="to"/> when given.
	/// </remarks>
	public static SaveNetSpend NetSpend(IEnumerable<SaveTransferDeal> deals, IReadOnlySet<uint> clubTeams,
		DateOnly? from = null, DateOnly? to = null)
	{
		if (deals is null) throw new ArgumentNullException(nameof(deals));
		if (clubTeams is null) throw new ArgumentNullException(nameof(clubTeams));
		// Totals are long, so fees up to uint.MaxValue can be summed without overflowing.
		long paid = 0, received = 0;
		int signings = 0, sales = 0;
		foreach (var deal in deals)
		{
			// A fee stored as the no-value marker becomes zero through Money, so it is left out as
			// a free move.
			if (!deal.IsPlayer || deal.Fee == 0) continue;
			// Both bounds are inclusive.
			if (from is { } start && deal.Date < start) continue;
			if (to is { } end && deal.Date > end) continue;
			var isBuy = deal.BuyerTeam is { } buyer && clubTeams.Contains(buyer);
			var isSell = deal.SellerTeam is { } seller && clubTeams.Contains(seller);
			if (isBuy != isSell)
			{
				// For example, buying for 5,000,000 and selling for 2,000,000 gives a Net of
				// 3,000,000.
				if (isBuy) { paid += deal.Fee; signings++; }
				else { received += deal.Fee; sales++; }
			}
		}
		return new SaveNetSpend(paid, received, signings, sales);
	}

	/// <summary>
	/// This throws if fewer than four bytes remain. The largest offset, 38, plus four bytes ends
	/// exactly at the 42-byte row length.
	/// </summary>
	private static uint U32(byte[] bytes, int at) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at));
	private static uint? Team(uint value) => value == NoValue ? null : value;
	private static long Money(uint value) => value == NoValue ? 0 : value;
}
