/*
 * Runs the built gpuoccontrol executable end to end and checks what it leaves behind. Each test
 * first writes a GPU state INI file or registry values, then runs the program once or more with
 * one underscore-separated argument. It then reads back the state INI, the INI files the program
 * writes beside the executable, or the event log files. Run points the child process at files
 * inside a fresh temporary folder, and Dispose deletes that folder. The registry keys and the
 * executable's folder are not reset between tests, so each test sets or deletes what it reads
 * first.
 */
namespace gpuoccontrol.Tests
{
    /// <summary>
    /// Each test starts the bundled executable with the one argument, as users do, with the GPU
    /// stand-in's state file and the event log in a temporary folder. The tests share the registry
    /// and the executable's folder, so they stay in this one class and run one after another.
    /// </summary>
    public class ProgramTests : System.IDisposable
    {
        /// <summary>
        /// Climbs four levels from the test output folder and goes down into
        /// src/bin/&lt;configuration&gt;/net48, taking the configuration name from the output
        /// folder's parent. For example, if the tests run from tests/bin/Debug/net48, this resolves
        /// to src/bin/Debug/net48.
        /// </summary>
        private static readonly string BinPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src", "bin",
            new System.IO.DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

        /// <summary>
        /// xUnit builds a new instance for every test, so every test gets its own randomly named
        /// folder, which already exists when the test body starts.
        /// </summary>
        private readonly string tempPath = System.IO.Directory.CreateDirectory(
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // Recursive, so the state file and the log folder go with it.
            System.IO.Directory.Delete(tempPath, true);
        }

        private void Run(string argument)
        {
            var start = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(BinPath, "gpuoccontrol"), argument);
            // Must be false for the EnvironmentVariables set below to reach the child process.
            start.UseShellExecute = false;
            start.WorkingDirectory = tempPath;
            start.EnvironmentVariables["NVGPU_STATE"] = System.IO.Path.Combine(tempPath, "nvgpu.ini");
            // With the local: prefix, Mono writes event log entries as files under this folder,
            // and Log reads them back.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + System.IO.Path.Combine(tempPath, "log");
            using (var process = System.Diagnostics.Process.Start(start))
            {
                process.WaitForExit();
                // Even the runs in FailuresAreLoggedAndStoreNothing must exit with 0, so failures
                // show only in the log and the state file.
                Xunit.Assert.Equal(0, process.ExitCode);
            }
        }

