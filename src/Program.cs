/*
 * Reads one command-line argument, splits it on underscores into a GPU index, an action code and
 * further fields, and applies GPU clock settings through NVGPU_DLL.dll, logging results to the
 * Windows event log. The "w" action only writes a value into an INI file beside the executable and
 * returns before the native API is initialized. Every other action first calls InitGPU_API and
 * stops on a nonzero result. "s" programs curve points 39 to 65 from registry values, "c" and "m"
 * set core and memory offsets, "r" asks the library to write curve points to vf.ini files, and any
 * other code is parsed as a core offset followed by a memory offset.
 */
namespace gpuoccontrol
{
    internal class Program
    {
        /// <summary>
        /// The int results of these imports are read as status codes, where Main and SetGPUOC treat
        /// 0 as success; Get_GPU_Overclock_Max is the exception and counts 0 as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int InitGPU_API();

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_GPU_OVERCLOCK(bool E_Over, int OC_GPU, int OC_M, int OC_V);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_CoreOC(int index, int offset);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_MEMOC(int index, int offset);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern void CloseGPU_API();

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_Overclock_range();

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_Overclock_Max();

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_GPU_Number(int number);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_VFOffset(int number, int vfPointIdx, int freqOffsetkHz);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_ManualMode(int number);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Set_LinearMode(int number);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern System.IntPtr Get_VFPointFile(string file_path);

        [System.Runtime.InteropServices.DllImport("NVGPU_DLL.dll")]
        public static extern int Get_GPU_TotalNumber();

        /// <summary>
        /// With no CharSet given, this binds to the ANSI form of the Win32 call, so section, key
        /// and value are written as ANSI text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retStr, int bufferSize, string filePath);

        /// <summary>
        /// Shared by every method; Main sets its Source and Log before the first WriteEntry.
        /// </summary>
        private static System.Diagnostics.EventLog outlog = new System.Diagnostics.EventLog();

