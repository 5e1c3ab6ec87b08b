/*
 * Runs Mandelzoom.exe end to end under Mono with a chosen mandelzoom.ini, sends it key presses,
 * clicks and mouse moves through xdotool, and checks its trace output and screenshots. Each test
 * builds a Run, which writes the ini, starts the process, collects every stdout line into a
 * lock-guarded list, and blocks until the first "Frame starting @" line, whose text it keeps as
 * the full view. Tests then call WaitFor and pass each returned index into the next search, so the
 * lines must appear in the expected order. Count checks how often a line occurred before an index.
 * Disposing the Run kills a still-running process and deletes the ini, so the next test starts
 * clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Mandelzoom.Tests
{
    /// <summary>
    /// Runs the built Mandelzoom.exe as its own process on the test's X display, drives it with
    /// xdotool and reads it through its trace lines and the screen. The tests share that display
    /// and one mandelzoom.ini, so they stand in one class and run one at a time.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Common application data folder, where each Run writes mandelzoom.ini and where
        /// KeyISavesTheFrame looks for saved images.
        /// </summary>
        static readonly string Data =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        [Fact]
        public void StartCoversTheScreenAndDrawsTheSet()
        {
            // Every test passes seven ini lines in this order. SettingsApplyUpToABadLine shows
            // that the second is MaxZoom and the fourth MaxSet.
            using (var run = new Run("1000", "1", "300", "100000", "30", "10", "1"))
            {
                Size screen = ScreenSize();
                // Finds the form by an exact-match name pattern. xdotool prints its Position and
                // Geometry, which must place it at the top-left and match the display size
                // exactly.
                string window = Tool("xdotool", "search --name ^Form1$ getwindowgeometry");
                Assert.Contains("Position: 0,0", window);
                Assert.Contains("Geometry: " + screen.Width + "x" + screen.Height, window);

                // The screenshot is taken only after the first frame is fully drawn.
                run.WaitFor("Frame complete");
                using (Bitmap shot = Shot())
                {
                    // The centre is the origin, inside the set; the corner escapes after one
                    // iteration, the second shade of the first blue ramp.
                    Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(screen.Width / 2, screen.Height / 2).ToArgb());
                    Assert.Equal(Color.FromArgb(0, 0, 65).ToArgb(), shot.GetPixel(0, 0).ToArgb());
                }
            }
        }

        [Fact]
        public void SettingsApplyUpToABadLine()
        {
            // MaxZoom 2 allows one zoom step; MaxSet 0 after the bad line must stay unread, or no
            // area would be good enough to zoom in to.
            using (var run = new Run("1000", "2", "bad", "0", "30", "10", "1"))
            {
                // Finds the first zoom step's "...done", then the next line whose text holds the
                // full view's, which is the start-over. Exactly one step must come before it.
                int again = run.WaitFor(run.FullView, run.WaitFor("...done"));
                Assert.Equal(1, run.Count("...done", again));
            }
        }

        [Fact]
        public void KeySShowsAndHidesTheStatusLine()
        {
            using (var run = new Run("1000", "1", "300", "100000", "30", "10", "1"))
            {
                run.WaitFor("Frame complete");
                Tool("xdotool", "key s");
                Assert.True(YellowInCorner());
                Tool("xdotool", "key s");
                Assert.False(YellowInCorner());
            }
        }

        [Fact]
        public void KeyMZoomsWhereClickedAndKeysNoLongerClose()
        {
            using (var run = new Run("1000", "20", "300", "100000", "30", "10", "1"))
            {
                Tool("xdotool", "key m");
                run.WaitFor("Frame complete");
                Thread.Sleep(1000);
                Tool("xdotool", "mousemove 200 100 click 1");

                Size screen = ScreenSize();
                double w = 4.0 / (screen.Height - 1);
                // The full view spans 4 units over Height-1 pixel rows from (-2*Width/Height, -2),
                // so w is one pixel's size. The click at (200, 100) must start a frame whose
                // corner lies 100 and 50 old pixels in, half the click's coordinates. That fits a
                // zoom by two that keeps the clicked point in place. The doubles are formatted
                // here by ToString and must match the trace text exactly.
                int zoom = run.WaitFor("Frame starting @ " + (-2.0 * screen.Width / screen.Height + 100 * w) +
                    ", " + (-2.0 + 50 * w));
                // Searches from the zoomed frame's start, so the earlier "Frame complete" does not
                // count.
                run.WaitFor("Frame complete", zoom);
                using (Bitmap shot = Shot())
                {
                    // Odd pixels of even rows are computed between the ones kept from the last
                    // frame, so they differ from their left neighbour about as often as in the
                    // odd rows, which are computed in full.
                    int[] differ = new int[2];
                    // Compares only odd columns with their left neighbour and splits the counts by
                    // row parity: differ[0] for even rows, differ[1] for odd rows.
                    for (int y = 0; y < screen.Height; y++)
                        for (int x = 1; x < screen.Width; x += 2)
                            if (shot.GetPixel(x, y).ToArgb() != shot.GetPixel(x - 1, y).ToArgb())
                                differ[y % 2]++;
                    // Even rows must differ more than half as often as odd rows; for example, 1000
                    // changes in odd rows need more than 500 in even rows.
                    Assert.True(differ[0] * 2 > differ[1]);
                }
                Tool("xdotool", "key q");
                // After m, q must not close the program within the three seconds Exits waits.
                Assert.False(run.Exits());
            }
        }

        [Fact]
        public void KeyRStartsOverFromInfiniteZoom()
        {
            using (var run = new Run("1000", "-1", "300", "100000", "30", "10", "1"))
            {
                // With MaxZoom -1, r is pressed only after the first zoom step has completed.
                int step = run.WaitFor("...done");
                Tool("xdotool", "key r");
                // The full view's line must come back exactly three lines after that first
                // "...done", not merely somewhere later.
                Assert.Equal(step + 3, run.WaitFor(run.FullView, step));
            }
        }

        [Fact]
        public void KeyZZoomsPastMaxZoom()
        {
            using (var run = new Run("1000", "2", "300", "100000", "30", "10", "1"))
            {
                // z is pressed at once; with MaxZoom 2, only one step would otherwise be taken.
                Tool("xdotool", "key z");
                // Finds the second "...done" by searching from one line past the first.
                int second = run.WaitFor("...done", run.WaitFor("...done") + 1);
                // Only the initial full view may appear before it, so the second step came without
                // a start-over.
                Assert.Equal(1, run.Count(run.FullView, second));
            }
        }

        [Fact]
        public void KeyISavesTheFrame()
        {
            using (var run = new Run("1000", "1", "300", "100000", "30", "10", "1"))
            {
                run.WaitFor("Frame complete");
                // Listing the existing images first tells the new one apart from files that
                // earlier runs left behind.
                string[] before = Directory.GetFiles(Data, "mandelbrot *.png");
                Tool("xdotool", "key i");
                Thread.Sleep(1000);
                // Single throws unless exactly one new image appeared in the second after i.
                string file = Directory.GetFiles(Data, "mandelbrot *.png").Except(before).Single();
                try
                {
                    // The name must be "mandelbrot", a space, fourteen digits and ".png", and the
                    // image must be the screen's size.
                    Assert.Matches(@"^mandelbrot \d{14}\.png$", Path.GetFileName(file));
                    using (var image = new Bitmap(file))
                        Assert.Equal(ScreenSize(), image.Size);
                }
                finally
                {
                    // Deleted even when an assertion fails, so no stray image stays behind for
                    // later runs.
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void KeyClickAndMouseMovesClose()
        {
            // Each pair is an xdotool command and the trace line the program writes when that
            // input closes it.
            string[][] closes = { new[] { "key q", "Keypress exit." }, new[] { "click 1", "Click exit." } };
            // Each close gets a fresh Run, since it ends the process.
            foreach (string[] close in closes)
                using (var run = new Run("1000", "1", "300", "100000", "30", "10", "1"))
                {
                    Tool("xdotool", close[0]);
                    run.WaitFor(close[1]);
                    Assert.True(run.Exits());
                }

            using (var run = new Run("1000", "1", "300", "100000", "30", "10", "1"))
            {
                // Four moves of 10 pixels, 40 in all from x 300, must leave the program running.
                for (int i = 1; i <= 4; i++)
                    MoveTo(300 + 10 * i);
                Assert.False(run.Exits());
                // Ten more moves, up to x 440, must make it close with "Mouse exit.".
                for (int i = 5; i <= 14; i++)
                    MoveTo(300 + 10 * i);
                run.WaitFor("Mouse exit.");
                Assert.True(run.Exits());
            }
        }

        [Fact]
        public void GivesUpAndStartsOverWhenNoAreaFits()
        {
            using (var run = new Run("1000", "20", "10", "5", "30", "10", "1"))
            {
                // Searches from past the first frame line for the next full-view line, which is
                // the start-over. With these settings, no "...done" may come before it, so no zoom
                // step was taken.
                int again = run.WaitFor(run.FullView, run.Start + 1);
                Assert.Equal(0, run.Count("...done", again));
            }
        }

        static void MoveTo(int x)
        {
            // Moves only along row 300; x is the only value that varies.
            Tool("xdotool", "mousemove " + x + " 300");
            // Mono merges motion events that queue up while the form is busy, so each move is
            // given time to arrive as one of its own.
            Thread.Sleep(200);
        }

        static Size ScreenSize()
        {
            // getdisplaygeometry prints width and height separated by a space.
            string[] size = Tool("xdotool", "getdisplaygeometry").Split(' ');
            return new Size(int.Parse(size[0]), int.Parse(size[1]));
        }

        static Bitmap Shot()
        {
            // Lets the form repaint what the worker thread handed it.
            Thread.Sleep(500);
            // import grabs the whole root window into one fixed temp file.
            string file = Path.Combine(Path.GetTempPath(), "mandelzoom-shot.png");
            Tool("import", "-window root " + file);
            // Reading the bytes into a MemoryStream means the bitmap no longer needs the file,
            // which is deleted right away.
            var shot = new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
            File.Delete(file);
            return shot;
        }

        static bool YellowInCorner()
        {
            // Scans the top-left 80 by 30 pixels for exact yellow, where the status line should
            // show.
            using (Bitmap shot = Shot())
                for (int x = 0; x < 80; x++)
                    for (int y = 0; y < 30; y++)
                        if (shot.GetPixel(x, y).ToArgb() == Color.Yellow.ToArgb())
                            return true;
            return false;
        }

        static string Tool(string name, string arguments)
        {
            var info = new ProcessStartInfo(name, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process tool = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the tool from blocking on a full
                // pipe.
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Mandelzoom.exe under Mono with a mandelzoom.ini of the given lines, from its first
        /// "Frame starting @" line, the full view, on.
        /// </summary>
        sealed class Run : IDisposable
        {
            /// <summary>
            /// Written fresh by each Run's constructor and deleted by Dispose.
            /// </summary>
            static readonly string Ini = Path.Combine(Data, "mandelzoom.ini");
            readonly Process process;
            readonly List<string> lines = new List<string>();
            /// <summary>
            /// Index of the first "Frame starting @" line. FullView holds that line's text for
            /// spotting later returns to the same view.
            /// </summary>
            public readonly int Start;
            public readonly string FullView;

            public Run(params string[] ini)
            {
                File.WriteAllLines(Ini, ini);
                var info = new ProcessStartInfo("mono",
                    "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mandelzoom.exe") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Sends the program's Trace output to stdout, which is where every line the tests
                // wait for comes from.
                info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
                process = Process.Start(info);
                // Runs on another thread. Under the lock it appends each line and wakes every
                // waiting WaitFor. The final null at end of stream adds nothing but still wakes
                // them.
                process.OutputDataReceived += (sender, e) =>
                {
                    lock (lines)
                    {
                        if (e.Data != null)
                            lines.Add(e.Data);
                        Monitor.PulseAll(lines);
                    }
                };
                // Reading starts only after the handler is attached, so no line is missed.
                process.BeginOutputReadLine();
                // Blocks until the first frame starts, for at most WaitFor's 30 seconds.
                Start = WaitFor("Frame starting @");
                FullView = lines[Start];
            }

            /// <summary>Index of the first line from <paramref name="from"/> on that holds the text.</summary>
            public int WaitFor(string text, int from = 0)
            {
                // The deadline is 30 seconds from the call, whatever from is.
                DateTime end = DateTime.Now.AddSeconds(30);
                lock (lines)
                    for (int i = from; ; )
                    {
                        // i carries over between passes, so each pass checks only newly arrived
                        // lines.
                        for (; i < lines.Count; i++)
                            if (lines[i].Contains(text))
                                return i;
                        // The timeout message lists every line seen so far.
                        if (DateTime.Now > end)
                            throw new TimeoutException("No \"" + text + "\" in:\n" + string.Join("\n", lines));
                        // Wait releases the lock so the handler can add lines. The 200 ms cap
                        // makes the deadline get checked even when no output arrives.
                        Monitor.Wait(lines, 200);
                    }
            }

            public int Count(string text, int before)
            {
                lock (lines)
                    return lines.Take(before).Count(line => line.Contains(text));
            }

            public bool Exits()
            {
                // True only if the process ends within three seconds.
                return process.WaitForExit(3000);
            }

            public void Dispose()
            {
                // Kills a program that is still running and waits for it, so the next test's Run
                // does not meet it on the display.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
                File.Delete(Ini);
            }
        }
    }
}
