/*
 * Each test runs the plug-in start in a fresh folder through Start, feeding it a list of commands
 * such as enemy:0:5, primary or wait:1, and then searches the text output. Start.Steps splits that
 * output into one chunk per command, with chunk 0 for loading. Tests therefore index steps[i] as
 * the result of the i-th command. Start.Damage collects the damage numbers logged for one skill
 * source. Builder calls such as Sound, Effect, Put and Config set up audio files, effect sets,
 * packs and the config before Run.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KisameSurvivor.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, each a run of the start in a fresh plug-in folder.</summary>
    public class JobTests
    {
        /// <summary>
        /// This returns the "  Kisame: " status line inside one step's text, or an empty string
        /// when the step has none, so a failed check reports a failed Contains rather than an
        /// exception.
        /// </summary>
        private static string Kisame(string step) => Regex.Match(step, @"\n  Kisame: .*").Value;

        [Fact]
        public void Job01_LoadRunsAwakeToTheEndAndWritesTheConfig()
        {
            using var s = new Start();
            var load = Start.Steps(s.Run())[0];
            // Only the plug-in's own Info lines are collected, so log indices count just those
            // lines.
            var log = Regex.Matches(load, @"\[Info   :KisameSurvivor\] (.*)").Select(m => m.Groups[1].Value).ToList();
            Assert.StartsWith("KisameSurvivor 1.2.0 initializing from ", log[0]);
            Assert.EndsWith(Path.GetFileName(s.Dir), log[0]);
            Assert.Equal("Kisame model: 23 bones, 1 submeshes, 15 clips", log[1]);
            // If the completion message is missing, IndexOf gives -1 and log[done - 1] throws, so
            // the test fails either way. Otherwise the registration line must come just before it
            // and the verify line just after it.
            int done = log.IndexOf("KisameSurvivor Awake complete.");
            Assert.Equal("KisameBody + SurvivorDef registered.", log[done - 1]);
            Assert.StartsWith("[KisameVerify]", log[done + 1]);
            // VoiceLanguage must be written as JP when no config exists yet, the default that
            // Job11 also relies on.
            Assert.Contains("VoiceLanguage = JP", File.ReadAllText(Path.Combine(s.Dir, "BepInEx/config/com.modauthor.kisamesurvivor.cfg")));
        }

        [Fact]
        public void Job02_GameLoadVerifiesTokensAndCatalogIndices()
        {
            using var s = new Start();
            var load = s.Run();
            Assert.Contains("[KisameVerify] Token verification: 17/17 resolved.", load);
            Assert.Matches(@"Catalog check: SurvivorIndex=\d+ BodyIndex=\d+\n", load);
        }

        [Fact]
        public void Job03_LobbyDisplayPlaysIdleWithTheBodysSkins()
        {
            using var s = new Start();
            Assert.Contains("display KisameDisplay(Clone): clip Idle, skins [skinKisameDefault] as the body's", s.Run("lobby"));
        }

        [Fact]
        public void Job04_BodyModelShowsItemsOnBonesAndAnimatesMovesAndHurt()
        {
            // Four hurt_m variants are registered, matching the [1-4] in the sound pattern below.
            using var s = new Start().Sound("voice/jp/hurt_m", 4);
            var steps = Start.Steps(s.Run("item:Syringe", "move:0:10:0.5", "jump", "wait:0.3", "wait:0.75", "wait:0.5", "hurt:30"));
            Assert.Matches(@"Item displays: \d+ Commando anchors", steps[0]);
            Assert.Contains("items [Syringe on kisame r hand]", Kisame(steps[1]));
            string[] clips = { "Run", "Jump", "Fall", "Land", "Idle", "Hurt" };
            // steps[0] is the load step and steps[1] is the item command. steps[2] through
            // steps[7] are move, jump, the three waits and hurt. Each of these must show the next
            // clip in order: Run, Jump, Fall, Land, Idle, then Hurt.
            for (int i = 0; i < clips.Length; i++) Assert.Contains($"clip {clips[i]},", Kisame(steps[i + 2]));
            Assert.Matches(@"sound audio/voice/jp/hurt_m_[1-4]\.wav", steps[7]);
        }

        [Theory]
        [InlineData("enemy", 0.10f)]
        [InlineData("boss", 0.05f)]
        public void Job05_PrimaryComboHitsLeechesAndDrainsOnTheFinisher(string kind, float leech)
        {
            using var s = new Start();
            // The order of the primary combo's hits is given by the clip table: Primary1, Primary2
            // and Primary4 hit once and Primary3 twice, so there are 5 hits in all.
            var output = s.Run("hurt:60", kind + ":0:2", "primary:2", "wait:0.5");
            var hits = Start.Damage(output, "Primary");
            float[] expected = { 28.8f, 28.8f, 17.4f, 17.4f, 52.8f };
            Assert.Equal(expected.Length, hits.Length);
            // Each hit may be either the listed value or exactly twice it.
            for (int i = 0; i < hits.Length; i++) Assert.True(hits[i] == expected[i] || hits[i] == 2 * expected[i], $"hit {i}: {hits[i]}");
            var heals = Regex.Matches(output, @"heal: Kisame \+([\d.]+)").Select(m => Start.F(m.Groups[1].Value)).ToArray();
            // Every hit must heal by exactly its damage times leech, to within 0.006. For example,
            // 28.8 × 0.10 = 2.88 against an enemy, and 52.8 × 0.05 = 2.64 on the finisher against
            // a boss.
            Assert.Equal(hits.Select(h => h * leech), heals, (a, b) => System.Math.Abs(a - b) < 0.006f);
            // The drain buff must appear after the last Primary damage line, so it is applied on
            // the finisher and not before it.
            Assert.True(output.IndexOf("buff added: bdKisameDrain") > output.LastIndexOf("(source Primary)"), "Drain before the finisher");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Job06_SharksHomeAndPopOnceOnAnEnemyButOnAWallBefore(bool wall)
        {
            using var s = new Start();
            // steps[1] is the wall or a no-op wait, steps[2] the enemy, steps[3] the cast, and
            // steps[4] the second of flight.
            var steps = Start.Steps(s.Run(wall ? "wall:3" : "wait:0", "enemy:0:8", "secondary", "wait:1"));
            Assert.Contains("[Kisame] Water Shark Bomb", steps[3]);
            // No FX pack is Put in this test, so its absence must be logged as a warning and the
            // fallback sharks spawned.
            Assert.Contains("[Warning:KisameSurvivor] Missing FX pack: ", steps[4]);
            Assert.Contains("new: KisameShark x3\n", steps[4]);
            // Behind a wall, none of the three sharks may deal damage. In the open, each must hit
            // exactly once for 40.8.
            Assert.Equal(wall ? new float[0] : new[] { 40.8f, 40.8f, 40.8f }, Start.Damage(steps[4], "Secondary"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Job07_WaterBodyDashesStrikesSlowsAndRefundsOnADrainedEnemy(bool drained)
        {
            using var s = new Start();
            // steps[2] is the optional primary combo that drains the enemy, steps[4] is the dash
            // and steps[5] the following second.
            var steps = Start.Steps(s.Run("enemy:0:5", drained ? "primary:2" : "wait:0", "wait:0.5", "utility", "wait:1"));
            Assert.Contains("untargetable", Kisame(steps[4]));
            Assert.Matches(@"Enemy1: .*buffs \[.*bdKisameWaterSlow.*\], speed 3\.85", steps[4]);
            // The strike may land during the dash step or after it, so both steps are searched
            // together for exactly one Utility hit.
            Assert.Equal(new[] { 40.8f }, Start.Damage(steps[4] + steps[5], "Utility"));
            Assert.Matches(@"\[Kisame\] Water Body end: 18\.\d\d m, 1 struck", steps[5]);
            Assert.Equal(drained, steps[5].Contains("[Kisame] Water Body refunded on Drain"));
            // The third stock is Utility's: it stays spent after a normal dash and returns to 1
            // only when the struck enemy was drained.
            Assert.Contains(drained ? "stocks 1/1/1/1" : "stocks 1/1/0/1", Kisame(steps[5]));
        }

        [Theory]
        [InlineData("enemy:0:5", true, 1.15f, 1.2f)]
        [InlineData("wall:10", false, 1.22f, 1.3f)]
        [InlineData("wait:0", false, 1.62f, 1.65f)]
        public void Job08_GreatSharkBulletEatsAndBurstsOnceOnAnEnemyAWallOrAtItsEnd(string target, bool hit, float min, float max)
        {
            using var s = new Start();
            // The projectile placed first is what the bullet eats, so every case must log eaten=1.
            var output = s.Run("projectile:0:3", target, "special", "wait:3");
            var burst = Regex.Matches(output, @"Daikodan burst scale=([\d.]+) eaten=1 coeff=([\d.]+)");
            // Exactly one burst is allowed whether the bullet meets an enemy, meets a wall or runs
            // out. Its scale falls in a range that depends on which of these ends it.
            Assert.Single(burst);
            Assert.InRange(Start.F(burst[0].Groups[1].Value), min, max);
            float coeff = Start.F(burst[0].Groups[2].Value);
            var damage = Start.Damage(output, "Special");
            Assert.Equal(hit ? 1 : 0, damage.Length);
            // Only a burst on an enemy deals damage, and that damage must be 12 times the logged
            // coeff, to within 0.07.
            foreach (var d in damage) Assert.InRange(d, 12 * coeff - 0.07f, 12 * coeff + 0.07f);
        }

        [Fact]
        public void Job09_DeathPlaysTheDeathClipAndVoice()
        {
            using var s = new Start().Sound("voice/jp/death", 1);
            // Index 1 is the die command's step, after the load step at index 0.
            var die = Start.Steps(s.Run("die"))[1];
            Assert.Contains("[Game] death: Kisame", die);
            Assert.Contains("sound audio/voice/jp/death_1.wav volume 1.00", die);
            Assert.Contains("clip Death,", Kisame(die));
        }

        [Fact]
        public void Job10_EffectSetsSpawnAndTheFxPackFeedsTheFallbackShark()
        {
            // Three effect sets and an FX pack with a shark_head mesh are provided, so the skills
            // play their effects instead of only the fallbacks checked in Job06.
            using var s = new Start().Effect("mptc04", "Play").Effect("bomb", "Fly").Effect("mptc03", "Play")
                                     .Put("assets/fx/fx.fm1.gz", Pack.Fx("FM01", "shark_head"));
            // steps[3] is the wait after the primary, steps[6] the wait after the secondary cast
            // toward the wall, and steps[8] the wait after the special.
            var steps = Start.Steps(s.Run("enemy:0:2", "primary", "wait:1", "wall:5", "secondary", "wait:1", "special", "wait:3"));
            Assert.Contains("Effect 'mptc04': 1 nodes, 1 meshes, 1 clips", steps[3]);
            Assert.Contains("new: KisameEffect_mptc04_Play x1", steps[3]);
            Assert.Contains("KisameEffect_bomb_Fly x3", steps[6]);
            Assert.Contains("KisameEffect_mptc03_Play x", steps[6]);
            // With effect sets present, the secondary spawns bomb effects rather than fallback
            // sharks. The FX pack's mesh loads only later, in the special's step, where it feeds
            // the single KisameShark.
            Assert.DoesNotContain("KisameShark", steps[6]);
            Assert.Contains("Loaded 1 Kisame FX meshes", steps[8]);
            Assert.Contains("new: KisameShark x1", steps[8]);
        }

        [Theory]
        [InlineData(null, "jp")]
        [InlineData(" En ", "en")]
        [InlineData("fr", "jp")]
        public void Job11_VoiceInTheConfiguredLanguageAndSfxAtTheirPositions(string config, string lang)
        {
            // Both languages' hurt voices and three hit sounds are registered, so the asserts can
            // tell which language folder was chosen.
            using var s = new Start().Sound("voice/jp/hurt_m", 4).Sound("voice/en/hurt_m", 4).Sound("sfx/hit", 3);
            // A null case skips Config altogether and so tests the default. " En " must be trimmed
            // and matched regardless of case, and the unknown "fr" must fall back to jp.
            if (config != null) s.Config(config);
            var output = s.Run("hurt:30", "enemy:0:2", "primary", "wait:1");
            Assert.Matches($@"sound audio/voice/{lang}/hurt_m_[1-4]\.wav volume 0\.80 at \(0\.00, 0\.00, 0\.00\)", output);
            // Sounds from the other language's folder must never play, not even once.
            Assert.DoesNotContain(lang == "jp" ? "voice/en/" : "voice/jp/", output);
            Assert.Matches(@"sound audio/sfx/hit_[1-3]\.wav volume 0\.85 at \(0\.00, 1\.15, 1\.80\)", output);
        }
    }
}
