/*
 * Reads commands from the console and, for each name typed, turns visual/<name>.json into a tree
 * of .mcfunction files that teleport tagged players along a precomputed path, one position per
 * timer tick. The JSON events are parsed into Event and Move values, and each Move runs a Python
 * file whose func computes one axis between a start and a target. Main regroups the moves into
 * five per-axis lists in the static moves field, which HasMove then scans while every tick's
 * position is sampled. The sampled rows are written as one command per tick, and higher levels of
 * files narrow the timer range step by step, so tick.mcfunction reaches the right position line
 * through a few range checks per level. Each command resets the shared engine and lists before it
 * uses them, so no state carries over from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Newtonsoft.Json.Linq;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace AlviZa
{
    /// <summary>
    /// Holds all state in static fields: the Python engine and the lists built for the current
    /// name, which every command replaces before use.
    /// </summary>
    class Program
    {
        /// <summary>
        /// One timed entry from the JSON "events" array. Its start tick and duration apply to every
        /// move it lists.
        /// </summary>
        struct Event
        {
            public bool by;
            public int time;
            public int last;
            /// <summary>
            /// Each entry is tied to one axis, and all of them copy this event's time and last.
            /// </summary>
            public List<Move> moves;
            public Event(bool by, int time, int last, List<JToken> moves)
            {
                this.by = by;
                this.time = time;
                this.last = last;
                this.moves = new List<Move>();
                foreach (JToken move in moves)
                {
                    // The event's time and last are passed on, so every move in one event runs
                    // over the same tick window, each toward its own target and with its own
                    // function.
                    this.moves.Add(new Move(move["axis"].ToString(), time, last, (double)move["to"], move["func"].ToString()));
                }
            }
        }
        /// <summary>
        /// A single axis's change over the ticks time..time+last, both inclusive, toward the value
        /// to, shaped by a loaded Python script.
        /// </summary>
        struct Move
        {
            public string axis;
            public int time;
            public int last;
            public double to;
            /// <summary>
            /// The scope returned by ExecuteFile. func is looked up on it dynamically only when it
            /// is called, so a script without func fails at sampling time, not here.
            /// </summary>
            public dynamic script;
            public Move(string axis, int time, int last, double to, string func)
            {
                this.axis = axis;
                this.time = time;
                this.last = last;
                this.to = to;
                // Runs the script file again for every move, even when several moves name the same
                // func. It uses whatever engine pyEngine holds at that moment, relative to the
                // working directory.
                this.script = pyEngine.ExecuteFile("visual/funcs/" + func + ".py");
            }
        }
        /// <summary>
        /// Replaced at the start of each command, so scripts loaded for one name are not kept for
        /// the next.
        /// </summary>
        static private ScriptEngine pyEngine = Python.CreateEngine();
        static private List<Event> events = new List<Event>();
        /// <summary>
        /// Five lists indexed 0..4 for x, y, z, rx and ry. The same index picks the "start" entry,
        /// the column in each sampled row and the argument position in the tp command. HasMove
        /// indexes it, so all five lists must exist before sampling.
        /// </summary>
        static private List<List<Move>> moves = new List<List<Move>>();
        /// <summary>
        /// Loops forever: "/debug" tests one function script, and any other line is taken as the
        /// name of a JSON file to generate from.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Write("Visual generator\n");
            while (true)
            {
                Console.Write(">");
                string input = Console.ReadLine();
                switch (input)
                {
                    case "/debug":
                        {
                            // The script name is read from a second line, without a prompt.
                            string name = Console.ReadLine();
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            // A new engine is created, so the script runs without anything earlier
                            // loads defined in the old one.
                            pyEngine = Python.CreateEngine();
                            try
                            {
                                dynamic script = pyEngine.ExecuteFile("visual/funcs/" + name + ".py");
                                // Sample call in the same argument order as the sampling step:
                                // start 50, target 80, duration 72, elapsed 10. The returned value
                                // is printed.
                                Console.WriteLine(script.func(50d, 80d, 72d, 10d));
                            }
                            catch (Exception e)
                            {
                                // A missing or broken script is reported like a generation
                                // error, and the prompt returns.
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine(e.Message);
                            }
                            Console.ResetColor();
                            break;
                        }
                    // End of input, as after Ctrl-D or a piped list of names, ends the program.
                    case null:
                        return;
                    default:
                        {
                            try
                            {
                                // The engine is created before any Move is built, because each
                                // Move constructor loads its script into the current pyEngine.
                                pyEngine = Python.CreateEngine();
                                events.Clear();
                                moves.Clear();
                                // All five axis lists are added first, so moves[0] to moves[4]
                                // exist before the grouping step and HasMove use them.
                                moves.Add(new List<Move>());
                                moves.Add(new List<Move>());
                                moves.Add(new List<Move>());
                                moves.Add(new List<Move>());
                                moves.Add(new List<Move>());


                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("尝试读取文件visual/" + input + ".json");
                                // The path is built from the typed line as is. A missing file
                                // throws, and its message is printed in red by the catch below.
                                JObject json = JObject.Parse(File.ReadAllText("visual/" + input + ".json"));

                                List<JToken> jsonevents = json["events"].ToList();
                                Console.WriteLine("解析JSON中");
                                foreach (var jsonevent in jsonevents)
                                {
                                    // Events are kept in file order. That order decides which move
                                    // HasMove finds first when moves on one axis overlap.
                                    events.Add(new Event((bool)jsonevent["by"], (int)jsonevent["time"], (int)jsonevent["last"], jsonevent["moves"].ToList()));
                                }
                                foreach (var entry in events)
                                {
                                    foreach (var move in entry.moves)
                                    {
                                        // Moves are grouped by axis name. An axis other than these
                                        // five is dropped without error, so that axis keeps its
                                        // start value.
                                        switch (move.axis)
                                        {
                                            case "x":
                                                moves[0].Add(move);
                                                break;
                                            case "y":
                                                moves[1].Add(move);
                                                break;
                                            case "z":
                                                moves[2].Add(move);
                                                break;
                                            case "rx":
                                                moves[3].Add(move);
                                                break;
                                            case "ry":
                                                moves[4].Add(move);
                                                break;
                                        }
                                    }
                                }

                                //生成点
                                List<double[]> pos = new List<double[]>();
                                // time+1 rows, for ticks 0..time inclusive. Each row holds x, y,
                                // z, rx and ry.
                                for (int t = 0; t <= (int)json["time"]; t++)
                                {
                                    pos.Add(new double[5]);
                                }
                                for (int a = 0; a < 5; a++)
                                {
                                    // "start" needs five numbers in axis order. Tick 0 always
                                    // takes them unchanged.
                                    double start = (double)json["start"][a];
                                    double moveStart = start;
                                    pos[0][a] = start;
                                    // Each axis is sampled on its own, tick by tick, since each
                                    // value depends on the one before it.
                                    for (int t = 1; t <= (int)json["time"]; t++)
                                    {
                                        if (HasMove(t, out Move move, a))
                                        {
                                            // On a move's first tick, the value reached so far is
                                            // latched into moveStart. It becomes the start value for
                                            // the whole interpolation, and the position holds for
                                            // that tick.
                                            if (move.time == t)
                                            {
                                                moveStart = pos[t - 1][a];
                                                pos[t][a] = pos[t - 1][a];
                                            }
                                            else
                                            {
                                                // func receives (start value, target, duration,
                                                // elapsed ticks). Example: a move with time 10 and
                                                // last 20 latches at t=10, calls func with elapsed
                                                // 1..20 for t=11..30, and at t=31 it no longer
                                                // matches, so pos[31] repeats pos[30].
                                                pos[t][a] = move.script.func(moveStart, move.to, (double)move.last, t - move.time);
                                            }
                                        }
                                        else
                                        {
                                            // With no active move, the axis holds its previous
                                            // value.
                                            pos[t][a] = pos[t - 1][a];
                                        }
                                    }
                                }
                                //执行顺序
                                Console.Write("尝试生成函数文件\n|");
                                // depth is the fan-out of every file level, at least 1. For time
                                // 1000: 1000^0.2 is about 3.98, plus 1 gives 4.98, so depth is 4,
                                // and 4^5 = 1024 covers the 1001 ticks within five levels.
                                int depth = (int)(Math.Pow((int)json["time"], 0.2) + 1);
                                // The directory is removed with its contents, because every file
                                // below is opened in Append mode.
                                if (Directory.Exists("visual/output/" + input))
                                {
                                    Directory.Delete("visual/output/" + input, true);
                                }
                                Directory.CreateDirectory("visual/output/" + input);
                                // "relative" chooses between tp offsets from the entity picked by
                                // "o" and absolute coordinates. Both branches build the same file
                                // tree.
                                if ((bool)json["relative"])
                                {
                                    string selector = json["o"].ToString();
                                    // Starts at -1, so the first file opened at i=0 is numbered 0.
                                    int count = -1;
                                    FileStream fs;
                                    StreamWriter fw = null;
                                    for (int i = 0; i < pos.Count; i++)
                                    {
                                        // A new level-0 file begins every depth ticks, after the
                                        // previous writer is flushed and closed. File 0_k holds
                                        // ticks k*depth..(k+1)*depth-1.
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            // The output folder was emptied above, so each file
                                            // holds only this run's lines.
                                            fs = new FileStream("visual/output/" + input + "/0_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Matches exactly one timer value. It runs at the selected
                                        // entity and moves tagged players by the five sampled
                                        // values, each prefixed with ~ as an offset.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i + " at " + selector + " run tp @a[tag=SV_ctred] ~" + Format(pos[i][0]) + " ~" + Format(pos[i][1]) + " ~" + Format(pos[i][2]) + " ~" + Format(pos[i][3]) + " ~" + Format(pos[i][4]);
                                        fw.Write(cmd + "\n");
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    // max is the index of the last level-0 file, so the next level
                                    // writes max+1 lines, one per file.
                                    int max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/1_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth + ".." + ((i + 1) * depth - 1) + " run function svisual:visual/output/" + input + "/0_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/2_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth + ".." + ((i + 1) * depth * depth - 1) + " run function svisual:visual/output/" + input + "/1_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/3_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Ranges grow to depth^3 ticks per line. The index i is
                                        // also the number of the level-2 file called.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/2_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/4_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Last intermediate level: each line spans depth^4 ticks
                                        // and calls 3_i.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/3_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    // For time 1000 and depth 4, the file counts per level are
                                    // 251, 63, 16, 4 and 1, so max is 0 here and the loop below
                                    // runs once.
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        fs = new FileStream("visual/output/" + input + "/tick.mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                        fw = new StreamWriter(fs);
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/4_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    // Sets the timer to -1 once it reaches the end of the covered
                                    // ranges: (max+1)*depth^5, which is 1024 in the example. Ticks
                                    // 1001..1023 pass through the tree but match no position line,
                                    // so no one is moved until the reset.
                                    fw.WriteLine("execute if score $SV_timer_" + input + " SV_timer matches " + ((max + 1) * depth * depth * depth * depth * depth) + ".. run scoreboard players set $SV_timer_" + input + " SV_timer -1");
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|\n");
                                }
                                else
                                {
                                    // Absolute branch: the same five-level tree as above, with
                                    // only the level-0 command changed.
                                    int count = -1;
                                    FileStream fs;
                                    StreamWriter fw = null;
                                    for (int i = 0; i < pos.Count; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/0_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Without "at" and without the ~ prefixes, the five values
                                        // are used as absolute position and rotation.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i + " run tp @a[tag=SV_ctred] " + Format(pos[i][0]) + " " + Format(pos[i][1]) + " " + Format(pos[i][2]) + " " + Format(pos[i][3]) + " " + Format(pos[i][4]);
                                        fw.Write(cmd + "\n");
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    // From here on, the levels match the relative branch line for
                                    // line: each takes max+1 lines from the level below and groups
                                    // them by depth.
                                    int max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/1_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Line i covers ticks i*depth..(i+1)*depth-1 and calls
                                        // 0_i, as in the relative branch.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth + ".." + ((i + 1) * depth - 1) + " run function svisual:visual/output/" + input + "/0_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/2_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Ranges of depth^2 ticks, calling the level-1 files.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth + ".." + ((i + 1) * depth * depth - 1) + " run function svisual:visual/output/" + input + "/1_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/3_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Ranges of depth^3 ticks, calling the level-2 files.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/2_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|");
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        if (i % depth == 0)
                                        {
                                            fw?.Flush();
                                            fw?.Close();
                                            count++;
                                            fs = new FileStream("visual/output/" + input + "/4_" + count + ".mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                            fw = new StreamWriter(fs);
                                        }
                                        // Ranges of depth^4 ticks, calling the level-3 files.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/3_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    max = count;
                                    count = -1;
                                    for (int i = 0; i <= max; i++)
                                    {
                                        fs = new FileStream("visual/output/" + input + "/tick.mcfunction", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                                        fw = new StreamWriter(fs);
                                        // Top-level ranges of depth^5 ticks in tick.mcfunction,
                                        // each calling one level-4 file.
                                        string cmd = "execute if score $SV_timer_" + input + " SV_timer matches " + i * depth * depth * depth * depth * depth + ".." + ((i + 1) * depth * depth * depth * depth * depth - 1) + " run function svisual:visual/output/" + input + "/4_" + i;
                                        fw.WriteLine(cmd);
                                    }
                                    // The same reset rule as the relative branch: the timer is set
                                    // to -1 at (max+1)*depth^5.
                                    fw.WriteLine("execute if score $SV_timer_" + input + " SV_timer matches " + ((max + 1) * depth * depth * depth * depth * depth) + ".. run scoreboard players set $SV_timer_" + input + " SV_timer -1");
                                    fw.Flush();
                                    fw.Close();
                                    fw = null;
                                    Console.Write("===|\n");
                                }
                                // Reached only when parsing, sampling and every file write
                                // finished without throwing.
                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.WriteLine("完成");
                                Console.ResetColor();
                            }
                            catch (Exception e)
                            {
                                Console.ForegroundColor = ConsoleColor.Red;
                                // Missing JSON keys surface as NullReferenceException from the
                                // indexers, or as ArgumentNullException from the casts and ToList,
                                // so both are reported as a format error. Everything else shows
                                // the exception message.
                                if (e.GetType() == typeof(NullReferenceException) || e.GetType() == typeof(ArgumentNullException))
                                {
                                    Console.WriteLine("JSON格式错误");
                                }
                                else
                                {
                                    Console.WriteLine(e.Message);
                                }
                                Console.ResetColor();
                            }
                            break;
                        }
                }

            }
        }
        /// <summary>
        /// Linear scan of one axis's moves. Both ends are inclusive, so a move spans last+1 ticks,
        /// and when moves overlap, the first in list order wins.
        /// </summary>
        private static bool HasMove(int time, out Move move, int axis)
        {
            foreach (var m in moves[axis])
            {
                if (m.time <= time && time <= m.time + m.last)
                {
                    move = m;
                    return true;
                }
            }
            // With no match, move is a zeroed struct with a null script. Callers must check the
            // return value before using it.
            move = default(Move);
            return false;
        }
        /// <summary>
        /// Writes a sampled value for a tp command: a point as the decimal separator in every
        /// locale, and plain digits rounded to 15 significant figures, never exponent notation.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }
    }
}
