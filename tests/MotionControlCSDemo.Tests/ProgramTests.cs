/*
 * Runs the built demo as a child process against the simulated drive, with the CANSIM_ variables
 * set per test, and checks the trace lines it prints. Run requires a clean exit within thirty
 * seconds and returns the whole output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MotionControlCSDemo.Tests
{
    /// <summary>
    /// Runs the built program against the stand-in drive, set through the CANSIM_ variables, and
    /// reads what it prints.
    /// </summary>
    public class ProgramTests
    {
        static string Run(string szNode, string szGPIO, string szStop)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MotionControlCSDemo.dll"));
            startInfo.RedirectStandardOutput = true;
            foreach ((string szName, string szValue) in new[] { ("CANSIM_NODE", szNode), ("CANSIM_GPIO", szGPIO), ("CANSIM_STOP", szStop) })
            {
                if (szValue == null)
                {
                    // The child inherits this process's environment, so an unset variable must be
                    // removed or a runner's value could leak in.
                    startInfo.Environment.Remove(szName);
                }
                else
                {
                    startInfo.Environment[szName] = szValue;
                }
            }

            using Process process = Process.Start(startInfo);
            // Reading starts before waiting, so a full output pipe cannot block the child while
            // WaitForExit waits.
            var output = process.StandardOutput.ReadToEndAsync();
            bool bExited = process.WaitForExit(30000);
            if (!bExited)
            {
                process.Kill();
            }

            Assert.True(bExited);
            Assert.Equal(0, process.ExitCode);
            return output.Result;
        }

        /// <summary>
        /// The trailing newline makes a match cover whole consecutive lines in order.
        /// </summary>
        static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

        [Fact]
        public void NoAdapterFailsInit()
        {
            Assert.StartsWith("PCAN_Init fail!", Run(null, null, null));
        }

        [Fact]
        public void MovesWithoutHomingWhenLimitBitIsClear()
        {
            string output = Run("5", "7F", null);

            Assert.Contains(Lines("5# work mode set to WM_POS", "5# peak current set to 1600", "5# micro step set to 8"), output);
            Assert.DoesNotContain("external stop", output);
            Assert.EndsWith(Lines("5# reached 64000", "TPDO:0", "5# enter idle."), output);
        }

        [Fact]
        public void HomesAtExternalStopThenMoves()
        {
            // 0x80 sets the bit 0x7F leaves clear, and a move crossing step 20000 halts there with
            // the stop flag reported as 1.
            string output = Run("3", "80", "20000");

            Assert.Contains(Lines("3# external stop at 20000", "TPDO:1", "3# enter idle.", "3# external stop flag cleared", "3# position set to 0"), output);
            Assert.EndsWith(Lines("3# reached 64000", "TPDO:0", "3# enter idle."), output);
        }
    }
}
