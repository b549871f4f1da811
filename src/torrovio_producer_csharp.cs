using System.Runtime.InteropServices;

#if UNITY_5
using UnityEngine;
 #endif

namespace SolviVik
{
    public class TorrovioProducer
    {
        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_version(ref string version);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int initialize(bool is_test);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int set_deviceid(string _id);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_msg(string message, string key);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_file(string file_path, string key);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_m2m_data(string file_path, string m2m_data);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_ts_data(string file_path, string test_csv);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int send_ts_msg(string test_csv);

        [DllImport("torrovio_producer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int destroy();        
    }
}