        private static void Main(string[] args)
        {
            // With no argument, args[0] throws and the process ends unhandled; "1_c_150", for
            // example, gives GPU "1", action "c" and field "150".
            string oc_param1 = args[0];
            string[] oc_param1_array = oc_param1.Split('_');
            string GPUNumber = oc_param1_array[0];
            string oc_status = oc_param1_array[1];

            int ret = 0, oc_number = 0;

            outlog.Source = "PowerBIOSServer_Out";
            outlog.Log = "OutLog";

            // Only "0" or "1" select a GPU; any other text leaves oc_number at 0, so GPU 0 is
            // used.
            if (GPUNumber == "0" || GPUNumber == "1")
            {
                oc_number = System.Convert.ToInt16(GPUNumber);
            }

            // Fields 2 and 3 become the INI section and value, so "1_w_45_-100" writes F=-100
            // under section 45 of vf\vfoffset1.ini.
            if (oc_status == "w")
            {
                string keyField = oc_param1_array[2];
                string offsetField = oc_param1_array[3];
                Write_OffsetFile(oc_number, keyField, offsetField);
                return;
            }

            ret = InitGPU_API();
            if (ret != 0)
            {
                outlog.WriteEntry("InitGPUAPI_Faill=" + ret.ToString());
                return;
            }
            else
            {
                outlog.WriteEntry("InitGPU_OK");
            }

            // A mode other than "l" or "m" does nothing after the API has been initialized.
            if (oc_status == "s")
            {
                string OverClockMode = oc_param1_array[2];

                if (OverClockMode == "l")
                {
                    Set_linearOffset(oc_number);
                }
                else if (OverClockMode == "m")
                {
                    Set_ManualOffset(oc_number);
                }
            }
            else if (oc_status == "c")
            {
                string coreoc = oc_param1_array[2];

                // Conversion errors, including values outside the Int16 range, are logged as oc_FAIL.
                try
                {
                    // ret is always 0 here, because a nonzero init result has already returned.
                    if (ret == 0)
                    {
                        int coreret = Set_CoreOC(oc_number, System.Convert.ToInt16(coreoc));

                        if (coreret == 0)
                        {
                            outlog.WriteEntry("setoc_ok");
                        }
                        else
                        {
                            outlog.WriteEntry("fail = " + coreret.ToString());
                        }
                    }
                }
                catch
                {
                    outlog.WriteEntry("oc_FAIL");
                }
            }
            else if (oc_status == "m")
            {
                string memclock = oc_param1_array[2];

                // Unlike "c", no try block surrounds this conversion, so text that is not a number
                // in the Int16 range throws out of Main unhandled.
                if (ret == 0)
                {
                    int memret = Set_MEMOC(oc_number, System.Convert.ToInt16(memclock));

                    if (memret == 0)
                    {
                        outlog.WriteEntry("setoc_ok");
                    }
                    else
                    {
                        outlog.WriteEntry("fail = " + memret.ToString());
                    }
                }
            }
            else if (oc_status == "r")
            {
                // The pointer returned by Get_VFPointFile is not read; vf1.ini is requested only
                // when more than one GPU is reported.
                int GPUCount = Get_GPU_TotalNumber();
                string currentpath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                string filepath = currentpath + @"\vf.ini";
                Get_VFPointFile(filepath);

                if (GPUCount > 1)
                {
                    filepath = currentpath + @"\vf1.ini";
                    Get_VFPointFile(filepath);
                }
            }
            else
            {
                // Here the action field itself is the core offset: "0_100_500" gives OC 100 and
                // MOC 500. These conversions run before the try block, so bad numbers are not
                // caught.
                string MemoryOverClockValue = oc_param1_array[2];
                int OC = System.Convert.ToInt16(oc_status);
                int MOC = System.Convert.ToInt16(MemoryOverClockValue);

                try
                {
                    if (ret == 0)
                    {
                        // SetGPUOC takes no GPU index, so the GPU must be selected first.
                        Set_GPU_Number(oc_number);
                        SetGPUOC(OC, MOC);
                    }
                }
                catch
                {
                    outlog.WriteEntry("oc_FAIL");
                }
            }
        }

        /// <summary>
        /// Sets nothing and logs ocmaxfail when Get_GPU_Overclock_Max returns 0. When both offsets
        /// are 0 the overclock is switched off with all zeros; otherwise it is switched on with OC
        /// and MOC and a fixed 0 as the last argument.
        /// </summary>
        private static void SetGPUOC(int OC, int MOC)
        {
            int maxOC = Get_GPU_Overclock_Max();

            if (maxOC != 0)
            {
                int ret = 1;

                if (OC == 0 && MOC == 0)
                {
                    ret = Set_GPU_OVERCLOCK(false, 0, 0, 0);
                }
                else
                {
                    ret = Set_GPU_OVERCLOCK(true, OC, MOC, 0);
                }

                if (ret == 0)
                {
                    outlog.WriteEntry("setoc_ok");
                }
                else
                {
                    outlog.WriteEntry("fail = " + ret.ToString());
                }
            }
            else
            {
                outlog.WriteEntry("ocmaxfail");
            }
        }

        /// <summary>
        /// Since oc_number is only ever 0 or 1, GPU 0 uses vf\vfoffset.ini and GPU 1 uses
        /// vf\vfoffset1.ini. The key is always "F", and KEY names the section.
        /// </summary>
        private static void Write_OffsetFile(int oc_number, string KEY, string offset)
        {
            string currentpath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            if (oc_number == 0)
            {
                WritePrivateProfileString(KEY, "F", offset, currentpath + @"\vf\vfoffset.ini");
            }
            else
            {
                WritePrivateProfileString(KEY, "F", offset, currentpath + @"\vf\vfoffset1.ini");
            }
        }