        private void SetGPUs(string state)
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(tempPath, "nvgpu.ini"), state);
        }

        private string Log()
        {
            string folder = System.IO.Path.Combine(tempPath, "log", "OutLog");
            if (!System.IO.Directory.Exists(folder))
            {
                // An empty string makes the Contains assertions fail cleanly instead of throwing.
                return "";
            }
            // Joins the entry files in whatever order the directory lists them, which is enough
            // because callers only search for substrings.
            return string.Concat(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(folder), System.IO.File.ReadAllText));
        }

        /// <summary>Sets the registry values the s jobs read, flushed so that the program sees them.</summary>
        private static void SetVFPoints(int GPUindex, params string[] namesAndValues)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\hotkey\VFPoint\vf" + GPUindex))
            {
                // Takes name/value pairs; an odd-length list throws on the i + 1 access.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                }
                key.Flush();
            }
        }

        /// <summary>Reads an INI file into "section/key" = value.</summary>
        private static System.Collections.Generic.Dictionary<string, string> ReadIni(string path)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            string section = "";
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                if (line.StartsWith("["))
                {
                    // Key/value lines that come before any section get keys starting with "/".
                    section = line.Trim('[', ']');
                }
                else if (line.Contains("="))
                {
                    // Splits at the first '=' without trimming, and a repeated key keeps the last
                    // value. For example, "[GPU0]" followed by "Core=100" yields "GPU0/Core" =
                    // "100".
                    values[section + "/" + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return values;
        }

        private System.Collections.Generic.Dictionary<string, string> State()
        {
            return ReadIni(System.IO.Path.Combine(tempPath, "nvgpu.ini"));
        }

        [Xunit.Fact]
        public void WriteOffsetFile()
        {
            string vfPath = System.IO.Path.Combine(BinPath, "vf");
            // Deleting a missing file does not throw; this clears values left by earlier runs in
            // the shared folder.
            System.IO.File.Delete(System.IO.Path.Combine(vfPath, "vfoffset.ini"));
            System.IO.File.Delete(System.IO.Path.Combine(vfPath, "vfoffset1.ini"));

            // The argument form is gpu_w_section_value. GPU 0 writes vfoffset.ini and GPU 1 writes
            // vfoffset1.ini, each value under key F. The second run adds a section and keeps the
            // first.
            Run("0_w_KEY_30");
            Run("0_w_OTHER_7");
            Run("1_w_KEY_-15");

            var first = ReadIni(System.IO.Path.Combine(vfPath, "vfoffset.ini"));
            Xunit.Assert.Equal("30", first["KEY/F"]);
            Xunit.Assert.Equal("7", first["OTHER/F"]);
            Xunit.Assert.Equal("-15", ReadIni(System.IO.Path.Combine(vfPath, "vfoffset1.ini"))["KEY/F"]);
        }

        [Xunit.Fact]
        public void SetCoreAndMemoryOffset()
        {
            // A non-zero OverclockMax is needed; with 0 the program logs ocmaxfail instead.
            SetGPUs("[GPU0]\nOverclockMax=1000\n");

            Run("0_c_100");
            Run("0_m_500");

            Xunit.Assert.Equal("100", State()["GPU0/Core"]);
            Xunit.Assert.Equal("500", State()["GPU0/Memory"]);
            Xunit.Assert.Contains("setoc_ok", Log());
        }

        [Xunit.Fact]
        public void SetBothOffsetsThenSwitchOff()
        {
            SetGPUs("[GPU0]\nOverclockMax=1000\n");

            // The gpu_core_memory form sets both offsets in one run, and 0_0_0 stores zeros rather
            // than removing the keys.
            Run("0_150_700");
            Xunit.Assert.Equal("150", State()["GPU0/Core"]);
            Xunit.Assert.Equal("700", State()["GPU0/Memory"]);

            Run("0_0_0");
            Xunit.Assert.Equal("0", State()["GPU0/Core"]);
            Xunit.Assert.Equal("0", State()["GPU0/Memory"]);
        }

        [Xunit.Theory]
        [Xunit.InlineData(0, 0, 270, 10, 250, 270)]
        // Min above max gives a falling ramp, and point 65 is exactly max whatever the rounding did.
        // GPU 1 reads its own key, vf1, and not the other GPU's.
        [Xunit.InlineData(1, 310, 0, -12, 10, 0)]
        public void SetLinearCurve(int gpu, int min, int max, int step, int point64, int point65)
        {
            SetGPUs("[GPU0]\nOverclockMax=1000\n[GPU1]\nOverclockMax=1000\n");
            SetVFPoints(gpu, "min", min.ToString(), "max", max.ToString());
            // Gives the other GPU's key different values, so reading the wrong key changes the
            // result.
            SetVFPoints(1 - gpu, "min", "0", "max", "0");

            Run(gpu + "_s_l");

            var state = State();
            for (int point = 39; point < 65; point++)
            {
                // Point p is expected to be min + (p - 39) * step. For the second row, point 64 is
                // 310 - 25 * 12 = 10, and point 65 must be 0 rather than -2.
                Xunit.Assert.Equal((min + (point - 39) * step).ToString(), state["GPU" + gpu + "/" + point]);
            }
            Xunit.Assert.Equal(point64.ToString(), state["GPU" + gpu + "/64"]);
            Xunit.Assert.Equal(point65.ToString(), state["GPU" + gpu + "/65"]);
        }

        [Xunit.Fact]
        public void SetManualCurve()
        {
            SetGPUs("[GPU0]\nOverclockMax=1000\n[GPU1]\nOverclockMax=1000\n");
            // Registry names "39" to "65" get twice their number, for example "39" = "78", and
            // only under vf1.
            SetVFPoints(1, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(
                System.Linq.Enumerable.Range(39, 27), point => new[] { point.ToString(), (point * 2).ToString() })));

            Run("1_s_m");

            var state = State();
            for (int point = 39; point < 66; point++)
            {
                Xunit.Assert.Equal((point * 2).ToString(), state["GPU1/" + point]);
                Xunit.Assert.False(state.ContainsKey("GPU0/" + point));
            }
        }

        [Xunit.Fact]
        public void ExportCurveOfEachGPU()
        {
            SetGPUs("[GPU0]\nOverclockMax=1000\n39=5\n[GPU1]\nOverclockMax=1000\n39=-8\n");

            // A run for GPU 0 still exports both GPUs: vf.ini for GPU 0 and vf1.ini for GPU 1,
            // under section VF.
            Run("0_r");

            Xunit.Assert.Equal("5", ReadIni(System.IO.Path.Combine(BinPath, "vf.ini"))["VF/39"]);
            Xunit.Assert.Equal("-8", ReadIni(System.IO.Path.Combine(BinPath, "vf1.ini"))["VF/39"]);
        }

        [Xunit.Fact]
        public void FailuresAreLoggedAndStoreNothing()
        {
            // No state file exists yet here.
            Run("0_c_100");
            Xunit.Assert.Contains("InitGPUAPI_Faill=-6", Log());

            SetGPUs("[GPU0]\nOverclockMax=0\n");
            Run("0_150_700");
            Xunit.Assert.Contains("ocmaxfail", Log());

            // GPU 1 has no section in the state file.
            Run("1_c_100");
            Xunit.Assert.Contains("fail = ", Log());
            // After all three failures, only the key written by SetGPUs remains.
            Xunit.Assert.Equal(new[] { "GPU0/OverclockMax" }, State().Keys);
        }
    }
}
