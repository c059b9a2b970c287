/*
 * Runs the start end to end through Start and checks its printed log against failure rules: a
 * sound in the wrong format, a voice line held back by its cooldown, an effect model cut short,
 * and steps that cannot be parsed. Each test fills a temp folder, adds bad files or steps, runs
 * once, and matches the text with regexes, Steps and Damage.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KisameSurvivor.Tests
{
    /// <summary>The error paths and rules the jobs rest on that only a whole run shows.</summary>
    public class RuleTests
    {
        [Fact]
        public void BadOrMissingSoundPlaysNothingIsLoggedOnceAndTheSkillGoesOn()
        {
            // Only one variant of the jutsu voice exists, written as 8-bit, so every pick of it
            // fails the 16-bit PCM check.
            using var s = new Start().Sound("voice/jp/jutsu", 1, bits: 8);
            var output = s.Run("enemy:0:8", "secondary", "wait:6", "secondary", "wait:1");
            // Both secondaries try the sound, yet Single shows that the warning is written once
            // per file.
            Assert.Single(Regex.Matches(output, @"Sound audio/voice/jp/jutsu_1\.wav not played: not 16-bit PCM"));
            Assert.DoesNotContain("sound audio/voice/jp/jutsu", output);
            Assert.Matches(@"Sound audio/sfx/throw_[12]\.wav not played", output);
            // No "not played" line may repeat, so no failing file is warned about twice.
            var warned = output.Split('\n').Where(l => l.Contains("not played")).ToList();
            Assert.Equal(warned.Distinct().Count(), warned.Count);
            // The skill still runs both times: two batches of three sharks and three Secondary
            // hits.
            Assert.Equal(2, Regex.Matches(output, @"new: KisameShark x3\n").Count);
            Assert.Equal(3, Start.Damage(output, "Secondary").Length);
        }

        [Fact]
        public void VoiceLineWithinTheCooldownOfTheLastIsSkipped()
        {
            // The special's voice has chance 1 and a 0.3 s cooldown: the hurt voice just before holds it back.
            using var s = new Start().Sound("voice/jp/hurt_m", 4).Sound("voice/jp/special", 6);
            // Index 1 is the hurt step, 2 the first special, 3 the wait and 4 the second special.
            var steps = Start.Steps(s.Run("hurt:20", "special", "wait:13", "special"));
            Assert.Contains("sound audio/voice/jp/hurt_m_", steps[1]);
            Assert.Contains("[Kisame] Great Shark Bullet", steps[2]);
            Assert.DoesNotContain("sound", steps[2]);
            Assert.Matches(@"sound audio/voice/jp/special_[1-6]\.wav[^\n]*\n[^\n]*Great Shark Bullet", steps[4]);
        }

        [Fact]
        public void BrokenEffectSetIsLoggedOnceAndTheSkillFallsBack()
        {
            // The model, written whole but for its last byte, replaces the one Effect wrote, so
            // loading the set fails partway.
            using var s = new Start().Effect("bomb", "Fly").Put("assets/fx/bomb.gmdl.gz", Pack.Model(new[] { "root" }, "m", 6, cut: 1));
            var output = s.Run("enemy:0:8", "secondary", "wait:6", "secondary", "wait:1");
            Assert.Single(Regex.Matches(output, @"Effect 'bomb' failed to load: "));
            Assert.Equal(2, Regex.Matches(output, @"new: KisameShark x3\n").Count);
            // Falling back keeps full damage: each of the three sharks deals 40.8.
            Assert.Equal(new[] { 40.8f, 40.8f, 40.8f }, Start.Damage(output, "Secondary"));
        }

        [Fact]
        public void MalformedStepsAreReportedAndSkipped()
        {
            using var s = new Start();
            string[] bad = { "enemy:x:1", "enemy:1", "primary:-1", "item:NoSuchItem", "fly" };
            var steps = Start.Steps(s.Run(bad.Append("enemy:0:2").ToArray()));
            // The regex is built from each bad step's text, which has no regex metacharacters, so
            // the step must echo literally and then give one malformed line with a reason in
            // brackets.
            for (int i = 0; i < bad.Length; i++) Assert.Matches($@"^{bad[i]}\nstep '{bad[i]}' is malformed \(.+\); skipped$", steps[i + 1]);
            // Index 6 is the valid step after the five skipped ones, and its enemy is Enemy1, so
            // no bad enemy step made one.
            Assert.Matches(@"\n  Enemy1: pos \(0\.00, 0\.00, 2\.00\)", steps[6]);
        }
    }
}
