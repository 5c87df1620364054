/*
 * Reads motherboard and GPU temperatures on a fixed interval, prints them and stores them as a
 * string value in the current user's registry. Main takes an optional interval in milliseconds and
 * hands it to Init. Init wires a BackgroundWorker to a timer, and each tick starts a read unless
 * one is still running. GetTemps runs on the worker and leaves its result in the shared tempValue
 * field, which the completion handler prints and writes. The process runs until a key is pressed.
 */
using System;
using System.Timers;
using System.ComponentModel;
using OpenHardwareMonitor.Hardware;
using Microsoft.Win32;
using System.IO;
using System.Security;
using System.Diagnostics.CodeAnalysis;

namespace EC2_MONITOR
{
    class Program
    {
        static int interval = 2000;
        /// <summary>
        /// One shared hardware object: InitOHM enables its CPU and GPU parts once, and each
        /// GetTemps call opens and closes it.
        /// </summary>
        static Computer OHM = new Computer();
        /// <summary>
        /// Written by DoWork and read afterwards by the completion handler, so every read passes
        /// its result through this field.
        /// </summary>
        static string tempValue = "|";
        static Timer _timer;
        static BackgroundWorker bwGetTemp;
        /// <summary>
        /// The second argument opens the key writable; if the key is absent OpenSubKey returns
        /// null, and the later SetValue throws a NullReferenceException that the completion handler
        /// swallows.
        /// </summary>
        static RegistryKey hkEC2 = Registry.
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Registry.CurrentUser' is unsupported on: 'ios', 'tvos'
            CurrentUser.
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Registry.CurrentUser' is unsupported on: 'ios', 'tvos'
            OpenSubKey(@"Software\EmuCenter2\SysInfo", true);

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                try
                {
                    // For example, "500" gives a 500 ms interval, while "abc" prints the message
                    // and keeps 2000; zero or a negative number parses but is rejected by the
                    // Timer constructor.
                    interval = Convert.ToInt32(args[0]);
                }
                catch (FormatException)
                {
                    Console.WriteLine("Bad interval value (Int32)");
                }
                catch (InvalidCastException)
                {
                    Console.WriteLine("Bad interval value (Int32)");
                }
                catch (OverflowException)
                {
                    Console.WriteLine("Bad interval value (Int32)");
                }
            }
            Init(interval);
        }

        static void Init(int interval)
        {
            bwGetTemp =
                new BackgroundWorker()
                {
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = false
                };
            bwGetTemp.DoWork += bwGetTemp_DoWork;
            bwGetTemp.RunWorkerCompleted += bwGetTemp_RunWorkerCompleted;
            // Sensors are enabled before the timer starts, so the first tick already reads
            // configured hardware.
            InitOHM();
            _timer = new Timer(interval);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
            _timer.Start();
            // Timer ticks run on pool threads, so this blocking read is what keeps the process
            // alive until a key is pressed.
            Console.ReadKey();
            Environment.Exit(0);
        }

        static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips a tick while a read is still in progress, since RunWorkerAsync throws on a
            // busy worker.
            if (bwGetTemp != null && !bwGetTemp.IsBusy)
            {
                bwGetTemp.RunWorkerAsync();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static void InitOHM()
        {
            try
            {
                OHM.CPUEnabled = true;
                OHM.GPUEnabled = true;
            }
            catch (Exception _ex)
            {
                Console.WriteLine("InitOhm: {0}", _ex.GetType().Name +
                    ":\r\n" + _ex.Message + "\r\n" + _ex.StackTrace + "\r\n\r\n" + _ex.InnerException);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static string GetTemps()
        {
            string temp = string.Empty;
            try
            {
                OHM.Open();
                foreach (IHardware hw in OHM.Hardware)
                {
                    if (hw.HardwareType == HardwareType.Motherboard)
                    {
                        foreach (ISensor sensor in hw.Sensors)
                        {
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                // Each motherboard temperature sensor overwrites the previous one,
                                // so only the last is kept: readings 38 then 40 leave "40".
                                temp = sensor.Value.ToString();
                            }
                        }
                    }
                    if (hw.HardwareType == HardwareType.GpuAti || hw.HardwareType == HardwareType.GpuNvidia)
                    {
                        foreach (ISensor sensor in hw.Sensors)
                        {
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                // GPU readings are appended after a separator, so a board reading
                                // of 40 with a GPU at 55 gives "40|55", and a GPU alone gives
                                // "|55".
                                temp = temp + "|" + sensor.Value.ToString();
                            }
                        }
                    }
                }
                OHM.Close();
            }
            catch (Exception _ex)
            {
                // On any failure the result is "|", which the completion handler drops.
                temp = "|";
                Console.WriteLine("GetTemps: {0}", _ex.GetType().Name +
                    ":\r\n" + _ex.Message + "\r\n" + _ex.StackTrace + "\r\n\r\n" + _ex.InnerException);
            }
            return temp;
        }
        static void bwGetTemp_DoWork(object sender, DoWorkEventArgs e)
        {
            tempValue = GetTemps();
        }

        static void bwGetTemp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Any reading is accepted, a motherboard-only one such as "40" included, but not the
            // error value "|".
            if (!string.IsNullOrEmpty(tempValue) && tempValue != "|")
            {
                Console.WriteLine(tempValue);
                try
                {
                    hkEC2.SetValue("Temp", tempValue, RegistryValueKind.String);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (NullReferenceException) { }
                catch (SecurityException) { }
                // Re-assigning Interval on an enabled timer restarts its countdown, so the next
                // tick comes a full interval after this write.
                _timer.Interval = interval;
            }
        }
    }
}
