using Verse;

namespace SyviTo
{
	public static class Offenders
	{
		/// A pawn under the laws right now.
		public static bool IsCovered(Pawn p)
		{
			// Only spawned, living pawns on a map are covered, so caravan members and world pawns
			// are not.
			if (p == null || !p.Spawned || p.Map == null || p.Dead)
				return false;
			if (p.RaceProps == null || !p.RaceProps.Humanlike)
				return false;
			if (p.Faction == null || !p.Faction.IsPlayer)
				return false;
			if (!p.IsFreeColonist && !p.IsSlaveOfColony)
				return false;
			// A prisoner may still hold the player faction, so prisoners are ruled out explicitly.
			if (p.IsPrisoner)
				return false;
			if (RimWorld.QuestUtility.IsQuestLodger(p))
				return false;
			if (p.DevelopmentalStage.Baby())
				return false;
			// An animal-human is not under the laws, whatever his faction says.
			if (p.IsSubhuman)
				return false;
			return true;
		}

		/// Whether a pawn is doing what the player ordered -- drafted, or
		/// player-forced onto the job.
		public static bool OnPlayerOrder(Pawn p)
		{
			if (p == null) return false;
			if (p.Drafted) return true;
			return p.CurJob?.playerForced ?? false;
		}

		/// A covered pawn, unless the settings exempt him while he acts on the
		/// player's order.
		public static bool CountsAsOffender(Pawn p)
		{
			if (!IsCovered(p))
				return false;
			// With the exemption off, every covered pawn counts regardless of orders.
			return !SyviToMod.S.playerOrdersExempt || !OnPlayerOrder(p);
		}
	}
}
