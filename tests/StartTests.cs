/*
 * Boots a game with one warden and checks the mod's startup: 16 patches applied and logged, no
 * startup log entries other than messages, every DefOf field bound, and each catalogue category in
 * ActCategories order holding at least one act. It then opens the Laws tab, adds the starter
 * lawbook and checks that rows draw with translated text.
 */
using System.Linq;
using System.Reflection;
using Host;
using Verse;
using Xunit;

namespace SyviTo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheModLoadsAndTheLawsTabDrawsItsLawbook()
        {
            TestGame.Start(map => World.Colonist("Ada", new IntVec3(5, 0, 5), warden: true));

            Assert.Equal(16, SyviToStartup.Applied);
            Assert.Empty(SyviToStartup.FailedPatches);
            Assert.Contains(TestGame.StartupLog, e => e.text == "[SyviTo] 16 patches applied");
            Assert.DoesNotContain(TestGame.StartupLog, e => e.kind != LogKind.Message);
            foreach (var defOf in new[] { typeof(SyviToDefOf), typeof(SyviToActDefOf) })
                foreach (var f in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                    Assert.True(f.GetValue(null) != null, defOf.Name + "." + f.Name + " is not bound");
            Assert.Equal(ActCategories.All, ActCatalogue.Categories.Select(c => c.defName));
            foreach (var c in ActCatalogue.Categories)
                Assert.True(ActCatalogue.EntriesOf(c.defName).Any(e => e.def != null), c.defName + " holds no act");
            Assert.True(Compat.IsActive("solvitro.laws"));
            Assert.False(Compat.IsActive("someone.else"));

            Assert.NotNull(Screen.OpenLaws());
            Assert.Contains("SyviTo_EmptyBook".Translate().ToString(), Ui.Texts());
            Assert.True(Ui.Click("Starter lawbook"));
            var texts = Ui.Texts();
            Assert.Contains("Break: Fire starting spree", texts);
            Assert.Contains("Interaction: Insult", texts);
            // Text still containing "SyviTo_" would mean a translation key was drawn untranslated.
            Assert.DoesNotContain(texts, t => t.Contains("SyviTo_"));
        }
    }
}
