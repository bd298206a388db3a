/*
 * Tests the plug-in end to end through the host example. Jobs runs each scenario as a separate
 * "dotnet Host.dll" process in a new temp working folder that holds config/<Guid>.cfg. It writes
 * the commands to the process's input and asserts on the printed text, cut into pieces at each ">
 * show" echo. Several Runs on one folder act as successive sessions, because the host saves pins
 * and custom data to profile.txt there and reads them back. Loading instead loads TorreLio.dll
 * into the test process itself, reads Harmony's record of installed patches, and checks SafePatch
 * against a probe class whose first target method does not exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xunit;

namespace TorreLio.Tests
{
    /// <summary>
    /// Each job started as the README starts it: the host example in a process of its own, in a fresh
    /// working folder, with the player's commands on its input.
    /// </summary>
    public class Jobs
    {
        /// <summary>
        /// The test output folder, which RunHost uses as the host folder: Host.dll is started from
        /// here, and the Host looks for plug-in DLLs in its own base directory.
        /// </summary>
        internal static readonly string Bin = AppContext.BaseDirectory;

        /// <summary>A fresh working folder whose config file holds the given lines.</summary>
        internal static string Folder(string config = "")
        {
            // Each call gets a new, uniquely named folder, so no two runs share a profile.txt
            // unless a test passes the same folder again.
            string dir = Directory.CreateTempSubdirectory("torrelio").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // The file is written even when config is empty, so every run starts with a config
            // file present under the plug-in's Guid.
            File.WriteAllText(Path.Combine(dir, "config", Plugin.Guid + ".cfg"), config);
            return dir;
        }

        /// <summary>
        /// No plug-in arguments, so the Host loads its default TorreLio.dll from Bin.
        /// </summary>
        internal static string Run(string dir, params string[] commands) => RunHost(Bin, new string[0], dir, commands);

        /// <summary>Everything the host printed, from load to quit.</summary>
        internal static string RunHost(string host, string[] plugins, string dir, params string[] commands)
        {
            // The working folder is dir, so the host's relative config/ and profile.txt paths
            // resolve inside it; only standard output is captured.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(host, "Host.dll"));
            foreach (string p in plugins) start.ArgumentList.Add(p);
            using (Process p = Process.Start(start))
            {
                // The whole input is written at once with "quit" appended. The host echoes each
                // line as "> command" before running it, and Shows splits the output on that echo.
                // Quitting makes the host write profile.txt.
                p.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
                p.StandardInput.Close();
                // Reads until the host closes its output, which is the end of the run, and only
                // then waits for the process to exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>What each "show" printed, in order.</summary>
        static string[] Shows(string output) => output.Split("> show").Skip(1).ToArray();

        /// <summary>The one line that contains part.</summary>
        static string Line(string text, string part) => Assert.Single(text.Split('\n'), l => l.Contains(part));

        /// <summary>
        /// Two ways to stay unpatched. The config switch Pins.Enabled = false is one. The other is
        /// a host folder holding only Bin's top-level files, copied without recursion, where the
        /// test expects no pin_*.png to be found.
        /// </summary>
        [Fact]
        public void Load_OffOrWithoutArt_InstallsNoPatch()
        {
            string off = Run(Folder("[Pins]\nEnabled = false\n"), "map large", "show");
            Assert.Contains("TorreLio off (Pins.Enabled = false).", off);

            string bare = Directory.CreateTempSubdirectory("torrelio-host").FullName;
            foreach (string f in Directory.GetFiles(Bin)) File.Copy(f, Path.Combine(bare, Path.GetFileName(f)));
            string noArt = RunHost(bare, new string[0], Folder(), "map large", "show");
            Assert.Contains("missing glyph pin_copper.png", noArt);
            Assert.Contains("TorreLio: no pin_*.png found beside the DLL; mod disabled for this session.", noArt);

            // The Start, SetMapMode and UpdatePins patches would log these.
            foreach (string output in new[] { off, noArt })
                foreach (string patched in new[] { "ShowNamesZoom", "TorreLio picker", "restored glyphs", "loaded (" })
                    Assert.DoesNotContain(patched, output);
        }

        /// <summary>
        /// The first show uses the default layout: cells 22.32 wide and 24.8 apart. From copper to
        /// seamonster is 74.4 = 3 steps across and 124 = 5 steps down, which fits 24 glyphs in 4
        /// columns and 6 rows. After Columns 6, Scale 1 and a small-to-large switch, cells are 36
        /// wide and 40 apart: 200 = 5 steps and 120 = 3 steps, a 6 by 4 grid.
        /// </summary>
        [Fact]
        public void Picker_LaidOutBesideTheColumn_RebuiltAfterALayoutChange()
        {
            string[] shows = Shows(Run(Folder(), "map large", "show",
                "set Picker Columns 6", "set Picker Scale 1", "set Picker OffsetX 10", "map small", "map large", "show"));
            Assert.Contains("ui TorreLio_copper at 1703.2,742.4 size 22.32x22.32 tip 'Copper'", shows[0]);
            Assert.Contains("ui TorreLio_seamonster at 1777.6,618.4 size 22.32x22.32 tip 'Sea monster'", shows[0]);
            Assert.Contains("ui TorreLio_copper at 1580,746 size 36x36 tip 'Copper'", shows[1]);
            Assert.Contains("ui TorreLio_seamonster at 1780,626 size 36x36", shows[1]);
            foreach (string show in shows)
            {
                // In both shows there are exactly 24 glyph cells, and the Line call asserts
                // exactly one picker panel line.
                Assert.Equal(24, show.Split('\n').Count(l => l.StartsWith("ui TorreLio_")));
                Line(show, "ui TorreLioPanel");
            }

            // With the picker off, the name prefix must appear nowhere in the output, log lines
            // included.
            Assert.DoesNotContain("TorreLio_", Run(Folder("[Picker]\nEnabled = false\n"), "map large", "show"));
        }

        /// <summary>
        /// A glyph click selects the game's Icon2 type but turns every game indicator off. The next
        /// placed pin takes the glyph, and the name box is prefilled with its tooltip. A later
        /// click on a game icon clears the glyph choice. With PrefillName off the box opens empty.
        /// </summary>
        [Fact]
        public void PickAndPlace_GlyphGoesOnTheNextPin_GameIconClearsIt()
        {
            string dir = Folder();
            string[] shows = Shows(Run(dir, "map large", "click TorreLio_copper", "show", "wait 0.3", "show",
                "place 10 20", "show", "name", "click Icon0", "place 40 40", "show", "name",
                "set Picker PrefillName false", "click TorreLio_tin", "place 70 70", "show"));
            Assert.Contains("selected Icon2, indicators on: none", shows[0]);
            string glow = Line(shows[0], "ui TorreLio_copper");
            Assert.Contains("glow on", glow);
            Assert.EndsWith("highlighted", glow.Trim());
            // Only 0.3 s (3 frames) passes between the two shows, yet the copper line must differ,
            // so the glow changes from frame to frame.
            Assert.NotEqual(glow, Line(shows[1], "ui TorreLio_copper"));
            Assert.Contains("namebox open 'Copper'", shows[2]);
            Assert.Contains("sprite copper", Line(shows[2], "pin '' at 10,20"));

            Assert.Contains("selected Icon0, indicators on: Icon0", shows[3]);
            Assert.DoesNotContain("highlighted", shows[3]);
            Assert.Contains("sprite Icon0", Line(shows[3], "pin '' at 40,40"));
            Assert.Contains("namebox open ''", shows[3]);
            Assert.Contains("namebox open ''", shows[4]);
            Assert.Contains("sprite tin", Line(shows[4], "at 70,70"));
            // The glyph is kept as an "x,z,key;" entry in custom data, which the host writes to
            // profile.txt as a data line.
            Assert.Contains("10,20,copper;", File.ReadAllText(Path.Combine(dir, "profile.txt")));
        }

        /// <summary>
        /// Ink colours only glyph pins. PinScale 0.5 gives the glyph 24, while the game icon keeps
        /// 48. An Ink value that cannot be parsed falls back to 2B1C0F.
        /// </summary>
        [Fact]
        public void Look_GlyphPinsTakeInkAndPinScale()
        {
            string[] commands = { "map large", "click TorreLio_copper", "place 0 50", "name", "click Icon1", "place 0 80", "name", "wait 0.3", "show" };
            string show = Shows(Run(Folder("[Pins]\nInk = #123456\nPinScale = 0.5\n"), commands))[0];
            Assert.Contains("sprite copper colour 123456FF size 24 ", Line(show, "at 0,50"));
            Assert.Contains("sprite Icon1 colour FFFFFFFF size 48 ", Line(show, "at 0,80"));
            // An Ink that doesn't parse keeps the built-in dark ink.
            Assert.Contains("colour 2B1C0FFF", Line(Shows(Run(Folder("[Pins]\nInk = brown\n"), commands))[0], "at 0,50"));
        }

        /// <summary>
        /// The first run saves four plain pins to profile.txt. The second sets LabelIcons before
        /// opening the map. "Dungeon: Troll cave?" matches the "Troll cave" rule because the label
        /// is contained in the name. "nokey" names no glyph, so Shed keeps the game's Icon0.
        /// </summary>
        [Fact]
        public void LabelGlyphs_ByNameWhenAddedAndAtMapStart()
        {
            string dir = Folder();
            Run(dir, "place 10 10", "name Troll cave", "place 60 60", "name Dungeon: Troll cave?",
                "place 120 120", "name Hut", "place 200 200", "name Shed");
            // The new LabelIcons applies at once, before the map's first pass over the pins.
            string show = Shows(Run(dir, "set Pins LabelIcons Troll cave=trollcave, Hut=cave, Shed=nokey", "map large", "show"))[0];
            Assert.Contains("sprite trollcave", Line(show, "pin 'Troll cave'"));
            Assert.Contains("sprite trollcave", Line(show, "'Dungeon: Troll cave?'"));
            Assert.Contains("sprite cave", Line(show, "'Hut'"));
            Assert.Contains("sprite Icon0", Line(show, "'Shed'"));
        }

        /// <summary>
        /// The pin's name "Copper" does not decide its glyph: the tin glyph comes back in run two
        /// from its saved position. After the remove, run three finds nothing saved.
        /// </summary>
        [Fact]
        public void SavedGlyphs_ComeBackByPosition_RemovalDropsThem()
        {
            string dir = Folder();
            Run(dir, "map large", "click TorreLio_tin", "place 30 30", "name Copper");
            string second = Run(dir, "map large", "show", "remove 30 30");
            Assert.Contains("sprite tin", Line(second, "pin 'Copper' at 30,30"));
            Assert.Contains("TorreLio: restored glyphs on 0 pins (0 saved, 0 on the map).", Run(dir));
        }

        /// <summary>
        /// AutoPins is enabled in the config but Pins.Enabled is switched off at runtime. "wait 3"
        /// is 29 extra frames plus the one after the command, 30 frames of 0.1 s, and no pin
        /// appears. Once Pins.Enabled is on again, one second is enough for the cave to be marked.
        /// </summary>
        [Fact]
        public void OffSwitch_StopsThePerFrameWork()
        {
            string output = Run(Folder("[AutoPins]\nEnabled = true\n"), "set Pins Enabled false",
                "location TrollCave02 20 0", "wait 3", "show", "set Pins Enabled true", "wait 1", "show");
            Assert.DoesNotContain("pin ", Shows(output)[0]);
            Assert.Contains("sprite trollcave", Line(Shows(output)[1], "pin 'Troll cave'"));
        }

        /// <summary>
        /// Shows 0 to 4 follow "mouse 1058 540", "mouse 1060 560", "zoom 0.02", "check 104 0" and
        /// "DeOverlap false". Alpha at 100,0 and Bravo at 104,0 are close enough that their names
        /// overlap. The pointer is on Alpha in show 0 and 20 px below it in show 1.
        /// </summary>
        [Fact]
        public void Names_ZoomHoverAndDeOverlap()
        {
            string output = Run(Folder(), "map large", "click TorreLio_copper", "place 100 0", "name Alpha",
                "click Icon0", "place 104 0", "name Bravo",
                "mouse 1058 540", "show", "mouse 1060 560", "show",
                "zoom 0.02", "show", "check 104 0", "show", "set Names DeOverlap false", "show");
            // Without a ShowZoom setting the game's 0.05 is left as it is; the run below sets 0.2,
            // and the large-map zoom 0.1 falls under it.
            Assert.Contains("game ShowNamesZoom = 0.05 (kept)", output);
            string[] shows = Shows(output);
            string[] alpha = shows.Select(s => Line(s, "'Alpha'")).ToArray(), bravo = shows.Select(s => Line(s, "'Bravo'")).ToArray();
            // Hovered within HoverRadius: its name shows at any zoom, its glyph gold; 20 px away it is not.
            Assert.Contains("colour CCAB63FF size 45.6 name shown", alpha[0]);
            Assert.Contains("name hidden", bravo[0]);
            Assert.Contains("colour F4EEDDFF size 45.6 name hidden", alpha[1]);
            // Overlapping names: the first in map order, then a checked pin first, then all with DeOverlap off.
            Assert.Equal(new[] { "shown", "hidden", "shown" }, new[] { 2, 3, 4 }.Select(i => alpha[i].Contains("name shown") ? "shown" : "hidden"));
            Assert.Equal(new[] { "hidden", "shown", "shown" }, new[] { 2, 3, 4 }.Select(i => bravo[i].Contains("name shown") ? "shown" : "hidden"));

            string zoomed = Run(Folder("[Names]\nShowZoom = 0.2\n"), "map large", "show");
            Assert.Contains("game ShowNamesZoom = 0.05 -> 0.2", zoomed);
            Assert.Contains("map Large zoom 0.1, names below 0.2", zoomed);
        }

        /// <summary>
        /// Two separate processes must give Bob the same line, so the colour comes from the name
        /// rather than from per-run randomness. It must be one of ten palette entries, and the line
        /// must end with it, so the name text takes the icon colour.
        /// </summary>
        [Fact]
        public void Players_PaletteColourStablePerName()
        {
            string[] commands = { "player Bob 50 0", "player Eve 60 0", "map large", "show",
                "set Players Palette #ff0000, nope", "show", "set Players Palette nothing", "show",
                "set Players Palette #00ff00", "set Players Colors false", "show" };
            string[] first = Shows(Run(Folder(), commands)), again = Shows(Run(Folder(), commands));
            string bob = Line(first[0], "player 'Bob'");
            Assert.Equal(bob, Line(again[0], "player 'Bob'"));
            string colour = bob.Split(" colour ")[1].Substring(0, 8);
            Assert.Contains(colour, "4FC3F7FF 81C784FF FFD54FFF FF8A65FF BA68C8FF 4DB6ACFF F06292FF AED581FF FFB74DFF 7986CBFF");
            Assert.EndsWith(" " + colour, bob.Trim());
            // "nope" is dropped and only red is left, so Eve is red. A palette with no valid
            // entry, or Colors off, leaves player icons white.
            Assert.Contains("colour FF0000FF", Line(first[1], "player 'Eve'"));
            Assert.Contains("colour FFFFFFFF", Line(first[2], "player 'Eve'"));
            Assert.Contains("colour FFFFFFFF", Line(first[3], "player 'Eve'"));
        }

        /// <summary>
        /// The player stands 20 m from TrollCave02 and 30 m from TrollCave03, and only the first
        /// gets a pin. The crypt is 20 m away and is marked. The "foo" rule points at a missing
        /// glyph and places nothing. The tar pit comes after AutoPins is turned off. That leaves
        /// exactly two pins and one "[Center]" message.
        /// </summary>
        [Fact]
        public void AutoPins_FirstMatchingRuleWithin25mAndRange()
        {
            string dir = Folder("[AutoPins]\nEnabled = true\n");
            string output = Run(dir, "location TrollCave02 100 0", "location TrollCave03 110 0", "walk 80 0", "wait 2",
                "location SunkenCrypt4 0 300", "walk 0 280", "wait 2",
                "set AutoPins Types foo=nokey, tarpit=tarpit", "location Foo1 -300 0", "walk -280 0", "wait 2",
                "set AutoPins Enabled false", "location TarPit1 0 -300", "walk 0 -280", "wait 2", "show");
            string show = Shows(output)[0];
            Assert.Equal(2, show.Split('\n').Count(l => l.StartsWith("pin ")));
            Assert.Contains("sprite trollcave", Line(show, "pin 'Troll cave' at 100,0"));
            Assert.Contains("sprite crypt", Line(show, "pin 'Sunken crypt' at 0,300"));
            Line(output, "[Center] Troll cave marked on your map");
            Assert.Contains("100,0,trollcave;0,300,crypt;", File.ReadAllText(Path.Combine(dir, "profile.txt")));
        }

        /// <summary>
        /// The other plug-in's bar is hidden while the picker is on and appears once the picker is
        /// disabled; a run without that DLL never mentions it.
        /// </summary>
        [Fact]
        public void Coexistence_ExplorationBarOnlyWithoutThePicker()
        {
            string[] plugins = { "DraravoExploration.dll", "TorreLio.dll" };
            string output = RunHost(Bin, plugins, Folder(), "map large", "wait 0.3", "show", "set Picker Enabled false", "wait 0.3", "show");
            Assert.Contains("TorreLio: DraravoExploration present;", output);
            Assert.DoesNotContain("ExplorationBar", Shows(output)[0]);
            Assert.Contains("ui ExplorationBar", Shows(output)[1]);
            Assert.DoesNotContain("DraravoExploration", Run(Folder(), "map large", "show"));
        }
    }

    /// <summary>The plug-in loaded in this process, once, as the loader loads it.</summary>
    public class Loading
    {
        /// <summary>
        /// Standard output is redirected so the plug-in's log can be checked. The patches installed
        /// here stay in this test process's Harmony state.
        /// </summary>
        [Fact]
        public void Load_InstallsEveryPatchOnTheMap()
        {
            var log = new StringWriter();
            Console.SetOut(log);
            Host.Load(Path.Combine(Jobs.Bin, "TorreLio.dll"));
            Assert.Contains("[Info   :TorreLio] TorreLio 0.1.8 loaded (24 glyphs).", log.ToString());
            Assert.DoesNotContain("Warning", log.ToString());

            // Collects the prefixes and postfixes owned by the plug-in's Guid on Minimap methods.
            // These must be the 8 static non-public [HarmonyPatch] methods of Patches, no more and
            // no fewer.
            var installed = Harmony.GetAllPatchedMethods().SelectMany(o =>
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(o);
                return info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == Plugin.Guid && o.DeclaringType == typeof(Minimap)).Select(p => p.PatchMethod);
            }).ToList();
            MethodInfo[] ours = typeof(Patches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.IsDefined(typeof(HarmonyPatch))).ToArray();
            Assert.Equal(8, ours.Length);
            Assert.Equal(ours.OrderBy(m => m.Name), installed.OrderBy(m => m.Name));
        }

        /// <summary>
        /// NoInlining keeps calls to Real from being inlined into the test, so a Harmony postfix on
        /// it can take effect.
        /// </summary>
        public class Target
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Real() => 1;
        }

        /// <summary>
        /// Missing targets a method that Target lacks; Found turns Real's result from 1 into 2.
        /// </summary>
        static class Probe
        {
            [HarmonyPatch(typeof(Target), "Gone")]
            [HarmonyPostfix]
            static void Missing() { }

            [HarmonyPatch(typeof(Target), nameof(Target.Real))]
            [HarmonyPostfix]
            static void Found(ref int __result) { __result = 2; }
        }

        /// <summary>
        /// Apply should report only the patch it cannot install, naming Target.Gone, and still
        /// install Found. FieldRef on a missing field should return null and add a second report.
        /// </summary>
        [Fact]
        public void SafePatch_ReportsWhatItCannotInstall_InstallsTheRest()
        {
            var reports = new List<string>();
            SafePatch.Apply(new Harmony("tests"), typeof(Probe), reports.Add);
            Assert.Equal(2, Target.Real());
            Assert.Contains("Target.Gone", Assert.Single(reports));
            Assert.Null(SafePatch.FieldRef<Minimap, bool>("m_gone", reports.Add));
            Assert.Contains("m_gone", reports[1]);
        }
    }
}
