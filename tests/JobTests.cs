/*
 * End-to-end tests that run the program through Session, one per fresh folder. Each test answers
 * the arc-size prompt, presses a menu key, answers any prompts, waits for the job's closing text,
 * and then checks the files left in the session folder. Level and Pattern build line generators
 * for Session.Result, which uses the first generator that returns non-null for a line and "0 0 0
 * 0" otherwise. The assembly attribute stops these tests from running in parallel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QCA_ROTATE_NOT.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Every job prints this when it ends, so tests wait for it before reading files; typing a
        /// space after it returns to the menu that Next waits for.
        /// </summary>
        const string Done = "Press any key to continue ...";

        /// <summary>
        /// Lists only files, not subfolders, as sorted bare names so they can be compared with
        /// fixed arrays; the Split test relies on part folders being left out.
        /// </summary>
        static string[] Circuits(Session s, string folder = "Outputs") =>
            Directory.GetFiles(s[folder]).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        /// <summary>The two values that A checks at a level: the fourth field of lines 1828 + 607*level + 17 and + 53.</summary>
        static Func<int, string> Level(int level, string first, string second) =>
            i => i == 1828 + 607 * level + 17 ? "0 0 0 " + first : i == 1828 + 607 * level + 53 ? "0 0 0 " + second : null;

        /// <summary>The +1, -1, +1, -1 pattern that W and C keep, in the third field of lines 640, 665, 1255 and 1275.</summary>
        static string Pattern(int i) =>
            i == 640 || i == 1255 ? "0 0 1.000000e+000 0" : i == 665 || i == 1275 ? "0 0 -1.000000e+000 0" : null;

        [Fact]
        public void StartWithoutLayoutSaysNotFound()
        {
            // Without layout only the exe and libuser32.so are copied, so the program finds no
            // Not-normal and reports it.
            using (var s = new Session(layout: false))
                s.Expect("Not-normal not found!");
        }

        [Fact]
        public void GenerateWritesEachCellRotatedAboutItsCentre()
        {
            using (var s = new Session())
            {
                s.Start("90", 'G');
                s.Expect(Done);
                string[] names = Circuits(s);
                // An arc of 90 yields 33 circuits here, and the dictionary holds one line for
                // each.
                Assert.Equal(33, names.Length);
                Assert.Equal(new[] { "000000_0_1", "000032_2_11" }, new[] { names[0], names[32] });
                Assert.Equal(33, File.ReadAllLines(s["Dictionary.txt"]).Length);

                // The third listed cell starts at line 35; 000007_1_3 is that cell at 90 degrees.
                string[] before = File.ReadAllLines(s["Not-normal"]), after = File.ReadAllLines(s["Outputs/000007_1_3"]);
                // Takes the number after '=' and parses it with the invariant culture, so '.' is
                // the decimal sign under any test locale.
                Func<string, double> value = l => double.Parse(l.Split('=')[1], CultureInfo.InvariantCulture);
                double px = value(before[37]), py = value(before[38]);
                // Each index is an x line whose y follows at i + 1; every line not in these pairs
                // must come through unchanged.
                int[] moved = { 43, 56, 64, 72, 80 };
                for (int i = 0; i < before.Length; i++)
                    if (moved.Contains(i))
                    {
                        // A 90 degree turn gives x' = px - (y - py) and y' = py + (x - px). For
                        // example, the point (px + 2, py + 1) moves to (px - 1, py + 2).
                        Assert.Equal(px - (value(before[i + 1]) - py), value(after[i]), 0.001);
                        Assert.Equal(py + (value(before[i]) - px), value(after[i + 1]), 0.001);
                    }
                    else if (!moved.Contains(i - 1))
                        Assert.Equal(before[i], after[i]);
            }
        }

        [Fact]
        public void PredictCountsCircuitsAndDefaultsBlankAnswers()
        {
            using (var s = new Session())
            {
                s.Start("90", 'P');
                s.Expect("Simulation time per circuit:");
                s.Type("\r");
                string shown = s.Expect(Done);
                Assert.Contains("Total Circuits:33", shown);
                // Pressing only Enter accepts the defaults, which the estimate echoes as 30 s and
                // 30 threads.
                Assert.Contains("(30s each citcuit using 30 Threads):1 H.", shown);
            }
        }

        [Fact]
        public void CreateFoldersMovesOldOnesAside()
        {
            using (var s = new Session())
            {
                // These files make Results and Outputs non-empty before F runs, so the move to
                // _Results and _Outputs can be seen.
                s.Result("Results/r");
                s.Result("Outputs/o");
                s.Start("", 'F');
                s.Expect(Done);
                Assert.True(File.Exists(s["_Results/r"]) && File.Exists(s["_Outputs/o"]));
                // Later runs move the new folders to the first free name with one more '_'.
                for (int run = 0; run < 2; run++)
                {
                    s.Type(" ");
                    s.Next('F');
                    s.Expect(Done);
                }
                // The first extra run finds _Results taken and uses __Results, and the second run
                // uses ___Results. Each run leaves new, empty Results and Outputs folders.
                Assert.True(Directory.Exists(s["___Results"]) && Directory.Exists(s["___Outputs"]));
                Assert.Empty(Directory.GetFileSystemEntries(s["Results"]));
                Assert.Empty(Directory.GetFileSystemEntries(s["Outputs"]));
            }
        }

        [Fact]
        public void AnalysisFindsTheLevelAboveTheHighestHit()
        {
            using (var s = new Session())
            {
                s.Start("90", 'G');
                s.Expect(Done);
                // With no generators, every line is "0 0 0 0", so no level is hit.
                s.Result("Results/000001_1_1");
                s.Result("Results/000002_2_1", Level(15, "0.9", "0.1"));
                // Level 9 misses by its second value; level 5 hits at both bounds.
                s.Result("Results/000003_0_2", Level(9, "0.9", "7.100000e-001"), Level(5, "7.000000e-001", "0.7"));
                // A one-line result, shorter than any level line, must be read without failing.
                File.WriteAllLines(s["Results/000004_1_2"], new[] { "0 0 0 0" });
                s.Type(" ");
                s.Next('A');
                s.Expect(Done);

                string[] analysis = File.ReadAllLines(s["Analysis.txt"]);
                Assert.Equal(33, analysis.Length);
                // Each analysis line joins the name's middle field, the found level and the name's
                // last field with '$'. Level 15 gives 16, level 5 gives 6, and results with no hit
                // give 0.
                Assert.Contains("0$0$1", analysis);
                Assert.Contains("1$0$1", analysis);
                Assert.Contains("2$16$1", analysis);
                Assert.Contains("0$6$2", analysis);
                // Only 000002_2_1 and 000003_0_2 get a level other than 0, so the missing, flat
                // and one-line results all give 0.
                Assert.Equal(31, analysis.Count(l => l.Split('$')[1] == "0"));
                string[] errors = File.ReadAllLines(s["Analysis_2.txt"]);
                // The assertions require a count of 1 followed by the path of 000002_2_1.
                Assert.Equal(2, errors.Length);
                Assert.Equal("1", errors[0]);
                Assert.EndsWith("000002_2_1", errors[1]);
                string[] script = File.ReadAllLines(s["MatlabCode.txt"]);
                Assert.Equal(new[] { "a = [];", "b = [];", "c = [];", "tbl = table(a,b,c);" }, script.Take(4));
                Assert.StartsWith("h = heatmap(tbl,", script[4]);
            }
        }

        [Theory]
        [InlineData(20, 20, 13)]
        [InlineData(11, 11, 11, 11)]
        public void SplitMovesCircuitsIntoParts(int max, params int[] parts)
        {
            using (var s = new Session())
            {
                s.Start("90", 'G');
                s.Expect(Done);
                s.Type(" ");
                s.Next('L');
                s.Expect("Max Circuits in each part:");
                s.Type(max + "\r");
                s.Expect(parts.Length + " parts were created!");

                Assert.Empty(Directory.GetFiles(s["Outputs"]));
                Assert.Equal(parts.Length, Directory.GetDirectories(s["Outputs"]).Length);
                for (int k = 0; k < parts.Length; k++)
                {
                    string part = "Outputs/Part" + k;
                    // Each part gets its own layout and exe, an empty Results folder, and its
                    // share of circuits under Outputs.
                    Assert.Equal(new[] { "Not-normal", "QCA_Rotate.exe" }, Circuits(s, part));
                    Assert.Empty(Directory.GetFileSystemEntries(s[part + "/Results"]));
                    Assert.Equal(parts[k], Circuits(s, part + "/Outputs").Length);
                }
            }
        }

        [Fact]
        public void CleanListsResultsWithoutThePatternAndDeletesThemOnD()
        {
            using (var s = new Session())
            {
                s.Result("Results/kept", Pattern);
                s.Result("Results/flat");
                s.Result("Results/late", i => i == 1275 ? "0 0 1.000000e+000 0" : null, Pattern);
                File.WriteAllLines(s["Results/short"], new[] { "0 0 1.000000e+000 0" });
                s.Start("", 'C');
                string listed = s.Expect("Press D to delete ...");
                Assert.Equal(3, Regex.Matches(listed, "/Results/(flat|late|short) : ").Count);
                Assert.DoesNotContain("kept", listed);
                // Lowercase d ends the job without deleting anything.
                s.Type("d");
                s.Expect(Done);
                Assert.Equal(new[] { "flat", "kept", "late", "short" }, Circuits(s, "Results"));

                s.Type(" ");
                s.Next('C');
                s.Expect("Press D to delete ...");
                s.Type("D");
                s.Expect(Done);
                Assert.Equal(new[] { "kept" }, Circuits(s, "Results"));
            }
        }

        [Fact]
        public void SimulateRemainingRunsOnlyCircuitsWithoutResults()
        {
            string stub = AppContext.BaseDirectory;
            // Walks up from the test binaries to the folder that holds stubs/QCADesigner, which is
            // given to the program as the simulator.
            while (!File.Exists(Path.Combine(stub, "stubs", "QCADesigner")))
                stub = Path.GetDirectoryName(stub.TrimEnd('/'));
            using (var s = new Session())
            {
                s.Start("180", 'G');
                s.Expect(Done);
                string[] names = Circuits(s);
                foreach (string n in names.Take(19))
                    s.Result("_Results/" + n);
                s.Result("Results/" + names[19]);
                s.Type(" ");
                s.Next('W');
                // Six blank answers take the defaults, and the seventh prompt gets 0.
                foreach (string answer in new[] { "", "", "", "", "", "", "0" })
                {
                    s.Expect("):");
                    s.Type(answer + "\r");
                }
                string shown = s.Expect("Enter QCA Designer Path:");
                s.Type(Path.Combine(stub, "stubs", "QCADesigner") + "\r");
                s.Expect("Enter Number of Cores:");
                // A non-numeric core count makes the program ask again.
                s.Type("two\r");
                s.Expect("Enter Number of Cores:");
                s.Type("2\r");
                // A result cut short by the simulator is deleted, not read past its end.
                shown += s.Expect("Waiting for ");
                File.WriteAllLines(s["Results/" + names[20]], new[] { "0 0 1.000000e+000 0" });
                // The longer timeout allows for both simulator runs.
                shown += s.Expect(Done, 180);

                // The 19 circuits with results under _Results are deleted from Outputs, names[19]
                // is skipped because Results already holds its result, and two circuits are
                // simulated.
                Assert.Equal(19, Regex.Matches(shown, "Deleteing ").Count);
                Assert.Single(Regex.Matches(shown, "Skipping "));
                Assert.Equal(2, Regex.Matches(shown, "Simulating ").Count);
                Assert.DoesNotContain("Exception", shown);
                Assert.Equal(3, Circuits(s).Length);
                // The one-line result for names[20] has been deleted, and only the prepared result
                // is left.
                Assert.Equal(new[] { names[19] }, Circuits(s, "Results"));
            }
        }
    }
}
