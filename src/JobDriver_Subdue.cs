/*
 * A melee job that follows a case's offender and lands spaced blows until they go down, the
 * enforcer gives up, or the case stops holding. Notify_Starting looks up the case once, and the
 * fail conditions end the job if that case closes, gets another enforcer, or the offender stands
 * outside the break. Each blow passes through Hit, which spaces the blows, counts hits and
 * painless hits, and reports a down or a give-up to SubdueFlow. Around each blow, the break's
 * recovery memories are snapshotted so that those the down adds can be dropped.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

public class JobDriver_Subdue : JobDriver
{
    /// <summary>
    /// FollowAndMeleeAttack may call Hit more often than this; calls inside the interval return
    /// without counting a hit.
    /// </summary>
    public const int HitIntervalTicks = 90;
    public const int MaxHits = 40;
    public const int PainlessHitsToStop = 3;
    public const float PainShare = 0.25f;

    /// <summary>
    /// Far in the past so the first blow is not held back by the interval check.
    /// </summary>
    private int lastHitTick = -1000000;
    private int hits;
    // Hits in a row that caused too little pain. Reset by any hit that did.
    private int painlessHits;
    // The case this job works for, looked up once when the job starts.
    private LawCase lawCase;

    public Pawn Target => job?.GetTarget(TargetIndex.A).Thing as Pawn;

    public int Hits => hits;

    public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

    public override void Notify_Starting()
    {
        base.Notify_Starting();
        lawCase = SubdueFlow.CaseFor(pawn, Target);
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDespawnedOrNull(TargetIndex.A);
        this.FailOn(() =>
            Target == null || Target.Dead ||
            lawCase == null || lawCase.IsClosed || lawCase.enforcer != pawn);
        // A downed offender never trips this check, whether or not the break still holds.
        this.FailOn(() =>
            Target != null && !Target.Downed && !SubdueFlow.InBreak(lawCase));

        yield return Toils_Combat.FollowAndMeleeAttack(TargetIndex.A, Hit);
    }

    private void Hit()
    {
        try
        {
            var target = Target;
            if (target == null || lawCase == null || target.Dead)
            {
                return;
            }

            var now = Find.TickManager.TicksGame;
            if (now - lastHitTick < HitIntervalTicks)
            {
                return;
            }

            lastHitTick = now;
            hits++;
            pawn.rotationTracker?.FaceTarget(target);
            var catharsis = target.MentalStateDef?.moodRecoveryThought;
            // Memories are handled only when the break names a recovery thought and the setting is
            // on.
            var forgetCatharsis = catharsis != null && SyviToMod.S.subdueRemovesCatharsis;
            if (forgetCatharsis)
            {
                RememberMemories(target, catharsis);
            }

            // Pain is read before the blow so that the rise can be set against the pain SubdueHits
            // reports.
            var painBefore = target.health.hediffSet.PainTotal;
            var painDealt = SubdueHits.Hit(pawn, target);
            if (target.Dead)
            {
                // A death ends the job without calling SubdueFlow, so neither OnDowned nor
                // OnGaveUp runs.
                EndJobWith(JobCondition.Incompletable);
                return;
            }

            if (target.Downed)
            {
                if (forgetCatharsis)
                {
                    DropNewMemories(target, catharsis);
                }

                SubdueFlow.OnDowned(lawCase, pawn);
                // There is only one toil, so this ends the job as succeeded.
                ReadyForNextToil();
                return;
            }

            var painDone = target.health.hediffSet.PainTotal - painBefore;
            // A hit whose pain falls short of a share of what it dealt counts
            // as painless.
            if (painDealt <= 0f || painDone < painDealt * PainShare)
            {
                painlessHits++;
            }
            else
            {
                painlessHits = 0;
            }

            // Three painless hits in a row end the job, and a painful hit restarts that count; 40
            // counted hits end it regardless.
            if (painlessHits >= PainlessHitsToStop || hits >= MaxHits)
            {
                SubdueFlow.OnGaveUp(lawCase, pawn);
                EndJobWith(JobCondition.Incompletable);
            }
        }
        catch (System.Exception e)
        {
            // The failure is logged and the job ended, so a throwing blow does not repeat on every
            // call.
            HookGuard.Fail("Subdue hit", e);
            try
            {
                EndJobWith(JobCondition.Incompletable);
            }
            catch (System.Exception e2)
            {
                HookGuard.Fail("Subdue end after a failed hit", e2);
            }
        }
    }

    /// <summary>
    /// Static scratch lists holding one snapshot at a time; a snapshot left by a blow that did not
    /// down the target is cleared by the next RememberMemories.
    /// </summary>
    private static readonly List<Thought_Memory> memoriesBefore = new();
    private static readonly List<int> agesBefore = new();

    // Remembers the break's recovery memories before a hit, so that the ones
    // the down adds can be dropped afterwards; older ones only get their age
    // back.
    private static void RememberMemories(Pawn target, ThoughtDef def)
    {
        memoriesBefore.Clear();
        agesBefore.Clear();
        var memories = target.needs?.mood?.thoughts?.memories?.Memories;
        if (memories == null)
        {
            return;
        }

        foreach (var m in memories)
        {
            if (m.def == def)
            {
                memoriesBefore.Add(m);
                agesBefore.Add(m.age);
            }
        }
    }

    private static void DropNewMemories(Pawn target, ThoughtDef def)
    {
        var handler = target.needs?.mood?.thoughts?.memories;
        if (handler == null)
        {
            return;
        }

        var memories = handler.Memories;
        // Walks backwards because RemoveMemory shrinks the list.
        for (var i = memories.Count - 1; i >= 0; i--)
        {
            var m = memories[i];
            if (m.def != def)
            {
                continue;
            }

            // Memories are matched by reference. One missing from the snapshot is new and is
            // removed; one whose age fell, say from 500 to 0, gets 500 back.
            var before = memoriesBefore.IndexOf(m);
            if (before < 0)
            {
                handler.RemoveMemory(m);
            }
            else if (m.age < agesBefore[before])
            {
                m.age = agesBefore[before];
            }
        }

        memoriesBefore.Clear();
        agesBefore.Clear();
    }
}
