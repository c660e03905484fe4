using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AlviZa.Tests
{
    /// <summary>
    /// Drives the built program as a user does: a fresh working folder with visual/, commands
    /// typed at its prompt, and the printed text and written files read back.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The end of input ends the program at its first prompt.
        /// </summary>
        [Fact]
        public void StartShowsTitleAndPrompt()
        {
            string output = Run(Folder());
            Assert.Equal("Visual generator\n>", output);
        }

        /// <summary>
        /// A missing script is reported and the prompt returns.
        /// </summary>
        [Fact]
        public void DebugPrintsScriptResult()
        {
            string output = Run(Folder(), "/debug", "missing", "/debug", "linear");
            Assert.Contains("Could not find file", output);
            Assert.Contains("54.166666666666664", output);
        }

        /// <summary>
        /// A move from tick 0 also starts at the "start" value: z goes 3 to 43 over 40 ticks, so
        /// tick 1 is 4. x goes -0.1 to 0.2 over 3 ticks, and tick 1 is written 0, not in exponent
        /// notation.
        /// </summary>
        [Fact]
        public void RelativePathWritesOffsetsAtSelector()
        {
            string folder = Folder(("rel", "{'time': 40, 'relative': true, 'o': '@e[tag=center]', 'start': [-0.1, 0, 3, 0, 0], 'events': [{'by': true, 'time': 0, 'last': 40, 'moves': [{'axis': 'z', 'to': 43, 'func': 'linear'}]}, {'by': true, 'time': 0, 'last': 3, 'moves': [{'axis': 'x', 'to': 0.2, 'func': 'linear'}]}]}"));
            Assert.Contains("完成", Run(folder, "rel"));
            Dictionary<string, string> files = Files(folder, "rel");
            Assert.Contains("execute if score $SV_timer_rel SV_timer matches 1 at @e[tag=center] run tp @a[tag=SV_ctred] ~0 ~0 ~4 ~0 ~0\n", files["0_0.mcfunction"]);
            Assert.Contains("execute if score $SV_timer_rel SV_timer matches 0..2 run function svisual:visual/output/rel/0_0\n", files["1_0.mcfunction"]);
            Assert.EndsWith("execute if score $SV_timer_rel SV_timer matches 243.. run scoreboard players set $SV_timer_rel SV_timer -1\n", files["tick.mcfunction"]);
        }

        /// <summary>
        /// Running the same name again leaves the files of one run, not the old lines plus new.
        /// </summary>
        [Fact]
        public void AbsolutePathWritesCoordinatesAndRerunReplacesFiles()
        {
            string folder = Folder(("abs", "{'time': 20, 'relative': false, 'o': '', 'start': [1, 2, 3, 4, 5], 'events': [{'by': false, 'time': 0, 'last': 10, 'moves': [{'axis': 'x', 'to': 11, 'func': 'linear'}]}]}"));
            Run(folder, "abs");
            Dictionary<string, string> files = Files(folder, "abs");
            Assert.Contains("execute if score $SV_timer_abs SV_timer matches 5 run tp @a[tag=SV_ctred] 6 2 3 4 5\n", files["0_2.mcfunction"]);
            Assert.Equal("execute if score $SV_timer_abs SV_timer matches 0..31 run function svisual:visual/output/abs/4_0\n" + "execute if score $SV_timer_abs SV_timer matches 32.. run scoreboard players set $SV_timer_abs SV_timer -1\n", files["tick.mcfunction"]);
            Run(folder, "abs");
            Assert.Equal(files, Files(folder, "abs"));
        }

        /// <summary>
        /// A move without "func", an event without "last" and a missing file are each reported,
        /// and nothing is written.
        /// </summary>
        [Fact]
        public void BadInputIsReportedAndNothingWritten()
        {
            string folder = Folder(("nofunc", "{'time': 10, 'relative': false, 'o': '', 'start': [0, 0, 0, 0, 0], 'events': [{'by': false, 'time': 0, 'last': 5, 'moves': [{'axis': 'x', 'to': 1}]}]}"), ("nolast", "{'time': 10, 'relative': false, 'o': '', 'start': [0, 0, 0, 0, 0], 'events': [{'by': false, 'time': 0, 'moves': []}]}"));
            string output = Run(folder, "nofunc", "nolast", "missing");
            Assert.Equal(2, output.Split("JSON格式错误").Length - 1);
            Assert.Contains("Could not find file", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "visual", "output")));
        }

        /// <summary>
        /// y holds 10 between its moves at 0..10 and 20..30; x follows the move listed first where
        /// a later one overlaps it.
        /// </summary>
        [Fact]
        public void AxisHoldsBetweenMovesAndEarlierMoveWinsOverlap()
        {
            string folder = Folder(("rules", "{'time': 30, 'relative': false, 'o': '', 'start': [0, 0, 0, 0, 0], 'events': [{'by': false, 'time': 0, 'last': 10, 'moves': [{'axis': 'x', 'to': 10, 'func': 'linear'}, {'axis': 'y', 'to': 10, 'func': 'linear'}]}, {'by': false, 'time': 5, 'last': 5, 'moves': [{'axis': 'x', 'to': -50, 'func': 'linear'}]}, {'by': false, 'time': 20, 'last': 10, 'moves': [{'axis': 'y', 'to': 0, 'func': 'linear'}]}]}"));
            Run(folder, "rules");
            Dictionary<string, string> files = Files(folder, "rules");
            Assert.Contains("matches 8 run tp @a[tag=SV_ctred] 8 8 0 0 0\n", files["0_4.mcfunction"]);
            Assert.Contains("matches 15 run tp @a[tag=SV_ctred] 10 10 0 0 0\n", files["0_7.mcfunction"]);
            Assert.Contains("matches 25 run tp @a[tag=SV_ctred] 10 5 0 0 0\n", files["0_12.mcfunction"]);
        }

        /// <summary>
        /// Makes a fresh working folder with the shipped visual/funcs/linear.py and each given JSON
        /// as visual/&lt;name&gt;.json.
        /// </summary>
        private static string Folder(params (string name, string json)[] files)
        {
            string folder = Directory.CreateTempSubdirectory("alviza").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "visual", "funcs"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "linear.py"), Path.Combine(folder, "visual", "funcs", "linear.py"));
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, "visual", file.name + ".json"), file.json);
            }
            return folder;
        }

        /// <summary>
        /// Starts the program in folder, types lines at its prompt, ends its input and returns
        /// what it printed until it exits, or until it is killed after a minute.
        /// </summary>
        private static string Run(string folder, params string[] lines)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "AlviZa.dll") + "\"");
            info.WorkingDirectory = folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            using Process process = Process.Start(info);
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            foreach (string line in lines)
            {
                process.StandardInput.WriteLine(line);
            }
            process.StandardInput.Close();
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
            }
            return output.Result;
        }

        /// <summary>
        /// Reads every file under visual/output/&lt;name&gt;/ of folder, by file name.
        /// </summary>
        private static Dictionary<string, string> Files(string folder, string name)
        {
            return Directory.GetFiles(Path.Combine(folder, "visual", "output", name)).ToDictionary(Path.GetFileName, File.ReadAllText);
        }
    }
}
