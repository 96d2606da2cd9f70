/*
 * Reports law-case events to the player as letters or as short messages, each gated by the mod's
 * jailLetters and caseMessages settings. Send builds a letter that points at the offender while it
 * is spawned, and SendOrPost falls back to a CaseMessages post when letters are off. Once keeps,
 * per case, the set of letter kinds already claimed, so a caller can send a given kind a single
 * time. Guilt.AtLeast only ever lengthens a pawn's guilt timer.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace SyviTo
{
    public static class CaseLetters
    {
        public const string KindNoEnforcer = "NoEnforcer";
        public const string KindNoBed = "NoBed";
        public const string KindHold = "Hold";

        /// <summary>
        /// Sets are keyed weakly by the case object, so a set disappears with its case and the
        /// table never needs clearing.
        /// </summary>
        private static readonly ConditionalWeakTable<LawCase, HashSet<string>> sent =
            new ConditionalWeakTable<LawCase, HashSet<string>>();

        public static bool Once(LawCase c, string kind)
        {
            if (c == null || kind == null)
                return false;
            // HashSet.Add returns false for a duplicate: Once(c, "Hold") is true, a second Once(c,
            // "Hold") is false, then Once(c, "NoBed") is true again.
            return sent.GetOrCreateValue(c).Add(kind);
        }

        public static void Send(LawCase c, string labelKey, string textKey, LetterDef def, params NamedArgument[] args)
        {
            if (!SyviToMod.S.jailLetters || Find.LetterStack == null)
                return;
            // An unspawned or missing offender gives an invalid target, so the letter has no
            // location to jump to.
            var target = c?.offender != null && c.offender.Spawned ? new LookTargets(c.offender) : LookTargets.Invalid;
            Find.LetterStack.ReceiveLetter(
                    labelKey.Translate(args), textKey.Translate(args),
                    def ?? LetterDefOf.NeutralEvent, target);
        }

        public static void SendOrPost(LawCase c, string labelKey, string textKey,
                                          LetterDef def, params NamedArgument[] args)
        {
            // With letters off, only the text key becomes a message, without the label, and Post
            // still checks caseMessages.
            if (SyviToMod.S.jailLetters)
                Send(c, labelKey, textKey, def, args);
            else
                CaseMessages.Post(c, textKey.Translate(args));
        }

        public static void Jailed(LawCase c)
        {
            if (c == null)
                return;
            int now = Find.TickManager?.TicksGame ?? 0;
            // With a release tick set, time left is releaseTick minus now: 120000 - 60000 gives
            // 60000 ticks. Otherwise the full sentence length from JailFlow is shown.
            int ticksLeft = c.releaseTick >= 0 ? c.releaseTick - now : JailFlow.SentenceTicks(c);
            SendOrPost(c, "SyviTo_LetterJailedLabel", "SyviTo_LetterJailedText", LetterDefOf.NeutralEvent,
                c.OffenderLabel,
                ticksLeft.ToStringTicksToPeriod(false, false, false), c.Label, Sentences.ReleaseDate(c));
        }

        /// <summary>
        /// There is no message fallback, so nothing shows when letters are off. The case must be
        /// non-null, since its labels are read before Send runs.
        /// </summary>
        public static void NoEnforcer(LawCase c) => Send(c,
            "SyviTo_LetterNoEnforcerLabel", "SyviTo_LetterNoEnforcerText", LetterDefOf.NegativeEvent,
            c.OffenderLabel, c.Label);
    }

    public static class Guilt
    {
        public static void AtLeast(Pawn p, int ticks)
        {
            if (p?.guilt == null || ticks <= 0)
                return;
            // The timer is never shortened: with 30000 ticks left and ticks 60000, it is set to
            // 60000; with 90000 left, it is untouched.
            if (p.guilt.TicksUntilInnocent < ticks)
                p.guilt.Notify_Guilty(ticks);
        }
    }

    public static class CaseMessages
    {
        public static void Filed(LawCase c, Law law, LawStage stage, PunishmentDef punishment)
        {
            if (c == null || law == null || !SyviToMod.S.caseMessages)
                return;
            var msg = "SyviTo_CaseFiled".Translate(
                c.OffenderLabel, law.Label, LawLabels.Stage(stage), punishment?.label ?? law.punishment);
            Post(c, msg);
        }

        public static void Post(LawCase c, string text, MessageTypeDef type = null)
        {
            if (!SyviToMod.S.caseMessages || text.NullOrEmpty())
                return;
            var target = c?.offender != null && c.offender.Spawned ? new LookTargets(c.offender) : LookTargets.Invalid;
            Messages.Message(text, target, type ?? MessageTypeDefOf.NeutralEvent, true);
        }
    }
}
