/*
 * Runs a load test against a native producer library: Main reads positional arguments into static
 * settings, adds library folders to PATH, then calls get_version, initialize and set_deviceid in
 * that order, stopping on the first nonzero code. It then starts thread_count threads that each
 * run send_message, joins them, and optionally calls destroy. Each round builds a JSON log, a file
 * copy, or both, according to data_source. It times the send and prints a line for a failure or a
 * slow call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using SolviVik;

namespace TestProducer {
    public class Worker {

        /// <summary>
        /// The numeric values 0 to 3 are what the sixth command-line argument selects.
        /// </summary>
        public enum source {
            JSON, FILE, TS_DATA, TS_MSG
        };

        /// <summary>
        /// Main sets these statics before any worker thread starts; after that the threads only
        /// read them.
        /// </summary>
        internal static string device_id = "TestProducer_C#";
        internal static int rounds = 1;
        internal static int delay = 1000;
        internal static int thread_count = 1;
        internal static int msg_size = 1;
        /// <summary>
        /// Sends taking at least this many milliseconds are printed even when they succeed.
        /// </summary>
        internal static int log_threshold = 10;
        internal static source data_source = source.JSON;
        internal static bool _destroy = false;
        internal static bool is_test = true;
        internal static string topic = null;

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, int size, string filePath);

        /// <summary>
        /// Reads a key from a Windows INI file and falls back to defaultValue when it is absent;
        /// values longer than the 512-character buffer are cut short.
        /// </summary>
        public static string ReadValue(string section, string key, string filePath, string defaultValue = "") {
            StringBuilder sb = new StringBuilder(512);
            GetPrivateProfileString(section, key, defaultValue, sb, sb.Capacity, filePath);
            return sb.ToString();
        }

        static List<FileInfo> files = new List<FileInfo>();
        static List<DirectoryInfo> folders = new List<DirectoryInfo>();

        /// <summary>
        /// Recursively adds every matching file under dir to the shared static list. If a
        /// directory's files cannot be listed, it prints a message and does not descend into that
        /// directory.
        /// </summary>
        public static void FullDirList(DirectoryInfo dir , String searchPattern) {
            try {
                foreach (FileInfo f in dir.GetFiles(searchPattern)) {
                    files.Add(f);
                }
            }
            catch {
                Console.WriteLine("Directory {0}  \n could not be accessed!!!!", dir.FullName);
                return;
            }

            foreach (DirectoryInfo d in dir.GetDirectories()) {
                folders.Add(d);
                FullDirList(d, searchPattern);
            }
        }

        /// <summary>
        /// Synchronized because every thread shares the static files list, which is filled and then
        /// cleared here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string generate_file(int ctr) {
            // The source folder comes from the "file_path" key in the "logger" section, with .\raw
            // as the default.
            string file_dir = ReadValue("logger", "file_path", ".\\server_conf.ini", ".\\raw");
            FullDirList(new DirectoryInfo(file_dir), "*");
            // Uses the first file found; an empty tree makes First throw, which ends the calling
            // thread's loop in send_message.
            string file_path = files.First().FullName;
            string dir = Path.GetDirectoryName(file_path);
            string file = Path.GetFileNameWithoutExtension (file_path);
            string ext = Path.GetExtension(file_path);
            // For example, raw\data.csv with ctr 3 becomes raw/data3.csv.
            string out_path = dir + "/" + file + ctr.ToString () + ext;
            // The copy goes to a .tmp name first and is moved into place, so out_path appears only
            // after the copy is complete.
            File.Copy(file_path, out_path + ".tmp", true);
            File.Move(out_path + ".tmp", out_path, true);
            files.Clear();
            return out_path;
        }

        public static string generate_log(int ctr, string garbage) {
            // A size of 0 yields null, which is then passed straight to the native send call.
            if (msg_size == 0) {
                return null;
            }
            
            string msg = "{\"test_data\" : { \"thread_id\" : REPLACE_ID}, "
                    + "\"seed\" : \"REPLACE_SEED\", "
                    + "\"message\" : \"REPLACE_MSG\", "
                    + "\"create_date\" : {\"$date\": REPLACE_TS}}";

            msg = msg.Replace ("REPLACE_TIME", DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss.ff"));
            msg = msg.Replace ("REPLACE_TS", ((DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerMillisecond).ToString ());
            msg = msg.Replace ("REPLACE_ID", Thread.CurrentThread.ManagedThreadId.ToString ());
            msg = msg.Replace ("REPLACE_SEED", Thread.CurrentThread.ManagedThreadId.ToString () + "/" + ctr.ToString ());

            // Only odd rounds get the padding string; on even rounds the REPLACE_MSG text is left
            // in the message.
            if (ctr % 2 == 1) {
                msg = msg.Replace ("REPLACE_MSG", garbage);
            }
            return msg;
        }

        /// <summary>
        /// Lets the catch also receive corrupted-state exceptions, such as access violations from
        /// the native calls, on runtimes that honor this attribute.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void send_message()
        {
            // The padding is built once per thread and reused for every round.
            string garbage = new string('X', msg_size);
            Stopwatch sw = new Stopwatch();

            try {
                for (int ctr = 1; ctr <= rounds; ctr++) {
                    int ret = -1;
                    sw.Reset();
                    sw.Start();

                    // A value outside the enum matches no case, so ret stays -1 and every round is
                    // printed as a failure.
                    switch (data_source) {
                        case source.JSON: {
                                ret = TorrovioProducer.send_msg(generate_log(ctr, garbage), device_id);
                                break;
                            }
                        case source.FILE: {
                                ret = TorrovioProducer.send_file(generate_file(ctr), device_id);
                                break;
                            }

                        case source.TS_DATA: {
                                ret = TorrovioProducer.send_ts_data(generate_file(ctr), generate_log(ctr, garbage));
                                break;
                            }
                        case source.TS_MSG: {
                                ret = TorrovioProducer.send_ts_msg(generate_log(ctr, garbage));
                                break;
                            }
                    }

                    long elapsed_ms = sw.ElapsedMilliseconds;
                    if (ret != 0 || elapsed_ms >= log_threshold) {
                        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff");
                        Console.WriteLine("{0}, ({1}) rnds: {2}, ret: {3}, elapsed: {4}",
                            now, Thread.CurrentThread.ManagedThreadId, ctr, ret, elapsed_ms);
                    }

                    Thread.Sleep(delay);
                }  
            } catch (Exception e) {
                Console.WriteLine (e);
            }
        }
        public static int Main(string[] args)
        {
            string lib_path = "./win32/bin;./bin;../bin;./Win32;./x64;./torrovio_producer;";
            // The native DLL is bound on its first call, so PATH must include these folders before
            // get_version runs.
            var env_path = Environment.GetEnvironmentVariable("PATH") + ";" + lib_path;

            Environment.SetEnvironmentVariable("PATH", env_path);      

            if (args.Length >= 1) {
                // A failed TryParse leaves 0, so a non-numeric rounds argument means no rounds are
                // sent.
                int.TryParse(args[0], out rounds);
            }
            if (args.Length >= 2) {
                int.TryParse(args[1], out delay);
                // Delays from 1 to 9 ms are raised to 10; 0 and negative values are kept.
                if (delay > 0 && delay < 10) {
                    delay = 10;
                }
            }
            if (args.Length >= 3) {
                int.TryParse(args[2], out thread_count);
            }
            if (args.Length >= 4) {
                int.TryParse(args[3], out msg_size);
            }
            if (args.Length >= 5) {
                int.TryParse(args[4], out log_threshold);
            }
            if (args.Length >= 6) {
                int i;
                int.TryParse(args[5], out i);
                // The cast is unchecked, so any integer is accepted here.
                data_source = (source)i;
            }
            if (args.Length >= 7) {
                bool.TryParse(args[6], out _destroy);
            }
            if (args.Length >= 8) {
                topic = args[7];
                // Passing a topic switches initialize into non-test mode.
                is_test = false;
            }

            Console.WriteLine("Rounds: {0}, Delay(ms): {1}, Threads: {2}, Size(B): {3}, Threshold(ms): {4}, DataType: {5}, Destroy: {6},  is_test: {7}",
                rounds, delay, thread_count, msg_size, log_threshold, data_source.ToString(), _destroy, is_test);

            int ret = -1;
            // The string is pre-filled to 256 characters before being handed to the native call by
            // reference.
            string version = new string('0', 256);
            ret = TorrovioProducer.get_version(ref version);
            if (ret != 0) {
                Console.WriteLine("get_version: {0}\n", ret);
                return ret;
            }
            Console.WriteLine("get_version: {0}\n", version);

            ret = TorrovioProducer.initialize(is_test);
            if (ret != 0) {
                Console.WriteLine("initialize: {0}\n", ret);
                return ret;
            }

            ret = TorrovioProducer.set_deviceid(device_id);
            if (ret != 0) {
                Console.WriteLine("set_deviceid: {0}\n", ret);
                return ret;
            }
            
            List<Thread> threads = new List<Thread>(thread_count);
            
            for (int i = 1; i <= thread_count; i++) {
                Thread t = new Thread(send_message);
                t.Start();
                threads.Add(t);
            }

            //join all threads
            foreach (Thread t in threads) {
                t.Join();
            }

            if (_destroy) {
                ret = TorrovioProducer.destroy();
                Console.WriteLine("destroy, ret: {0}", ret);
            }

            // Without destroy this returns the result of set_deviceid, which is 0 at this point.
            return ret;
        }

    }
}
