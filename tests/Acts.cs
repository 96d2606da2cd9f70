using System.Collections.Generic;
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace SyviTo.Tests
{
    /// <summary>Colonists, laws and the game's own events, as the game makes them happen.</summary>
    public static class Acts
    {
        public static Pawn Ada, Bram, Cleo;

        /// <summary>A game with three colonists side by side, and what the setup adds.</summary>
        public static void Start(System.Action<Map> more = null) => TestGame.Start(map =>
        {
            Ada = World.Colonist("Ada", new IntVec3(5, 0, 5), warden: true);
            Bram = World.Colonist("Bram", new IntVec3(6, 0, 5));
            Cleo = World.Colonist("Cleo", new IntVec3(7, 0, 5));
            more?.Invoke(map);
        });

        public static Law AddLaw(string actKey, LawStage? stage = null, string option = null, string punishment = "Warn", int days = 0)
        {
            var law = Lawbook.NewRow(actKey);
            law.stage = stage ?? law.stage;
            law.option = option ?? law.option;
            law.punishment = punishment;
            if (days > 0) law.days = days;
            Assert.True(Lawbook.TryAdd(law, out _), actKey);
            return law;
        }

        public static List<LawCase> Cases => GameComponent_SyviTo.Instance.Cases.ToList();

        public static bool Break(Pawn p, string state) =>
            p.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed(state));

        public static T Item<T>(string defName, IntVec3 cell) where T : Thing => World.Spawn<T>(defName, cell);

        /// <summary>The pawn takes a job on the target and works it until it ends.</summary>
        public static void DoJob(Pawn p, Job job, int maxTicks = 200)
        {
            p.jobs.StartJob(job);
            World.TickUntil(() => p.CurJob != job, maxTicks);
        }

        /// <summary>A dead colonist's corpse, laid in a grave.</summary>
        public static Corpse CorpseInGrave(string name, IntVec3 graveCell)
        {
            var dead = World.Colonist(name, graveCell);
            dead.Kill();
            var corpse = dead.Corpse;
            corpse.DeSpawn();
            var grave = World.Spawn<Building_Grave>("Grave", graveCell);
            grave.GetDirectlyHeldThings().TryAdd(corpse);
            return corpse;
        }
    }
}