        /// <summary>
        /// Fills curve points 39 to 65 (27 points) with a straight ramp from the registry "min"
        /// value to the "max" value. Both values are read from the vf0 or vf1 key of that GPU.
        /// </summary>
        private static void Set_linearOffset(int GPUindex)
        {
            double min = 0, max = 0;
            string RegistryValue = "";

            try
            {
                // If the key is missing, GetValue returns null. The max read then yields an empty
                // string that fails to parse, and the min read throws on ToString; both cases
                // reach the catch.
                RegistryValue = System.Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\hotkey\\VFPoint\\vf" + GPUindex.ToString() + @"\", "max", "0"));
                max = System.Convert.ToDouble(RegistryValue);

                RegistryValue = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\hotkey\\VFPoint\\vf" + GPUindex.ToString() + @"\", "min", "0").ToString();
                min = System.Convert.ToDouble(RegistryValue);
            }
            catch
            {
                // The logged text is whichever value was read last, so a failure on min shows the
                // min text.
                outlog.WriteEntry("fail max=" + RegistryValue);
                return;
            }

            // Equal values give a flat curve, for example all 27 points at 50.
            if (min == max)
            {
                for (int point_index = 39; point_index < 66; point_index++)
                {
                    Set_VFOffset(GPUindex, point_index, (int)max);
                    // Writes are paced 100 ms apart, so a full pass takes about 2.7 seconds.
                    System.Threading.Thread.Sleep(100);
                }
                return;
            }

            if (min > max)
            {
                // The step is the span divided by 26, the intervals between 27 points, and rounded
                // with banker's rounding. For example, min 270 and max 0 give a step of 10, so
                // points run 270, 260, ... and are clamped at max.
                double linear_offset = System.Math.Round((min - max) / 26, 0);

                // The cast truncates toward zero, so 12.7 is sent as 12.
                Set_VFOffset(GPUindex, 39, (int)min);
                System.Threading.Thread.Sleep(100);

                for (int point_index = 40; point_index < 65; point_index++)
                {
                    min = min - linear_offset;
                    if (min <= max)
                    {
                        min = max;
                    }
                    Set_VFOffset(GPUindex, point_index, (int)min);
                    System.Threading.Thread.Sleep(100);
                }

                Set_VFOffset(GPUindex, 65, (int)max);
            }
            else
            {
                // Banker's rounding can give a step of 0: with min 0 and max 13, 13/26 = 0.5
                // rounds to 0, so points 39 to 64 stay at 0 and only point 65 receives 13.
                double linear_offset = System.Math.Round((max - min) / 26, 0);

                Set_VFOffset(GPUindex, 39, (int)min);
                System.Threading.Thread.Sleep(100);

                // This loop also writes point 65, and the line after it writes point 65 again with
                // max. With min 0 and max 100, the step is 4, point k gets 4*(k-39), and point
                // 65's 104 is clamped to 100.
                for (int point_index = 40; point_index < 66; point_index++)
                {
                    min = min + linear_offset;
                    if (min >= max)
                    {
                        min = max;
                    }
                    Set_VFOffset(GPUindex, point_index, (int)min);
                    System.Threading.Thread.Sleep(100);
                }
                Set_VFOffset(GPUindex, 65, (int)max);
            }
        }

        /// <summary>
        /// Reads registry values named "39" to "65" under the vf key of that GPU. A missing value
        /// gives the default "0", and a missing key yields null, which the ?? turns into "0".
        /// </summary>
        private static void Set_ManualOffset(int GPUindex)
        {
            for (int point_index = 39; point_index < 66; point_index++)
            {
                // Text that is not a number in the Int16 range throws unhandled, after earlier
                // points have already been sent.
                int keyvalue = System.Convert.ToInt16((Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\hotkey\\VFPoint\\vf" + GPUindex.ToString() + @"\", point_index.ToString(), "0") ?? "0").ToString());
                Set_VFOffset(GPUindex, point_index, keyvalue);
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
