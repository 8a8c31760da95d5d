/*
 * Runs a serial-connected tag reader from HTTP-style request paths. ProcessHttpApi splits a URL
 * into a group and a request code, calls the matching Process_*_Method to check the parameters and
 * send command frames, then calls the matching Response_*_Method to wait for replies and build a
 * JSON string. Outgoing frames come from Generate_Tx_String with a CRC-16 attached. A receive
 * loop, started by the constructor, turns incoming bytes into hex text and files replies starting
 * BB01 in Response_Data and CRC-checked notifications starting BB02 in Notification_Data. Nearly
 * all state is static and shared: settings dictionaries, the ReaderStatus string, counters and the
 * result lists that access loops fill on thread-pool tasks. InitHttpApi must run before any
 * request because it creates the port object that every send and status check uses.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Diagnostics;
using System.Threading;

namespace BRIVOVAN
{
    /// <summary>
    /// Almost every field is static, so every instance shares one set of settings, buffers and
    /// status. Each constructor call replaces the shared settings dictionaries, and also starts
    /// another timer and another receive loop.
    /// </summary>
    public class RsClass_RWLU300x
    {
        //====Module===================================================================
        //Module private variables

        private static SerialPort SrlPrt = null;
        /// <summary>
        /// Whole reply frames as uppercase hex text starting BB01, appended by DataRecievedHandler
        /// without a CRC check. Senders clear it before or after a command, then count and inspect
        /// what arrives, so its contents only make sense relative to the last clear.
        /// </summary>
        private static List<String> Response_Data = new List<String>();
        /// <summary>
        /// CRC-checked notification frames as hex text starting BB02, one per tag read. The
        /// receiver caps the list at MAX_NOTIFICATION_TAGS and sets Flg_overflow when it trims. The
        /// getlist responses and Generate_EPC_List drain it.
        /// </summary>
        private static List<String> Notification_Data = new List<String>();

        //Module public variables
        public string g_VERSION = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        //Module private constants

        //Module private work variables

        //Module private functions

        //Module public functions

        //====Inventory=============================================================
        //Inventory private variables

        private static int TimerCounter = 0;
        /// <summary>
        /// Whole seconds since 1970-01-01, computed from UTC ticks when a run starts. The
        /// stop-timer check and the readtime_sec field subtract this value from the current time or
        /// from TS_inventory_stopped.
        /// </summary>
        private static uint TS_inventory_started = 0;
        /// <summary>
        /// Set in the same seconds scale when a run ends by a stop request, a stop limit or the
        /// end-of-run notification. While stopped, status reports give TS_inventory_stopped minus
        /// TS_inventory_started as readtime_sec.
        /// </summary>
        private static uint TS_inventory_stopped = 0;
        /// <summary>
        /// Compared as text throughout the class. The values are stopped, stopped_by_stop_timer,
        /// stopped_by_stop_counter, started_inventory and started_access_read, write, kill or lock.
        /// Most checks use Contains("stopped"), so every stopped variant counts as idle.
        /// </summary>
        private static String ReaderStatus = "stopped";
        /// <summary>
        /// Tags already drained by getlist calls in the current run. The stop-counter check adds
        /// the tags still buffered, so 30 drained plus 20 waiting reaches a stop_counter of 50.
        /// </summary>
        private static int count_total = 0;
        /// <summary>
        /// Next tag id handed out while get_id_flg is 1. It is set back to 1 when an inventory
        /// starts from stopped and on reset, and inventory and access lists draw from the same
        /// counter.
        /// </summary>
        private static int Id_counter = 0;
        /// <summary>
        /// Becomes 1 when the receiver trims old notifications above the cap. It is reported as
        /// overflow until Clear_TagList resets it.
        /// </summary>
        private static int Flg_overflow = 0;
        /// <summary>
        /// Counts CRC failures in the receiver and error replies in the read, write and kill loops.
        /// Clear_TagList resets it.
        /// </summary>
        private static int err_count = 0;
        /// <summary>
        /// Code from the most recent error reply, mapped by the access loops and printed as four
        /// hex digits, for example 0103.
        /// </summary>
        private static int last_err_code = 0;
        /// <summary>
        /// Goes up once per accepted setting and by 100 on a module reset, and is echoed in status
        /// and list replies. A client can compare two readings to see that the configuration
        /// changed in between.
        /// </summary>
        private static int set_counter = 0;


        //Inventory public variables
        public static Dictionary<String, int> Inventory_conf;
        /// <summary>
        /// Antenna settings last accepted. channelindex holds the value from rf_channel_table (0 or
        /// 24–36), not the 5–16 index a request uses. q_value, min_q and max_q are written only
        /// together, and only when min_q ≤ q_value ≤ max_q.
        /// </summary>
        public static Dictionary<String, int> Antenna_conf;

        //Inventory private constants

        //Inventory private work variables

        //Inventory private functions

        //Inventory public functions

        //====Access=============================================================
        //Access private variables


        private static List<String> r_Response_Data = new List<String>();//Readの応答
        /// <summary>
        /// Each access result list holds one "EPC,RESULT" string per tag per pass, for example
        /// "E2003412ABCD,WRITE_SUCCESS". The loops append to it and the matching getlist drains it.
        /// r_Response_Data, k_Response_Data and l_Response_Data work the same way for read, kill
        /// and lock.
        /// </summary>
        private static List<String> w_Response_Data = new List<String>();//Writeの応答
        private static List<String> k_Response_Data = new List<String>();//Killの応答
        private static List<String> l_Response_Data = new List<String>();//Lockの応答
        /// <summary>
        /// Hex text of the data to write, with no spaces. It is replaced only when a 032setconfig
        /// accepts a new w_writedata; Generate_Write_Command splits it into spaced bytes for each
        /// frame.
        /// </summary>
        public static String w_writedata = "0000";
        /// <summary>
        /// Holds the raw f_mask text between parameter parsing and the filter case of
        /// Process_Antenna_Method. It is cleared at the end of every call, so a later filter
        /// request without f_mask reuses the stored mask.
        /// </summary>
        public static String f_mask_tmp = "";

        //Filter private variables


        //Internal variable
        private AutoResetEvent _event = new AutoResetEvent(false);

        //Access public variables
        public static Dictionary<String, UInt32> Read_conf;
        /// <summary>
        /// Access settings stored as 32-bit unsigned values. Each setconfig range-checks the value
        /// as a long before casting, so a password up to 4294967295 fits. Read_conf, Kill_conf and
        /// Lock_conf follow the same pattern.
        /// </summary>
        public static Dictionary<String, UInt32> Write_conf;
        public static Dictionary<String, UInt32> Kill_conf;
        public static Dictionary<String, UInt32> Lock_conf;

        //Access private constants

        private static int TH_RSSI_L = -850;

        //Access private work variables
        public static System.Text.StringBuilder g_make_json_sb = new System.Text.StringBuilder(1000);

        /// <summary>
        /// Loop flags for the access tasks. A value of 1 keeps the matching Task.Run loop cycling.
        /// Every stop path sets all four to 0, and a loop exits only after finishing its current
        /// pass over the tags.
        /// </summary>
        private static int WRITE = 0;
        private static int READ = 0;
        private static int KILL = 0;
        private static int LOCK = 0;
        /// <summary>
        /// Distinct EPCs from the last Generate_EPC_List, held as plain hex with no hyphens or
        /// spaces. The read, write, kill and lock command generators each send one frame per entry.
        /// </summary>
        private static List<String> TargetEPC_List = new List<String>();

        //Access private functions

        //Access public functions

        //====GPIO=============================================================
        //GPIO private variables

        //GPIO public variables

        //GPIO private constants

        //GPIO private work variables

        //GPIO private functions

        //GPIO public functions

        //====lock object for exclusive===============================================
        public static Object g_GetTickCount_lockObject = new object();
        /// <summary>
        /// Last Environment.TickCount value seen by GetTickCount. A drop below it is taken as a
        /// wrap of the 32-bit counter.
        /// </summary>
        private static int g_GetTickCount_lasttime = 0;
        /// <summary>
        /// Number of wraps seen so far. Each one adds 2^32 ms to the extended count.
        /// </summary>
        private static int g_GetTickCount_overflow_times = 0;

        //====Class Constructor======================================================

        private static object lockObj = new object();

        public static bool write_result_reached = false;
        public static bool write_error_reached = false;
        public static bool kill_result_reached = false;
        public static bool kill_error_reached = false;
        /// <summary>
        /// The receiver sets this to 1 when the end-of-run notification arrives. Generate_EPC_List
        /// waits for it, and 015status reports stopped once it is set.
        /// </summary>
        private static int Read_comp = 0;
        /// <summary>
        /// Nine slots so that filter numbers 1–8 index directly; slot 0 stays default. Unlike most
        /// state, this array belongs to the instance.
        /// </summary>
        private RsClass_RWLU300x.FilterSetting[] filterSettings;
        /// <summary>
        /// The filter number 1–8 from the last valid request, or 255 after a 009getconfig without
        /// one. Response_Antenna_Method uses it to pick the slot it reports.
        /// </summary>
        public static int filter_selected = 0;

        /// <summary>
        /// These strings pass results from a Process_* method to its Response_* method. The *_err
        /// strings name the failing parameter; the *_apply strings collect accepted names, each
        /// followed by a comma. The Response side reads and then clears them, so the two calls must
        /// run in that order for the same request.
        /// </summary>
        public static string filter_param_err = "";
        public static string antenna_param_err = "";
        public static string antenna_param_apply = "";
        public static string inventory_param_err = "";
        public static string inventory_param_apply = "";
        public static string access_param_err = "";
        public static string access_param_apply = "";
        /// <summary>
        /// While nonzero, the receive loop skips reading the port, leaving incoming bytes for
        /// another reader of the port.
        /// </summary>
        public static int ismainte = 0;
        TimerCallback TimerDelegate;
      
        /// <summary>
        /// The delegate and timer are kept in fields so the timer stays referenced. A
        /// System.Threading.Timer with no live reference can be collected and stop firing.
        /// </summary>
        Timer buffer_timer;
        /// <summary>
        /// Set to 1 when bytes arrive. After more than 10 empty polls the receive loop sets it back
        /// to 0.
        /// </summary>
        public int RecvStatus = 0;

        /// <summary>
        /// Maps a request channelindex 5–16 to the value sent and stored; for example 10 maps to
        /// 30, and 29 never appears. An index of 0 maps to 0, which selects the hopping variant of
        /// the timing frame.
        /// </summary>
        private Dictionary<int, int> rf_channel_table = new Dictionary<int, int>
                 { { 0, 0 }, {5, 24}, {6, 25}, {7, 26}, {8, 27}, {9, 28}, {10, 30},{11,31},{12,32},{13,33},{14,34},{15,35},{16,36} };

        /// <summary>
        /// Exact inverse of rf_channel_table. Used to report the stored value back as a request
        /// index; a reader value outside the table throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, int> rf_channel_table_r = new Dictionary<int, int>
                 { { 0, 0 }, {24, 5}, {25, 6}, {26, 7}, {27, 8}, {28, 9}, {30, 10},{31,11},{32,12},{33,13},{34,14},{35,15},{36,16} };

        /// <summary>
        /// One filter slot as sent in the AF frame. Each short holds a byte-sized value, except
        /// startbit, which is sent as two bytes. The mask is hex text without spaces.
        /// </summary>
        public struct FilterSetting
        {
            public short number;
            public short status;
            public short session;
            public short memory;
            public short action;
            public short startbit;
            public String mask;
            public short masklen;
            /// <summary>
            /// Defaults for a new slot: filter off, session 0, memory bank 1, action 0, start bit
            /// 0, and an 8-bit mask of 00. ResetParameters writes the same values back.
            /// </summary>
            public FilterSetting(short input_number)
            {
                number = input_number;
                status = 0;
                session = 0;
                memory = 1;
                action = 0;
                startbit = 0;
                mask = "00";
                masklen = 8;

            }
        };

        /// <summary>
        /// Parsed view of one notification frame. The getlist handlers build one per buffered
        /// notification and read EPC, TID and RSSI from it after divide_data.
        /// </summary>
        public struct TagData
        {
            public String EPC;
            public String TID;
            public String USER;
            public String RFU;
            public int RSSI_I;
            public int RSSI_Q;
            public int GAIN_I;
            public int GAIN_Q;
            public String notification_data;
            public double RSSI;
            public int id;

            /// <summary>
            /// Keeps the raw hex frame and zeroes every field; nothing is parsed until divide_data
            /// runs.
            /// </summary>
            public TagData(String input_data)
            {
                EPC = "";
                TID = "";
                USER = "";
                RFU = "";
                RSSI_I = 0;
                RSSI_Q = 0;
                GAIN_I = 0;
                GAIN_Q = 0;
                notification_data = input_data;
                RSSI = 0;
                id = 0;
            }

            /// <summary>
            /// Because this mutates the struct, call it on the array element or variable that will
            /// be read later; calling it on a copy would lose the results.
            /// </summary>
            public void divide_data()
            {
                String msg_length = "";
                String read_type = "";
                String pc_word = "";
                String rssi_flg = "";
                int data_length = 0;
                int epc_length = 0;
                String memory_data = "";

                try
                {
                    // Offsets count hex characters, two per byte. Characters 0–3 are BB02, 4–5 the
                    // command, 6–9 the payload length, 10–11 the read type, 12–13 the RSSI flag,
                    // 16–17 the first PC byte, and the EPC starts at 20. A frame too short for
                    // these returns with every field still empty.
                    msg_length = notification_data.Substring(6, 4);
                    read_type = notification_data.Substring(10, 2);
                    pc_word = notification_data.Substring(16, 2);
                    rssi_flg = notification_data.Substring(12, 2);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    return;
                }

                try
                {
                    // Payload length in hex characters. For example, a length field of 0013 gives
                    // 19 bytes, or 38 characters.
                    data_length = Convert.ToInt32(msg_length, 16) * 2;
                    epc_length = Convert.ToInt32(pc_word, 16);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    return;
                }

                // The top five bits of the first PC byte count 16-bit words. Shifting right by 3
                // extracts them, and multiplying by 4 turns words into hex characters, so 0x30
                // gives 6 words and 24 characters.
                epc_length = epc_length >> 3;
                epc_length = epc_length * 4;

                try
                {
                    // If the frame is shorter than the PC byte claims, EPC is set to empty and the
                    // method stops before reading RSSI or memory.
                    EPC = notification_data.Substring(20, epc_length);
                }
                catch (Exception e)
                {
                    EPC = "";
                    Console.WriteLine(e);
                    return;
                }

                // Splits the EPC into 4-character groups. After each insert, the index moves 5 to
                // step past the new hyphen, so "E2003412ABCD" becomes "E200-3412-ABCD", and 24
                // characters become 29.
                for (int i = 4; i < EPC.Length; i += 5)
                {
                    EPC = EPC.Insert(i, "-");
                }

                // With RSSI flag 01, four extra bytes sit just before the trailing 7E and the two
                // CRC bytes. That is why they are read 14, 12, 10 and 8 characters from the end.
                if (rssi_flg.Equals("01"))
                {
                    try
                    {
                        RSSI_I = Convert.ToInt32(notification_data.Substring(notification_data.Length - 14, 2), 16);
                        RSSI_Q = Convert.ToInt32(notification_data.Substring(notification_data.Length - 12, 2), 16);
                        GAIN_I = Convert.ToInt32(notification_data.Substring(notification_data.Length - 10, 2), 16);
                        GAIN_Q = Convert.ToInt32(notification_data.Substring(notification_data.Length - 8, 2), 16);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                        // 255 in all four fields plus RSSI 0 marks a frame whose RSSI bytes could
                        // not be parsed.
                        RSSI_I = 255;
                        RSSI_Q = 255;
                        GAIN_I = 255;
                        GAIN_Q = 255;
                        RSSI = 0;
                        return;
                    }
                    RSSI = Calc_RSSI();
                    // Takes the four RSSI bytes (8 characters) out of the payload length, leaving
                    // only the fixed header, the EPC and any memory data.
                    data_length = data_length - 8;
                }

                // The 10 characters are the five fixed payload bytes before the EPC: read type,
                // RSSI flag, one more byte and the two PC bytes. For example, a 0x11-byte payload
                // is 34 characters; minus a 24-character EPC and 10 leaves 0 memory characters.
                int memory_length = data_length - epc_length - 10;
                // A negative length or a frame too short for the computed memory data leaves TID,
                // USER and RFU empty.
                if (memory_length < 0 || 20 + epc_length + memory_length > notification_data.Length)
                {
                    return;
                }
                memory_data = notification_data.Substring(20 + epc_length, memory_length);

                // The read type chosen at start decides which field gets the trailing memory data.
                // 013start sends A0 when get_tid_flg is 1, so that data lands in TID; C0 carries
                // only the EPC.
                switch (read_type)
                {
                    case "C0":
                        break;
                    case "A0":
                        TID = memory_data;
                        break;
                    case "B0":
                        USER = memory_data;
                        break;
                    case "80":
                        RFU = memory_data;
                        break;
                }
            }

            /// <summary>
            /// Uses the four raw values parsed from the frame. RSSI is stored in tenths of a dB, so
            /// the getlist "F0" format prints, for example, -200 for -20.0 dB.
            /// </summary>
            public double Calc_RSSI()
            {
                return RsClass_RWLU300x.CalcRSSI(RSSI_I, RSSI_Q, GAIN_I, GAIN_Q);
            }
        };

        /// <summary>
        /// The receive loop and a 100 ms timer start here, and both read the shared dictionaries
        /// and buffers. The port itself is created later by InitHttpApi. The g_NewSetting arrays
        /// must be allocated before Clear_New_Setting_Parameters runs.
        /// </summary>
        public RsClass_RWLU300x()
        {
            ((DefaultTraceListener)Trace.Listeners["Default"]).LogFileName = "debug_API_log.txt";
            // MyClock runs on a thread-pool thread for every tick, so the stop-limit check works
            // alongside any request in progress.
            TimerDelegate = new TimerCallback(MyClock);
            // First tick after 100 ms, then every 100 ms, which bounds how late a stop limit can
            // be noticed.
            this.buffer_timer = new System.Threading.Timer(TimerDelegate, null, 100, 100);
            
            
                        
            //Inventory_conf
            Inventory_conf = new Dictionary<String, int>();
            // All six dictionaries are new objects on each construction, so values from an earlier
            // instance are discarded.
            Antenna_conf = new Dictionary<String, int>();
            Read_conf = new Dictionary<String, UInt32>();
            Write_conf = new Dictionary<String, UInt32>();
            Kill_conf = new Dictionary<String, UInt32>();
            Lock_conf = new Dictionary<String, UInt32>();

            // Defaults: id, TID and the stop limits off, RSSI reporting on. A stop_timer or
            // stop_counter of 0 disables that limit in Drive_Timer_Counter_check.
            Inventory_conf.Add("get_id_flg", 0);
            Inventory_conf.Add("get_rssi_flg", 1);
            Inventory_conf.Add("get_tid_flg", 0);
            Inventory_conf.Add("stop_timer", 0);
            Inventory_conf.Add("stop_counter", 0);

            //Antenna_conf
         

            Antenna_conf.Add("session", 1);
            // A population of 40 maps to q_value 5 in the log2 table of 006setconfig (log2 40 ≈
            // 5.32, which truncates to 5.3), consistent with the q defaults below.
            Antenna_conf.Add("population", 40);
            Antenna_conf.Add("q_value", 5);
            Antenna_conf.Add("min_q", 5);
            Antenna_conf.Add("max_q", 5);

            // The stored channel value 0 selects the hopping variant of the timing frame, and no
            // channel frame is sent.
            Antenna_conf.Add("channelindex", 0);
            Antenna_conf.Add("modeindex", 1);
            Antenna_conf.Add("powerlevel", 230);
            Antenna_conf.Add("dwelltime", 400);
            Antenna_conf.Add("idletime", 100);
            Antenna_conf.Add("carriersensetime", 5);
            Antenna_conf.Add("anticollision", 0);
            Antenna_conf.Add("target", 0);
            Antenna_conf.Add("toggle", 0);

            // Read defaults: memory bank 3, start word 0, length 0 words.
            Read_conf.Add("r_memorybank", 3);
            Read_conf.Add("r_start_word", 0);
            Read_conf.Add("r_readlen_word", 0);
            Read_conf.Add("r_access_password", 0);

            // Write defaults: one word of 0000 at word 0 of bank 3, matching the initial
            // w_writedata.
            Write_conf.Add("w_memorybank", 3);
            Write_conf.Add("w_start_word", 0);
            Write_conf.Add("w_writedata", 0);
            Write_conf.Add("w_writelen_word", 1);
            Write_conf.Add("w_access_password", 0);

            // Kill settings; only k_kill_password is validated and sent by the kill path.
            Kill_conf.Add("k_kill_password", 0);
            Kill_conf.Add("k_access_password", 0);

            // The five l_memory_* entries hold condition codes 0–4 (no_change to perma_lock).
            // l_lockdata is the packed value that 052setconfig rebuilds from them.
            Lock_conf.Add("l_access_password", 0);
            Lock_conf.Add("l_memory_kill", 0);
            Lock_conf.Add("l_memory_access", 0);
            Lock_conf.Add("l_memory_epc", 0);
            Lock_conf.Add("l_memory_tid", 0);
            Lock_conf.Add("l_memory_user", 0);
            Lock_conf.Add("l_lockdata", 0);

            // Fifteen slots of extra JSON name/value pairs that make_json_data appends to any
            // reply built while they are filled.
            g_NewSetting_p_name = new String[MAX_NEWSETTING];
            g_NewSetting_p_value = new String[MAX_NEWSETTING];

            Clear_New_Setting_Parameters();
            // Starts the endless receive loop on a thread-pool task. It only begins reading once
            // InitHttpApi has created and opened the port.
            Init_DataRecv_Handler();

            // Slot 0 is left as the default struct; filter numbers 1–8 index the rest directly.
            filterSettings = new FilterSetting[9];
            for (Int16 i = 1; i <= 8; i++)
            {
               filterSettings[i] = new FilterSetting(i);
            }



        }

        //====GetTickCount===========================================================
        public static long GetTickCount()
        {
            // Extends Environment.TickCount, which wraps from int.MaxValue to int.MinValue, into a
            // 64-bit millisecond count by adding 2^32 for each wrap seen. For example, last
            // 2147483000 and now -2147483000 count as one wrap and give 2147484296, continuing the
            // sequence. Callers use it only for differences in busy-wait loops.
            int now = 0;
            lock (g_GetTickCount_lockObject)
            {
                now = Environment.TickCount;
                // A value lower than the previous reading can only come from a wrap, provided this
                // runs at least once per wrap period.
                if (now < g_GetTickCount_lasttime)
                    g_GetTickCount_overflow_times++;
            }
            g_GetTickCount_lasttime = now;
            // The cast to long before multiplying keeps 2^32 times the wrap count from overflowing
            // int.
            return now + (long)0x100000000 * g_GetTickCount_overflow_times;
        }
        /// <summary>
        /// Timer callback, every 100 ms on a thread-pool thread. It keeps TimerCounter cycling
        /// through 1–11 and runs the stop-limit check.
        /// </summary>
        public static void MyClock(Object o) 
        {
            if (TimerCounter >10)
            {
                TimerCounter = 0;
            }
            TimerCounter++;
            Drive_Timer_Counter_check();
        

        }
        /// <summary>
        /// Enforces the inventory stop limits for a running inventory or access run. When a limit
        /// is reached it sends the stop frame (code 37, the same one the stop requests use), clears
        /// the four loop flags so access tasks exit after their pass, records the stop time, and
        /// sets a stopped_by_* status that still matches Contains("stopped").
        /// </summary>
        public static void Drive_Timer_Counter_check()
        {
            int inv_stop_timer;
            int inv_stop_counter;

            // Both limits are read from Inventory_conf on every tick, so a 012setconfig change
            // takes effect on the next tick.
            inv_stop_timer = Inventory_conf["stop_timer"];
            inv_stop_counter = Inventory_conf["stop_counter"];

            //Check StopTimer Process
            if (inv_stop_timer != 0)
            {
                // Only started states are checked; once the status is any stopped variant, the
                // limit cannot fire a second time.
                switch (ReaderStatus)
                {
                    case "started_inventory":
                    case "started_access_read":
                    case "started_access_write":
                    case "started_access_kill":
                    case "started_access_lock":

                        //TargetTime Calculate
                        UInt32 TimeNow = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                        // Elapsed whole seconds since the run started, computed as uint and then
                        // cast to int. For example, stop_timer 10 with a start at second 1000
                        // stops at second 1010.
                        if (((int)(TimeNow - TS_inventory_started)) >= inv_stop_timer)
                        {
                            SerialSend(Generate_Tx_String("37", null));


                            TS_inventory_stopped = TimeNow;
                            READ = 0;
                            WRITE = 0;
                            KILL = 0;
                            LOCK = 0;
                            ReaderStatus = "stopped_by_stop_timer";
                            // Drops the replies queued so far, so the next Response_* wait starts
                            // from an empty buffer.
                            Response_Data.Clear();
                        }
                        break;
                }
            }
            //Check StopCounter   Process 
            if (inv_stop_counter != 0)
            {
                switch (ReaderStatus)
                {
                    case "started_inventory":
                    case "started_access_read":
                    case "started_access_write":
                    case "started_access_kill":
                    case "started_access_lock":
                        //TargetTime Calculate

                        UInt32 TimeNow = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                        // Counts tags already drained plus those still buffered, so the limit
                        // holds even if no getlist has been made.
                        if ((count_total + Notification_Data.Count) >= inv_stop_counter)
                        {
                            SerialSend(Generate_Tx_String("37", null));

                            TS_inventory_stopped = TimeNow;
                            READ = 0;
                            WRITE = 0;
                            KILL = 0;
                            LOCK = 0;
                            ReaderStatus = "stopped_by_stop_counter";
                            Response_Data.Clear();
                        }
                        break;
                }
            }

        }
        //====Common Function Definition===========================================================
        public void Process_Antenna_Method(String Request, String Parameter)
        {
            // Parses Parameter as name=value pairs joined by &, checks the fields that Request
            // uses, updates Antenna_conf or filterSettings, and queues command frames in cmd_tx.
            // It then sends the frames 100 ms apart. Outcomes are left in antenna_param_err,
            // antenna_param_apply or filter_param_err for Response_Antenna_Method, which must be
            // called next with the same Request.
            List<string> cmd_tx = new List<string>();
            Dictionary<string, int> field = new Dictionary<string, int>();
            int inv_session;//2bit
            int inv_q_value;//3bit
            int inv_min_q;//3bit
            int inv_max_q;//3bit
            int inv_target;//1bit;
            int inv_channelindex; //2byte
            int inv_modeindex;    //1byte
            int inv_powerlevel;   //2byte
            int inv_dwelltime;    //2byte
            int inv_idletime;     //2byte
            int inv_carriersensetime;//2byte
            int inv_toggle;       //1byte
            int inv_anticollision;  //1byte
            int inv_population = 0;//10bit
            int dynamic_q_min = 0;
            int dynamic_q_max = 0;
            int dynamic_q = 0;
            double population_log;
            string tx_string;
            Boolean ac_nochange = false;


            // Starts from the stored values so fields the request leaves out keep their current
            // settings in the frames.
            inv_session = Antenna_conf["session"];
            inv_q_value = Antenna_conf["q_value"];
            inv_min_q = Antenna_conf["min_q"];
            inv_max_q = Antenna_conf["max_q"];
            // Target and toggle start at 0, not at the stored values. A 006setconfig without
            // target or toggle therefore sends 0 for them in the 0E frame.
            inv_target = 0;
            inv_toggle = 0;
            inv_channelindex = Antenna_conf["channelindex"];
            inv_modeindex = Antenna_conf["modeindex"];
            inv_powerlevel = Antenna_conf["powerlevel"];
            inv_dwelltime = Antenna_conf["dwelltime"];
            inv_idletime = Antenna_conf["idletime"];
            inv_carriersensetime = Antenna_conf["carriersensetime"];
            inv_anticollision = Antenna_conf["anticollision"];

            field.Clear();

            // Pairs that do not split into exactly two parts are ignored. A name given twice makes
            // both Add calls throw, and the ArgumentException leaves the method.
            if (Parameter != null)
            {
                foreach (string pair in Parameter.Split('&'))
                {
                    string[] parts = pair.Split('=');
                    if (parts.Length == 2)
                    {
                        if((parts[0].Equals("f_mask") == false) && (parts[0].Equals("powerlevel") == false))
                        {
                            try
                            {
                                // Text that does not parse becomes 999, which fails every range
                                // check below and names that field in the error.
                                field.Add(parts[0], Convert.ToInt32(parts[1]));
                            }
                            catch (Exception)
                            {
                                field.Add(parts[0], 999);
                            }
                        }
                        else if(parts[0].Equals("powerlevel"))
                        {
                            // The literal (min_powerlevel) and (max_powerlevel) placeholders stand
                            // for 130 and 230, the same limits module status reports.
                            if(parts[1].Equals("(min_powerlevel)"))
                            {
                                field.Add(parts[0], 130);
                            }
                            else if(parts[1].Equals("(max_powerlevel)"))
                            {
                                field.Add(parts[0], 230);
                            }
                            else
                            {
                                try
                                {
                                    field.Add(parts[0], Convert.ToInt32(parts[1]));
                                }
                                catch (Exception)
                                {
                                    field.Add(parts[0], 999);
                                }
                            }
                        }
                        else
                        {
                            // The mask stays as text in f_mask_tmp; the 0 stored in field only
                            // marks that f_mask was present.
                            f_mask_tmp = parts[1];
                            field.Add(parts[0], 0);
                        }
                    }
                }
            }

            switch (Request)
            {
                //Common
                case "005getconfig":
                    // Queries four settings frames (0D, 11, 34, 13). Response_Antenna_Method tells
                    // the replies apart by their code byte and needs all four.
                    cmd_tx.Add(Generate_Tx_String("0D", null));
                    cmd_tx.Add(Generate_Tx_String("11", null));
                    cmd_tx.Add(Generate_Tx_String("34", null));


                    cmd_tx.Add(Generate_Tx_String("13", null));
                    break;

                case "006setconfig":
                    // Both hand-off strings are reset here because this case rebuilds them from
                    // scratch.
                    antenna_param_apply = "";
                    antenna_param_err = "";

                    //Set new parameter

                    //session
                    if (field.ContainsKey("session"))
                    {
                        // Session must be 0–3, since it fills the low two bits of the 0E frame's
                        // first byte.
                        inv_session = field["session"];
                        if (inv_session < 0 || inv_session >= 4)
                        {
                            antenna_param_err = "session";
                        }
                        else
                        {
                            antenna_param_apply += "session" + ",";
                        }
                        Antenna_conf["session"] = inv_session;
                        // set_counter also goes up for a rejected session.
                        set_counter++;
                    }


                    //population and q_value
                    if (field.ContainsKey("population"))
                    {
                        // Accepts 0–65535. On rejection, the stored population is kept for the
                        // later consistency check.
                        if (field["population"] < 0 || field["population"] > 65535)
                        {
                            antenna_param_err = "population";
                            inv_population = Antenna_conf["population"];
                        }
                        else
                        {
                            inv_population = field["population"];
                            antenna_param_apply += "population" + ",";

                            // Truncates log2 of the population to one decimal place: 40 gives
                            // 5.32, then 5.3, then q 5; 100 gives 6.64, then 6.6, then q 6; 7
                            // gives 2.8, then q 3. A population of 0 gives negative infinity and
                            // lands in the first branch as q 0.
                            population_log = Math.Floor(Math.Log(field["population"], 2) * 10) / 10;

                            if (population_log < 1)
                            {
                                inv_q_value = 0;
                            }
                            else if (population_log == 1)
                            {
                                inv_q_value = 1;
                            }
                            else if (population_log > 1 && population_log <= 2.6)
                            {
                                inv_q_value = 2;
                            }
                            else if (population_log > 2.6 && population_log <= 3.9)
                            {
                                inv_q_value = 3;
                            }
                            else if (population_log > 3.9 && population_log <= 4.9)
                            {
                                inv_q_value = 4;
                            }
                            else if (population_log > 4.9 && population_log <= 5.6)
                            {
                                inv_q_value = 5;
                            }
                            else if (population_log > 5.6 && population_log <= 6.6)
                            {
                                inv_q_value = 6;
                            }
                            else if (population_log > 6.6 && population_log <= 7.6)
                            {
                                inv_q_value = 7;
                            }
                            else if (population_log > 7.6 && population_log <= 8.6)
                            {
                                inv_q_value = 8;
                            }
                            else if (population_log > 8.6 && population_log <= 9.6)
                            {
                                inv_q_value = 9;
                            }
                            else if (population_log > 9.6)
                            {
                                inv_q_value = 10;
                            }
                            else
                            {
                                inv_q_value = 0;
                            }

                            set_counter++;
                        }
                    }
                    //q_value
                    if (field.ContainsKey("Q_value"))
                    {
                        // Q_value, spelled with a capital Q, is checked after population, so when
                        // both are given it overrides the value derived from population.
                        if (field["Q_value"] >= 0 && field["Q_value"] <= 10)
                        {
                            inv_q_value =field["Q_value"];
                            antenna_param_apply += "q_value" + ",";
                        }
                        else
                        {
                            antenna_param_err = "q_value";
                        }
                    }

                    // max_q and min_q accept 0–10; the ordering against q_value is checked
                    // afterwards.
                    if (field.ContainsKey("max_q"))
                    {
                        if (field["max_q"] >= 0 && field["max_q"] <= 10)
                        {
                            inv_max_q = field["max_q"];
                            antenna_param_apply += "max_q" + ",";
                        }
                        else
                        {
                            antenna_param_err = "max_q";
                           
                        }
                    }

                    if (field.ContainsKey("min_q"))
                    {
                        if (field["min_q"] >= 0 && field["min_q"] <= 10)
                        {
                            inv_min_q = field["min_q"];
                            antenna_param_apply += "min_q" + ",";
                        }
                        else
                        {
                            antenna_param_err = "min_q";
                        }
                    }

                    // The three Q values are stored only as a consistent set. For example,
                    // population 100 gives q 6; with a stored max_q of 5 and no new max_q, this
                    // check fails and max_q is reported as the error.
                    if ((inv_min_q <= inv_q_value) && (inv_q_value <= inv_max_q))
                    {
                        Antenna_conf["q_value"] = inv_q_value;
                        Antenna_conf["min_q"] = inv_min_q;
                        Antenna_conf["max_q"] = inv_max_q;

                        // These become the Q bytes of the 35 frame unless the anticollision mode
                        // below replaces them; if the check above failed, they stay 0.
                        dynamic_q = inv_q_value;
                        dynamic_q_min = inv_min_q;
                        dynamic_q_max = inv_max_q;

                        if (field.ContainsKey("population"))
                        {
                            // Population is stored only when the Q set it implies was accepted.
                            Antenna_conf["population"] = inv_population;
                        }
                    }
                    else if (inv_min_q > inv_q_value)
                    {
                        antenna_param_err = "min_q";
                    }

                    else if (inv_max_q < inv_q_value)
                    {
                        antenna_param_err = "max_q";
                    }

                    //Channel
                    if (field.ContainsKey("channelindex"))
                    {
                        // An index of 5–16 or 0 goes through rf_channel_table, and the translated
                        // value is what gets stored. A stored 0 later selects the hopping variant
                        // of the timing frame and suppresses the channel frame.
                        if ((field["channelindex"] >= 5 ) && (field["channelindex"] <= 16 ))
                        {
                            inv_channelindex = rf_channel_table[field["channelindex"]];
                            Antenna_conf["channelindex"] = inv_channelindex;
                            antenna_param_apply += "channelindex" + ",";
                            set_counter++;
                        }
                        else if ((field["channelindex"] == 0))
                        {
                            inv_channelindex = rf_channel_table[field["channelindex"]];
                            Antenna_conf["channelindex"] = inv_channelindex;
                            antenna_param_apply += "channelindex" + ",";
                            set_counter++;
                        }
                        else
                        {
                            antenna_param_err = "channelindex";
                            // A rejected index sets the local value to 0 but leaves the stored one
                            // unchanged.
                            inv_channelindex = 0;
                        }
                    }

                    //Mode
                    if (field.ContainsKey("modeindex"))
                    {
                        // Only modes 1 and 2 are valid; each selects a different 33 frame below.
                        if (field["modeindex"] == 1 || field["modeindex"] == 2)
                        {
                            Antenna_conf["modeindex"] = field["modeindex"];
                            antenna_param_apply += "modeindex" + ",";
                        }
                        else
                        {
                            antenna_param_err = "modeindex";
                        }
                        set_counter++;
                    }

                    //anticollision
                    if (field.ContainsKey("anticollision"))
                    {
                        // Mode 3 sets the dynamic Q start to 4 with a maximum of 7, mode 16 to 4
                        // with a maximum of 15, and mode 32 sets all three to 0. Mode 0 keeps the
                        // Q values from the check above.
                        switch (field["anticollision"])
                        {
                            case 3:
                                //Multi-tag
                                inv_anticollision = 3;
                                dynamic_q = 4;
                                dynamic_q_max = 7;
                                dynamic_q_min = 0;
                                antenna_param_apply += "anticollision" + ",";
                                break;
                            case 16:
                                //Unique_Recognition
                                inv_anticollision = 16;
                                dynamic_q = 4;
                                dynamic_q_max = 15;
                                dynamic_q_min = 0;
                                antenna_param_apply += "anticollision" + ",";
                                break;
                            case 32:
                                //Single tag mode
                                inv_anticollision = 32;
                                dynamic_q_min = dynamic_q_max = dynamic_q = 0;
                                antenna_param_apply += "anticollision" + ",";
                                break;
                            case 0:
                                //single
                                inv_anticollision = 0;
                                antenna_param_apply += "anticollision" + ",";
                                break;

                            default:
                                antenna_param_err = "anticollision";
                                inv_anticollision = 0;
                                // An unknown mode falls back to mode 0 with all three Q bytes
                                // equal to q_value, and the request is reported as an error.
                                dynamic_q_min = dynamic_q_max = dynamic_q = inv_q_value;
                                break;
                        }
                        Antenna_conf["anticollision"] = inv_anticollision;
                        set_counter++;
                    }
                    else if (ac_nochange == true)
                    {
                        inv_anticollision = Antenna_conf["anticollision"];
                    }

                    if (field.ContainsKey("target"))
                    {
                        switch (field["target"])
                        {
                            // Target accepts 0 or 1 and fills bit 7 of the 0E frame's second byte.
                            case 0:
                                inv_target = 0;
                                Antenna_conf["target"] = inv_target;
                                antenna_param_apply += "target" + ",";
                                break;
                            case 1:
                                inv_target = 1;
                                Antenna_conf["target"] = inv_target;
                                antenna_param_apply += "target" + ",";
                                break;
                            default:
                                antenna_param_err = "target";
                                break;
                        }
                    }

                    if (field.ContainsKey("toggle"))
                    {
                        switch (field["toggle"])
                        {
                            // Toggle accepts 0–2 and fills the low three bits of the 0E frame's
                            // second byte.
                            case 0:
                                inv_toggle = 0;
                                Antenna_conf["toggle"] = inv_toggle;
                                antenna_param_apply += "toggle" + ",";
                                break;
                            case 1:
                                inv_toggle = 1;
                                Antenna_conf["toggle"] = inv_toggle;
                                antenna_param_apply += "toggle" + ",";
                                break;
                            case 2:
                                inv_toggle = 2;
                                Antenna_conf["toggle"] = inv_toggle;
                                antenna_param_apply += "toggle" + ",";
                                break;
                            default:
                                antenna_param_err = "toggle";
                                break;
                        }
                    }


                    // Frames are queued only when no field failed. Values already accepted above
                    // stay stored even though nothing is sent.
                    if (antenna_param_err.Length == 0)
                    {
                        // Payload for code 35: mode, starting Q, maximum Q and minimum Q, one byte
                        // each. For example, mode 3 gives "03 04 07 00".
                        tx_string = inv_anticollision.ToString("X2") + " " + dynamic_q.ToString("X2") + " " + dynamic_q_max.ToString("X2") + " " + dynamic_q_min.ToString("X2");
                        cmd_tx.Add(Generate_Tx_String("35", tx_string));//Anticollision_mode & dyanmiQ setting

                        // Packs the 0E frame's second byte as target in bit 7, Q in bits 3–6 and
                        // toggle in bits 0–2. With session 1, Q 5, target 0 and toggle 0, the
                        // payload is "C1 28". Response_Antenna_Method unpacks the same layout.
                        inv_q_value = inv_q_value << 3;
                        inv_target = inv_target << 7;

                        cmd_tx.Add(Generate_Tx_String("0E", "C" + inv_session.ToString("X") + " " + (inv_target + inv_q_value + inv_toggle).ToString("X2")));

                        if (inv_channelindex != 0)
                        {
                            // Each time is written as two big-endian bytes; for example, a
                            // dwelltime of 400 becomes "190", then "0190", then "01 90". The byte
                            // after FD 08 is 00 here and 01 in the branch below. 005getconfig
                            // reads that byte to report freq. hopping.
                            tx_string = Convert.ToString(Antenna_conf["dwelltime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                   + Convert.ToString(Antenna_conf["idletime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                   + Convert.ToString(Antenna_conf["carriersensetime"], 16).PadLeft(4, '0').Insert(2, " ")
                                   + " FD 08 00 01 00";
                        }
                        else
                        {
                            tx_string = Convert.ToString(Antenna_conf["dwelltime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                    + Convert.ToString(Antenna_conf["idletime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                    + Convert.ToString(Antenna_conf["carriersensetime"], 16).PadLeft(4, '0').Insert(2, " ")
                                    + " FD 08 01 02 00";
                        }


                        cmd_tx.Add(Generate_Tx_String("14", tx_string));//Inventory_Params Setting

                        // The channel frame goes out only for a fixed channel. With hopping (value
                        // 0) the reader keeps whatever channel it had.
                        if (inv_channelindex != 0)
                        {
                            tx_string = inv_channelindex.ToString("X2") + " " + "00";
                            cmd_tx.Add(Generate_Tx_String("12", tx_string));//Channel index Setting
                        }

                        // The two mode frames differ only in their fourth byte, 02 or 03.
                        switch (Antenna_conf["modeindex"])
                        {
                            case 1:
                                tx_string = "FF" + " " + "00" + " " + "FA" + " " + "02" + " " + "01";
                                cmd_tx.Add(Generate_Tx_String("33", tx_string));//Modeindex Setting
                                break;
                            case 2:
                                tx_string = "FF" + " " + "00" + " " + "FA" + " " + "03" + " " + "01";
                                cmd_tx.Add(Generate_Tx_String("33", tx_string));//Modeindex Setting
                                break;
                            default:
                                break;
                        }
                    }
                    break;

                //antenna1
                case "007getconfig":
                    // Queries the power frame (code 15) and the timing frame (code 13).
                    // Response_Antenna_Method expects exactly these two replies.
                    cmd_tx.Add(Generate_Tx_String("15", null));
                    cmd_tx.Add(Generate_Tx_String("13", null));
                    break;

                case "008setconfig":
                    if (field.ContainsKey("powerlevel"))
                    {
                        // Power level 130–230 is sent as two bytes; for example, 230 becomes
                        // "00E6", then "00 E6".
                        if ((field["powerlevel"] >= 130 && field["powerlevel"] <= 230))
                        {
                            inv_powerlevel = field["powerlevel"];
                            antenna_param_apply += "powerlevel" + ",";

                            tx_string = inv_powerlevel.ToString("X4");
                            tx_string = tx_string.Insert(2, " ");
                            cmd_tx.Add(Generate_Tx_String("16", tx_string));//Powerlevel Setting
                            Antenna_conf["powerlevel"] = inv_powerlevel;
                            set_counter++;
                        }
                        else
                        {
                            // In this case errors are appended, so two bad fields produce both
                            // names run together in the message.
                            antenna_param_err += "powerlevel";
                        }
                    }


                    if (field.ContainsKey("dwelltime"))
                    {
                        // Accepted timing values go into Antenna_conf only. The timing frame below
                        // is built from those stored values.
                        if ((field["dwelltime"] >= 10 && field["dwelltime"] <= 4000))
                        {
                            antenna_param_apply += "dwelltime" + ",";
                            Antenna_conf["dwelltime"] = field["dwelltime"];
                            set_counter++;
                        }
                        else
                        {
                            antenna_param_err += "dwelltime";
                        }
                    }
                    if (field.ContainsKey("idletime"))
                    {
                        if ((field["idletime"] >= 50 && field["idletime"] <= 4000))
                        {
                            antenna_param_apply += "idletime" + ",";
                            Antenna_conf["idletime"] = field["idletime"];
                            set_counter++;
                        }
                        else
                        {
                            antenna_param_err += "idletime";
                        }

                    }


                    if (field.ContainsKey("carriersensetime"))
                    {
                        if ((field["carriersensetime"] >= 5 && field["carriersensetime"] <= 1000))
                        {
                            antenna_param_apply += "carriersensetime" + ",";
                            Antenna_conf["carriersensetime"] = field["carriersensetime"];
                            set_counter++;
                        }
                        else
                        {
                            antenna_param_err += "carriersensetime";
                        }


                    }

                    // The timing frame is always queued in 008setconfig, even when no timing value
                    // changed. It uses the stored dwell, idle and carrier-sense times, with the
                    // hopping byte chosen from the stored channel value.
                    if (Antenna_conf["channelindex"] == 0)
                    {
                        tx_string = Convert.ToString(Antenna_conf["dwelltime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                      + Convert.ToString(Antenna_conf["idletime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                      + Convert.ToString(Antenna_conf["carriersensetime"], 16).PadLeft(4, '0').Insert(2, " ")
                                      + " FD 08 01 02 00";
                    }
                    else
                    {
                        tx_string = Convert.ToString(Antenna_conf["dwelltime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                       + Convert.ToString(Antenna_conf["idletime"], 16).PadLeft(4, '0').Insert(2, " ") + " "
                                       + Convert.ToString(Antenna_conf["carriersensetime"], 16).PadLeft(4, '0').Insert(2, " ")
                                       + " FD 08 00 01 00";
                    }


                    cmd_tx.Add(Generate_Tx_String("14", tx_string));//Inventory_Params Setting


                    break;



                case "009getconfig":

                    // Only the filter number is checked here. The 8E query goes out, but
                    // Response_Antenna_Method reports the locally stored filterSettings slot
                    // rather than parsing the reply.
                    if (field.ContainsKey("number"))
                    {
                        if (field["number"] < 1 || field["number"] > 8)
                        {
                            filter_param_err = "filter_number";
                        }
                        else
                        {
                            filter_selected = field["number"];
                            cmd_tx.Add(Generate_Tx_String("8E", null));
                        }
                    }
                    else
                    {
                        filter_param_err = "filter_number";
                        // 255 marks that no filter was selected.
                        filter_selected = 255;
                    }


                    break;



                case "010setconfig":

                    // 255 in every field marks values not taken from a valid slot. They stay 255
                    // when the number is missing or invalid, but the error then blocks the update.
                    short tmp_status = 255;
                    short tmp_session = 255;
                    short tmp_memory = 255;
                    short tmp_action = 255;
                    short tmp_startbit = 255;

                    short tmp_masklen = 255;
                    String tmp_mask = "";

                    //filterNumbervalid
                    if (field.ContainsKey("number"))
                    {
                        if (field["number"] < 1 || field["number"] > 8)
                        {
                            filter_param_err = "filter_number";
                        }
                        else
                        {
                            // The slot's stored values are the starting point, so fields the
                            // request leaves out keep their stored settings.
                            filter_selected = field["number"];

                            tmp_status = filterSettings[filter_selected].status;
                            tmp_session = filterSettings[filter_selected].session;
                            tmp_memory = filterSettings[filter_selected].memory;
                            tmp_action = filterSettings[filter_selected].action;
                            tmp_startbit = filterSettings[filter_selected].startbit;
                            tmp_mask = filterSettings[filter_selected].mask;
                            tmp_masklen = filterSettings[filter_selected].masklen;
                        }

                    }

                    //filterstatus は　区別　valid
                    if (field.ContainsKey("filterstatus"))
                    {
                        // Status 0 or 1 becomes bit (number − 1) of the enable byte sent with code
                        // 8F.
                        if (field["filterstatus"] < 0 || field["filterstatus"] >= 2)
                        {
                            filter_param_err = "filterstatus";
                        }
                        else
                        {
                            tmp_status = (Int16)field["filterstatus"];
                        }
                    }

                    //f_session valid
                    if (field.ContainsKey("f_session"))
                    {
                        if (field["f_session"] < 0 || field["f_session"] > 3)
                        {
                            filter_param_err = "f_session";
                        }
                        else
                        {
                            tmp_session = (Int16)field["f_session"];
                        }
                    }

                    //f_memorybank
                    if (field.ContainsKey("f_memorybank"))
                    {
                        // Memory bank accepts only 1–3; 0 is rejected here.
                        if (field["f_memorybank"] <= 0 || field["f_memorybank"] >= 4)
                        {
                            filter_param_err = "f_memorybank";
                        }
                        else
                        {
                            tmp_memory = (Int16)field["f_memorybank"];
                        }
                    }

                    //f_action

                    if (field.ContainsKey("f_action"))
                    {
                        if (field["f_action"] < 0 || field["f_action"] > 7)
                        {
                            filter_param_err = "f_action";
                        }
                        else
                        {
                            tmp_action = (Int16)field["f_action"];
                        }
                    }
                    //f_startbit

                    if (field.ContainsKey("f_startbit"))
                    {
                        if (field["f_startbit"] < 0 || field["f_startbit"] > 255)
                        {
                            filter_param_err = "f_startbit";
                        }
                        else
                        {
                            tmp_startbit = (Int16)field["f_startbit"];
                        }
                    }
                    //f_mask

                    if (f_mask_tmp != "")
                    {

                        //ヘキサ値以外を含むか奇数文字数だったらerrorで返す
                        foreach (char c in f_mask_tmp)
                        {
                            // Every character must be a hex digit. After the loop, the length must
                            // be even and at most 64 digits (32 bytes). On failure the stored mask
                            // is left as it was.
                            if (!Uri.IsHexDigit(c))
                            {
                                filter_param_err = "f_mask";
                            }
                        }

                        if (f_mask_tmp.Length % 2 != 0 || f_mask_tmp.Length > 64)
                        {
                            filter_param_err = "f_mask";
                        }
                        else
                        {
                            if (filter_param_err.Length == 0)
                            {
                                tmp_mask = f_mask_tmp;

                                // The loop body is empty; the iterator inserts a space at count
                                // and then steps 3 past it, turning "A1B2C3" into "A1 B2 C3" for
                                // the frame.
                                for (Int32 count = 2; count < tmp_mask.Length; tmp_mask = tmp_mask.Insert(count, " "), count += 3) ;
                            }
                        }

                    }
                    else
                    {
                        // With no new mask, the slot's stored mask is used both as the saved text
                        // and, spaced, in the frame.
                        f_mask_tmp = tmp_mask;

                        tmp_mask = f_mask_tmp;

                        for (Int32 count = 2; count < tmp_mask.Length; tmp_mask = tmp_mask.Insert(count, " "), count += 3) ;
                    }

                    // Mask length is 4 bits per hex digit up to 62 digits (248 bits). For a full
                    // 64 digits it is 248 plus the bit length of the first byte; for example,
                    // first byte 7F gives "1111111", which is 7 bits, for 255. Leading zero bits
                    // of that byte are not counted.
                    if (f_mask_tmp.Length <= 62)
                    {
                        tmp_masklen = (Int16)(f_mask_tmp.Length * 4);
                    }
                    else if (f_mask_tmp.Length == 64)
                    {
                        String mask_tmp = "";
                        mask_tmp = Convert.ToString(Convert.ToInt32(f_mask_tmp.Substring(0, 2), 16), 2);

                        tmp_masklen = (Int16)(248 + mask_tmp.Length);
                    }

                    //filter_selected valid
                    if (filter_selected >= 1 && filter_selected <= 8 && filter_param_err.Length == 0)
                    {
                        // The slot is written only when the number is valid and no field failed.
                        // The frames below use these same values.
                        filterSettings[filter_selected].status = tmp_status;
                        filterSettings[filter_selected].session = tmp_session;
                        filterSettings[filter_selected].memory = tmp_memory;
                        filterSettings[filter_selected].action = tmp_action;
                        filterSettings[filter_selected].startbit = tmp_startbit;
                        filterSettings[filter_selected].mask = f_mask_tmp;
                        filterSettings[filter_selected].masklen = tmp_masklen;

                        // AF payload: number, session, action, memory bank, start bit as two
                        // bytes, mask length in bits, then the spaced mask bytes. For example,
                        // filter 2 with defaults gives "02 00 00 01 00 00 08 00".
                        tx_string = filter_selected.ToString("X2") + " " + tmp_session.ToString("X2") + " " + tmp_action.ToString("X2") + " " + tmp_memory.ToString("X2") + " " +
                            tmp_startbit.ToString("X4").Insert(2, " ") + " " + tmp_masklen.ToString("X2") + " " + tmp_mask;

                        cmd_tx.Add(Generate_Tx_String("AF", tx_string));//Filtering Setting

                        //Filter Status Setting
                        //status
                        int byte_tmp = 0;
                        // Builds the enable byte with filter i in bit i−1. For example, filters 1
                        // and 3 enabled give 1 + 4 = 05.
                        for (Int16 i = 1; i <= 8; i++)
                        {
                            byte_tmp += (filterSettings[i].status << (i - 1));
                        }
                        tx_string = byte_tmp.ToString("X2");
                        cmd_tx.Add(Generate_Tx_String("8F", tx_string));//Filtering_Switch
                    }

                    break;

                default:
                    break;
            }
  
            // Clears old replies before sending, so Response_Antenna_Method counts only replies to
            // these frames.
            Response_Data.Clear();

            foreach (string tx_m in cmd_tx)
            {
                SerialSend(tx_m);
                // This adds to the 100 ms SerialSend already sleeps after each frame, so frames
                // here go out at least 200 ms apart.
                Thread.Sleep(100);
            }
            // Clearing here keeps one request's mask from leaking into the next request's filter
            // case.
            f_mask_tmp = "";
        }

        /// <summary>
        /// Builds the JSON reply for the antenna request just processed. Get requests busy-wait
        /// about a second for replies and parse them. Set requests report the error field or list
        /// each accepted name with its stored value. Every path except the 009getconfig error
        /// return clears Response_Data and the hand-off strings before returning.
        /// </summary>
        public String Response_Antenna_Method(String Request)
        {
            String response = "";
            int inv_session = 1;
            int inv_q_value = 5;
            int inv_min_q = 5;
            int inv_max_q = 5;
            int inv_target = 0;
            int inv_toggle = 0;
            int inv_powerlevel = 230;
            int inv_dwelltime = 400;
            int inv_idletime = 100;
            int inv_carriersensetime = 5;
            int inv_channelindex = 0;
            int inv_mode = 0;
            String target_mode = "";
            String toggle_mode = "";
            String anticollision_mode = "";
            String freq_hopping = "";
            String applied_text = "";
            long curtime;
            short tmp_status = 255;
            short tmp_session = 255;
            short tmp_memory = 255;
            short tmp_action = 255;
            short tmp_startbit = 255;

            String tmp_mask = "";
            short tmp_masklen = 255;


          


            switch (Request)
            {
                //Common antenna
                case "005getconfig":
                    int query_response = 0;
                    int channel_response = 0;
                    int anticollision_response = 0;
                    int inventory_params_response = 0;

                    // Waits a fixed second however early the replies arrive. If fewer than four
                    // replies are present, the response stays an empty string.
                    curtime = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - curtime) >= 1000)  break;                            
                    }
                    if (Response_Data.Count >= 4)
                    {
                        
                        // Each reply is found by its code byte, so arrival order does not matter.
                        // An index that never matches stays 0 and reads the first reply instead.
                        for (int i = 0; i < 4; i++)  // 4 times!
                        {
                            switch (Response_Data[i].Substring(0, 6))
                            {
                                case "BB010D":
                                    query_response = i;
                                    break;
                                case "BB0111":
                                    channel_response = i;
                                    break;
                                case "BB0134":
                                    anticollision_response = i;
                                    break;
                                case "BB0113":
                                    inventory_params_response = i;
                                    break;
                                default:
                                    break;
                            }
                        }

                        // The reply payload starts at character 10. Session is the low two bits of
                        // its first byte.
                        inv_session = Convert.ToInt32(Response_Data[query_response].Substring(10, 2), 16) & 0x03;//0-1byte

                        // Unpacks the byte written by 006setconfig. For example, 28 gives Q (0x28
                        // >> 3) & 15 = 5, target 0 and toggle 0.
                        Int32 temp = Convert.ToInt32(Response_Data[query_response].Substring(12, 2), 16);
                        inv_q_value = ((temp >> 3) & 0x0F);              //1byte (2-4)
                        inv_target = (temp >> 7);
                        inv_toggle = temp & 0x07;


                        switch (inv_target)
                        {
                            case 0:
                                target_mode = "A";
                                break;
                            case 1:
                                target_mode = "B";
                                break;
                        }

                        switch (inv_toggle)
                        {
                            case 0:
                                toggle_mode = "Disable";
                                break;
                            case 1:
                                toggle_mode = "Every_Inventory_Round";
                                break;
                            case 2:
                                toggle_mode = "Every_Dwell_Time";
                                break;
                        }


                        inv_channelindex = Convert.ToInt32(Response_Data[channel_response].Substring(10, 2), 16);//3byte
                        // Converts the reader's value back to the 5–16 index a client uses; a
                        // value outside the table throws.
                        int channelvalue = rf_channel_table_r[inv_channelindex];

                        inv_mode = Convert.ToInt32(Response_Data[anticollision_response].Substring(10, 2), 16);//3byte

                        switch (inv_mode)
                        {
                            case 3:
                                anticollision_mode = "Auto:Multi-tag mode";
                                break;
                            case 32:
                                anticollision_mode = "Auto:Single tag mode";
                                break;
                            case 16:
                                anticollision_mode = "Auto:Unique Recognition mode";
                                break;
                            case 0:
                                anticollision_mode = "Manual mode";
                                break;
                            default:
                                anticollision_mode = "unknown";
                                break;
                        }

                        try
                        {
                            // A reply too short for these offsets leaves the defaults of 5.
                            inv_max_q = Convert.ToInt32(Response_Data[anticollision_response].Substring(14, 2), 16);
                            inv_min_q = Convert.ToInt32(Response_Data[anticollision_response].Substring(16, 2), 16);
                        }
                        catch (Exception)
                        {

                        }

                        // Characters 26–27 hold the sixth payload byte, the one the timing frame
                        // sets to 01 when channelindex is 0. It is parsed as decimal, which gives
                        // the same result for 00 and 01.
                        if (Convert.ToInt16(Response_Data[inventory_params_response].Substring(26, 2)) == 1)
                        {
                            freq_hopping = "enabled";
                        }
                        else
                        {
                            freq_hopping = "disabled";
                        }
                        response = "{\r\n" +
                                "\"response\":\"0\",\r\n" +
                                "\"message\":\"antenna_common_getconfig_success\",\r\n" +
                                "\"session\":\"" + inv_session.ToString() + "\",\r\n" +
                                "\"Q_value\":\"" + inv_q_value.ToString() + "\",\r\n" +
                                "\"min_q\":\"" + inv_min_q.ToString() + "\",\r\n" +
                                "\"max_q\":\"" + inv_max_q.ToString() + "\",\r\n" +
                                "\"target\":\"" + target_mode + "\",\r\n" +
                                "\"toggle\":\"" + toggle_mode + "\",\r\n" +
                                "\"population\":\"" + Antenna_conf["population"].ToString() + "\",\r\n" +
                                "\"channelindex\":\"" + channelvalue.ToString() + "\",\r\n" +
                                "\"freq. hopping\":\"" + freq_hopping + "\",\r\n" +
                                "\"modeindex\":\"" + Antenna_conf["modeindex"].ToString() + "\",\r\n" +
                                "\"anticollision_mode\":\"" + anticollision_mode + "\"\r\n" +
                            "}";


                    }
                    break;

                case "006setconfig":
                    applied_text = "";
                    if (antenna_param_err.Length > 0)
                    {
                        response = "{\r\n" +
                            "\"response\":\"0061\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + antenna_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        // No error and nothing accepted means the request carried no field this
                        // case recognises.
                        if (antenna_param_apply.Length == 0)
                        {
                            response = "{\r\n" +
                                "\"response\":\"0061\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (antenna_param_apply.Length > 0)
                            {
                                if (antenna_param_apply != "")
                                {
                                    foreach (string e in antenna_param_apply.Split(','))
                                    {
                                        // channelindex is reported through the reverse table so
                                        // the client sees the index it sent, for example 30 shown
                                        // as 10.
                                        if (e != "" && e != "channelindex")
                                        {
                                            applied_text += "\"" + e + "\":\"" + Antenna_conf[e].ToString() + "\",\r\n";
                                        }
                                        else if (e == "channelindex")
                                        {
                                            applied_text += "\"" + e + "\":\"" + rf_channel_table_r[Antenna_conf[e]].ToString() + "\",\r\n";
                                        }
                                    }
                                    // Removes the trailing ",\r\n" left by the last entry, so the
                                    // JSON object closes cleanly.
                                    applied_text = applied_text.Remove(applied_text.Length - 3);
                                }

                            }

                            curtime = GetTickCount();
                            while (true)
                            {
                                if ((GetTickCount() - curtime) >= 1000) break;
                            }
                            // Success needs at least four replies after a fixed one-second wait;
                            // 006setconfig sends four or five frames.
                            if (Response_Data.Count >= 4)
                            {
                                response = "{\r\n" +
                                "\"response\":\"0\",\r\n" +
                                "\"message\":\"antenna_common_setconfig_success\",\r\n" + applied_text + "\r\n" +
                                "}";
                            }
                            else
                            {
                                response = "{\r\n" +
                                "\"response\":\"0062\",\r\n" +
                                "\"message\":\"antenna_common_setting_ERROR_\"\r\n" +

                                "}\r\n";
                            }
                        }

                    }
                    break;

                //antenna1
                case "007getconfig":
                    curtime = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - curtime) >= 1000) break;
                    }
                    // Exactly two replies are expected, the power reply (code 15) and the timing
                    // reply, in either order. Any other count reports an error.
                    if (Response_Data.Count == 2)
                    {
                        if (Response_Data[0].Substring(0, 6).Equals("BB0115"))
                        {

                            inv_powerlevel = Convert.ToInt32(Response_Data[0].Substring(10, 4), 16);//0-1byte


                            // Dwell, idle and carrier-sense times are two bytes each at characters
                            // 10, 14 and 18, the same order 006 and 008setconfig send them.
                            inv_dwelltime = Convert.ToInt32(Response_Data[1].Substring(10, 4), 16);//0-1byte
                            inv_idletime = Convert.ToInt32(Response_Data[1].Substring(14, 4), 16);//3-4byte
                            inv_carriersensetime = Convert.ToInt32(Response_Data[1].Substring(18, 4), 16);//5-6byte

                        }
                        else if (Response_Data[1].Substring(0, 6).Equals("BB0115"))
                        {
                            inv_powerlevel = Convert.ToInt32(Response_Data[1].Substring(10, 4), 16);//0-1byte


                            inv_dwelltime = Convert.ToInt32(Response_Data[0].Substring(10, 4), 16);//0-1byte
                            inv_idletime = Convert.ToInt32(Response_Data[0].Substring(14, 4), 16);//3-4byte
                            inv_carriersensetime = Convert.ToInt32(Response_Data[0].Substring(18, 4), 16);//5-6byte
                        }


                        response = "{\r\n" +
                            "\"response\":\"0\",\r\n" +
                            "\"message\":\"antenna_1_getconfig_success\",\r\n" +
                            "\"powerlevel\":\"" + inv_powerlevel.ToString() + "\",\r\n" +
                            "\"dwelltime\":\"" + inv_dwelltime.ToString() + "\",\r\n" +
                            "\"idletime\":\"" + inv_idletime.ToString() + "\",\r\n" +
                            "\"carriersensetime\":\"" + inv_carriersensetime.ToString() + "\"\r\n" +
                        "}";
                    }
                    else
                    {
                        response = "{\r\n" +
                        "\"response\":\"0061\",\r\n" +
                        "\"message\":\"antenna_1_getconfig_ERROR\"\r\n" +
                        "}";
                    }
                    break;

                case "008setconfig":
                    applied_text = "";
                    if (antenna_param_err.Length > 0)
                    {
                        response = "{\r\n" +
                            "\"response\":\"0081\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + antenna_param_err + "\"\r\n" +
                            "}\r\n";
                    }

                    else
                    {

                        if (antenna_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0081\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (antenna_param_apply.Length > 0)
                            {
                                if (antenna_param_apply != "")
                                {
                                    foreach (string e in antenna_param_apply.Split(','))
                                    {
                                        if ((e != ""))
                                        {
                                            // Every accepted name here is a direct Antenna_conf
                                            // key, so no table translation is needed.
                                            applied_text += "\"" + e + "\":\"" + Antenna_conf[e].ToString() + "\",\r\n";
                                        }
                                    }
                                    applied_text = applied_text.Remove(applied_text.Length - 3);
                                }

                            }

                            curtime = GetTickCount();
                            while (true)
                            {
                                if ((GetTickCount() - curtime) >= 1000) break;
                            }
                            // Any reply within the fixed second counts as success, whether one or
                            // two frames were sent.
                            if (Response_Data.Count >= 1)
                            {
                                response = "{\r\n" +
                                "\"response\":\"0\",\r\n" +
                                "\"message\":\"antenna_1_setconfig_success\",\r\n" + applied_text + "\r\n" +
                                "}";
                            }
                            else
                            {
                                response = "{\r\n" +
                                "\"response\":\"0082\",\r\n" +
                                "\"message\":\"antenna_1_setting_ERROR_\"\r\n" +
                                "}\r\n";
                            }
                        }
                    }
                    break;

                // Filters
                case "009getconfig":
                    if (filter_param_err.Length > 0)
                    {
                        response = "{\r\n" +
                            "\"response\":\"0091\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + filter_param_err + "\"\r\n" +
                            "}\r\n";
                        // This early return skips the cleanup at the end of the method.
                        return (response);
                    }

                    // Unlike the other get requests, this wait stops at the first reply or after
                    // one second.
                    curtime = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - curtime) >= 1000) break;
                        if (Response_Data.Count >= 1) break;
                    }


                    //filter_selectedの値は1～8の値しか取らないことが保証されている。
                    //filter_selected変数はFilting Setのインデックス指定に使用する
                    tmp_status = filterSettings[filter_selected].status;
                    // The reported values come from the stored slot; the 8E reply is waited for
                    // but not parsed.
                    tmp_session = filterSettings[filter_selected].session;
                    tmp_memory = filterSettings[filter_selected].memory;
                    tmp_action = filterSettings[filter_selected].action;
                    tmp_startbit = filterSettings[filter_selected].startbit;
                    tmp_mask = filterSettings[filter_selected].mask;
                    tmp_masklen = filterSettings[filter_selected].masklen;


                    response = "{\r\n"
                        + "\"response\":\"0\",\r\n"
                        + "\"message\":\"antenna_common_filter_" + filter_selected + "_getconfig_success\",\r\n"
                        + "\"filterstatus\":\"" + tmp_status + "\",\r\n"
                        + "\"f_session\":\"" + tmp_session + "\",\r\n"
                        + "\"f_action\":\"" + tmp_action + "\",\r\n"
                        + "\"f_memorybank\":\"" + tmp_memory + "\",\r\n"
                        + "\"f_startbit\":\"" + tmp_startbit + "\",\r\n"
                        + "\"f_mask\":\"" + tmp_mask + "\",\r\n"
                        + "\"f_masklen_bit\":\"" + tmp_masklen + "\"\r\n"
                        + "}";

                    break;

                case "010setconfig":
                    if (filter_param_err.Length == 0)
                    {
                        // Only the inner fields are set here; the opening brace and the slot
                        // values are added below.
                        response = "\"response\":\"0\",\r\n" +
                            "\"message\":\"antenna_common_filter_" + filter_selected + "_setconfig_success\",\r\n";

                    }
                    else
                    {
                        response = "\"response\":\"0101\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + filter_param_err + "\",\r\n";
                    }

                    //filter_selected変数はFilting Setのインデックス指定に使用する
                    tmp_status = filterSettings[filter_selected].status;
                    tmp_session = filterSettings[filter_selected].session;
                    tmp_memory = filterSettings[filter_selected].memory;
                    tmp_action = filterSettings[filter_selected].action;
                    tmp_startbit = filterSettings[filter_selected].startbit;
                    tmp_mask = filterSettings[filter_selected].mask;
                    tmp_masklen = filterSettings[filter_selected].masklen;


                    // The slot's current values are reported even on error, so the client sees
                    // what is still in effect.
                    response = "{\r\n"
                               + response
                               + "\"filterstatus\":\"" + tmp_status + "\",\r\n"
                                + "\"f_session\":\"" + tmp_session + "\",\r\n"
                                + "\"f_action\":\"" + tmp_action + "\",\r\n"
                                + "\"f_memorybank\":\"" + tmp_memory + "\",\r\n"
                                + "\"f_startbit\":\"" + tmp_startbit + "\",\r\n"
                                + "\"f_mask\":\"" + tmp_mask + "\",\r\n"
                                + "\"f_masklen_bit\":\"" + tmp_masklen + "\"\r\n"
                                + "}";

                    break;

                default:
                    // Request codes this method does not handle get the unknown_parameter reply.
                    response = make_json_data("response", "9994", "message", "unknown_parameter");

                    break;
            }
            // Resets the shared hand-off state so the next request starts clean.
            Response_Data.Clear();
            filter_param_err = "";
            antenna_param_err = "";
            antenna_param_apply = "";
            return (response);
        }

        //-Inventory method---------------------------------------------
        public void Process_Inventory_Method(String Request, String Parameter)
        {
            // Handles inventory requests. It parses parameters, stores settings, starts or stops
            // the reader and clears lists, and sends the queued frames at the end without extra
            // spacing. Response_Inventory_Method must follow with the same request to wait for
            // replies and build the JSON.
            List<string> cmd_tx = new List<string>();
            Dictionary<string, int> field = new Dictionary<string, int>();
            string tx_string;
            long wait_time = 0;

            if (Parameter != null)
            {
                foreach (string pair in Parameter.Split('&'))
                {
                    string[] parts = pair.Split('=');
                    if (parts.Length == 2)
                    {
                        try
                        {
                            // Text that does not parse becomes -1, which every range check
                            // rejects. A name given twice makes both Add calls throw.
                            field.Add(parts[0], Convert.ToInt32(parts[1]));
                        }
                        catch (Exception)
                        {
                            field.Add(parts[0], -1);
                        }
                    }
                }
            }

            switch (Request)
            {
                case "012setconfig":
                    // A continue inside the switch moves on to the next field, so a rejected value
                    // never reaches the assignment below.
                    foreach (KeyValuePair<string, int> item in field)
                    {
                        if (Inventory_conf.ContainsKey(item.Key))
                        {
                            switch (item.Key)
                            {
                                case "get_id_flg":      // 0 or 1
                                case "get_rssi_flg":    // 0 or 1
                                case "get_tid_flg":     // 0 or 1
                                    if (item.Value < 0 || item.Value > 1)
                                    {
                                        inventory_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        inventory_param_apply += item.Key + ",";
                                    }
                                    break;
 
                                case "stop_timer":      // 0 - 240 seconds
                                    if (item.Value < 0 || item.Value > 240)
                                    {
                                        inventory_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        inventory_param_apply += item.Key + ",";
                                    }
                                    break;
 
                                case "stop_counter":    // 0 - 250
                                    if (item.Value < 0 || item.Value > 250)
                                    {
                                        inventory_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        inventory_param_apply += item.Key + ",";
                                    }
                                    break;
                            }
                        }
                        Inventory_conf[item.Key] = item.Value;
                        set_counter++;
                    }
                    break;

                // -------------
                case "013start":
                    // Starting from any stopped state empties all buffers and counters first. A
                    // running reader is instead sent the stop frame and given a 500 ms busy-wait
                    // before the new start, and its buffers are kept.
                    if (ReaderStatus.Contains("stopped"))
                    {
                        TS_inventory_started = 0;
                        TS_inventory_stopped = 0;
                        count_total = 0;
                        Clear_TagList();
                    }
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        SerialSend(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                        wait_time = GetTickCount();
                        while (true)
                        {
                            if ((GetTickCount() - wait_time) >= 500)
                            {
                                break;
                            }
                        }
                    }


                    // Read type A0 asks for TID along with the EPC, which divide_data stores in
                    // TID; C0 asks for the EPC only. The second byte is get_rssi_flg, which
                    // controls whether each notification carries the four RSSI bytes.
                    if (Inventory_conf["get_tid_flg"] == 1)
                    {
                        //TIDを送信に含める。
                        tx_string = "A0 " + Inventory_conf["get_rssi_flg"].ToString("X2") + " 08 00 00 00 00";
                    }
                    else
                    {
                        //EPCとRSSIのみ送信に含める。
                        tx_string = "C0 " + Inventory_conf["get_rssi_flg"].ToString("X2") + " 08 00 00 00 00";
                    }


                    cmd_tx.Add(Generate_Tx_String("3A", tx_string));
                    break;

                case "016stop":
                    // Clears the four loop flags so any access task exits after its current pass,
                    // then queues the stop frame.
                    READ = 0;
                    WRITE = 0;
                    KILL = 0;
                    LOCK = 0;

                    //  Stops Inventory and Tag Access Commands
                    cmd_tx.Add(Generate_Tx_String("37", null));
                    break;

                // 1time
                case "017start_1time":
                    // A running access run is stopped first; an inventory already running is not
                    // stopped.
                    if (!ReaderStatus.Equals("stopped")&&(ReaderStatus.Equals("started_inventory")==false))
                    {
                        cmd_tx.Add(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                    }

                
                    TS_inventory_started = 0;
                    TS_inventory_stopped = 0;
                    count_total = 0;
                                   

                    Flg_overflow = 0;
                    Clear_TagList();

                    ReaderStatus = "started_inventory";
                    // Same start frame as 013start for EPC-only reads, except that the final byte
                    // is 01 instead of 00.
                    tx_string = "C0" + " " + Inventory_conf["get_rssi_flg"].ToString("X2") + " " + "08" + " " + "00" + " " + "00" + " " + "00" + " " + "01";
                    cmd_tx.Add(Generate_Tx_String("3A", tx_string));

                    // The start time is set here because Response_Inventory_Method's 017 case does
                    // not set it.
                    TS_inventory_started = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);

                    break;

                // Clear
                case "018clearlist":
                    Clear_TagList();
                    break;

                // Conf
                case "011getconfig":
                // 011getconfig needs no frames; the reply is built from Inventory_conf alone.
                default:
                    break;
            }

            foreach (string tx in cmd_tx)
            {
                SerialSend(tx);
            }

        }
        /// <summary>
        /// Builds the JSON reply for the inventory request just processed. Start and stop wait for
        /// a reply, getlist and 017 drain the notification buffer into numbered keys, and status
        /// reports timing and counters.
        /// </summary>
        public String Response_Inventory_Method(String Request)
        {
            String text = "";
            long wait_time;

            String response = "";

            String header = "";
            String footer_before = "";

            String each = "";


            UInt32 OperationalTime;
            long timestamp;
            DateTimeOffset timeUtcNow = DateTimeOffset.UtcNow;

            int get_id_flg = Inventory_conf["get_id_flg"];
            int get_rssi_flg = Inventory_conf["get_rssi_flg"];
            int get_tid_flg = Inventory_conf["get_tid_flg"];
            int stop_timer = Inventory_conf["stop_timer"];
            int stop_counter = Inventory_conf["stop_counter"];
            int cnt_N = 0;
            String[] sp_apply_param;
            int j;

            switch (Request)
            {
                // Conf
                case "011getconfig":

                    response = make_json_data("response", "0",
                                        "message", "inventory_getconfig_success",
                                        "get_id_flg", get_id_flg.ToString(),
                                        "get_rssi_flg", get_rssi_flg.ToString(),
                                        "get_tid_flg", get_tid_flg.ToString(),
                                        "stop_timer", stop_timer.ToString(),
                                        "stop_counter", stop_counter.ToString()
                                        );
                    break;

                case "012setconfig":

                    if (inventory_param_err.Length > 0)
                    {

                        // Drops the trailing comma of the error list; for example,
                        // "stop_timer,stop_counter," becomes "stop_timer,stop_counter".
                        inventory_param_err = inventory_param_err.Substring(0, inventory_param_err.Length - 1);
                        response = "{\r\n" +
                            "\"response\":\"0121\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + inventory_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        if (inventory_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0121\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (inventory_param_apply.Length > 0)
                            {
                                sp_apply_param = inventory_param_apply.Split(',');

                                for (j = 0; j < sp_apply_param.Length; j++)
                                {
                                    if (sp_apply_param[j] != "")
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + Inventory_conf[sp_apply_param[j]].ToString() + "\",\r\n";
                                    }
                                }
                                text = text.Remove(text.Length - 3);
                                response = "{\r\n" +
                                            "\"response\":\"0\",\r\n" +
                                            "\"message\":\"inventory_setconfig_success\",\r\n" +
                                            text + "\r\n" +
                                    "}";

                            }
                        }

                    }
                    // Clears any extra pairs so they do not appear in later replies.
                    Clear_New_Setting_Parameters();
                    inventory_param_apply = "";
                    inventory_param_err = "";

                    break;
                case "013start":
                    // Waits until the first reply arrives or ten seconds pass; either way the
                    // start is reported as successful.
                    wait_time = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - wait_time) > 10000)
                        {
                            break;
                        }
                        else
                        {
                            if (Response_Data.Count >= 1)
                            {
                                break;
                            }
                        }
                    }


                    // The start time and tag ids are reset only when coming from a stopped state.
                    // Restarting a running inventory keeps both.
                    if (ReaderStatus.Contains("stopped"))
                    {

                        TS_inventory_started = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                        Id_counter = 1;

                        text = "inventory_start_success";

                    }
                    else if (ReaderStatus.Equals("started_inventory"))
                    {

                        text = "inventory_start_success_already_started";

                    }
                    response = make_json_data("response", "0",
                                               "message", text);
                    // The status change takes lockObj, the same lock the receive loop holds while
                    // filing frames.
                    lock (lockObj)
                        ReaderStatus = "started_inventory";

                    Response_Data.Clear();
                    // Clears the end-of-run mark so 015status does not report an earlier run's
                    // completion.
                    Read_comp = 0;

                    break;

                case "014getlist":
                    lock (lockObj)
                    {
                        // Takes the count under lockObj. Notifications that arrive while the loop
                        // runs sit beyond cnt_N and survive the RemoveRange below.
                        cnt_N = Notification_Data.Count();
                        count_total = count_total + cnt_N;

                        header = "{\r\n" +
                                "\"response\":\"0\",\r\n";
                        header = header + "\"message\": \"inventory_getlist_success\",\r\n";
                        header = header + "\"status\" : \"" + ReaderStatus + "\",\r\n";
                        header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                        header = header + "\"overflow\":\"" + Flg_overflow.ToString() + "\",\r\n";
                        header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

                        if (cnt_N > 0)
                        {
                            TagData[] taginfo = new TagData[cnt_N];

                            for (int i = 0; i < cnt_N; i++)
                            {
                                taginfo[i] = new TagData(Notification_Data[i]);
                                taginfo[i].divide_data();
                                // Ids keep rising across getlist calls until a start from stopped
                                // or a reset sets them back to 1.
                                taginfo[i].id = Id_counter;
                                Id_counter++;
                            }

                            for (int i = 0; i < cnt_N; i++)
                            {
                                if (Inventory_conf["get_id_flg"] == 1)
                                {
                                    // Keys are numbered from 1 within each reply with three
                                    // digits, for example x001Epc and x002Epc, so a key does not
                                    // identify a tag across calls.
                                    each = each + "\"x" + (i + 1).ToString("D3") + "id\":\"" + taginfo[i].id.ToString() + "\",\r\n";
                                }
                                each = each + "\"x" + (i + 1).ToString("D3") + "Epc\":\"" + taginfo[i].EPC + "\",\r\n";
                                if (Inventory_conf["get_rssi_flg"] == 1)
                                {
                                    each = each + "\"x" + (i + 1).ToString("D3") + "Rssi\":\"" + taginfo[i].RSSI.ToString("F0") + "\",\r\n";
                                }
                                if (Inventory_conf["get_tid_flg"] == 1)
                                {
                                    each = each + "\"x" + (i + 1).ToString("D3") + "TID\":\"" + taginfo[i].TID + "\",\r\n";
                                }
                            
                            }
                            // Removes only the entries that were reported, leaving newer arrivals
                            // for the next getlist.
                            Notification_Data.RemoveRange(0, cnt_N);
                        }
                    }
                    timeUtcNow = DateTimeOffset.UtcNow;
                    // Ticks are 100 ns units, so dividing by 10 gives microseconds since
                    // 1970-01-01.
                    timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;
                    footer_before = footer_before + "\"utc_timestamp_now\":\"" + timestamp.ToString() + "\"\r\n";

                    footer_before += "}";
                    response = header + each + footer_before;
                    break;

                // Status
                case "015status":
                    // A completed run counts as stopped for this and later status reports.
                    if (Read_comp == 1)
                    {
                        ReaderStatus = "stopped";
                    }

                    // While running, readtime_sec is now minus the start; once stopped, it is the
                    // stop time minus the start. Both are unsigned whole seconds.
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        //TargetTime Calculate

                        OperationalTime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000)) - TS_inventory_started;

                    }
                    else
                    {
                        OperationalTime = TS_inventory_stopped - TS_inventory_started;
                    }

                    response = make_json_data("response", "0",
                                               "message", ReaderStatus,
                                               "readtime_sec", OperationalTime.ToString(),
                                               "count", Notification_Data.Count.ToString(),
                                               "count_total", count_total.ToString(),
                                               "overflow", Flg_overflow.ToString(),
                                               "error_count", err_count.ToString(),
                                               "last_error_code", last_err_code.ToString("X4"));
                    // Discards unrelated replies so the next request's wait starts empty.
                    Response_Data.Clear();
                    break;

                // Stop
                case "016stop":
                    // Waits up to ten seconds for a reply to the stop frame that
                    // Process_Inventory_Method sent.
                    wait_time = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - wait_time) > 10000)
                        {
                            break;
                        }
                        else
                        {
                            if (Response_Data.Count >= 1)
                            {
                                break;
                            }
                        }
                    }
                    if (ReaderStatus.Equals("stopped"))
                    {

                        text = "inventory_stop_success_already_stopped";

                    }
                    else
                    {

                        text = "inventory_stop_success";

                    }
                    response = make_json_data("response", "0",
                                               "message", text);

                    ReaderStatus = "stopped";

                    // The stop time is recorded after the wait, so readtime_sec includes that
                    // wait.
                    TS_inventory_stopped = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);

                    Response_Data.Clear();
                    break;

                // 1time
                case "017start_1time":
                    // Fixed one-second collection window for the single read before draining the
                    // buffer.
                    wait_time = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - wait_time) > 1000)
                        {
                            break;
                        }
                    }

                    lock (lockObj)
                    {
                        cnt_N = Notification_Data.Count();
                        count_total = count_total + cnt_N;

                        header = "{\r\n" +
                                "\"response\":\"0\",\r\n";
                        header = header + "\"message\": \"inventory_start_1time_success\",\r\n";
                        header = header + "\"status\" : \"" + ReaderStatus + "\",\r\n";
                        header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                        header = header + "\"overflow\":\"0\",\r\n";
                        header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

  

                        if (cnt_N > 0)
                        {
                            TagData[] taginfo = new TagData[cnt_N];

                            for (int i = 0; i < cnt_N; i++)
                            {
                                taginfo[i] = new TagData(Notification_Data[i]);
                                taginfo[i].divide_data();
                                taginfo[i].id = Id_counter;
                                Id_counter++;
                            }

                            for (int i = 0; i < cnt_N; i++)
                            {
                                if (Inventory_conf["get_id_flg"] == 1)
                                {
                                    // Unlike getlist, keys here use four digits, for example
                                    // x0001Epc, and TID is never included.
                                    each = each + "\"x" + (i + 1).ToString("D4") + "id\":\"" + taginfo[i].id.ToString() + "\",\r\n";
                                }
                                each = each + "\"x" + (i + 1).ToString("D4") + "Epc\":\"" + taginfo[i].EPC + "\",\r\n";
                                if (Inventory_conf["get_rssi_flg"] == 1)
                                {
                                    each = each + "\"x" + (i + 1).ToString("D4") + "Rssi\":\"" + taginfo[i].RSSI.ToString("F0") + "\",\r\n";
                                }
                            }
                            Notification_Data.RemoveRange(0, cnt_N);
                        }
                    }
                    each += "}";
                    // Removes the comma left before the closing brace by the last tag entry, or by
                    // the header when there are no tags.
                    response = (header + each).Replace(",\r\n}", "\r\n}");
                    break;

                case "018clearlist":
                    response = make_json_data("response", "0",
                                               "message", "inventory_clearlist_success");
                    break;

                default:
                    response = make_json_data("response", "9994",
                                               "message", "unknown_parameter");
                    break;
            }


            return (response);
        }

        //------
        public void Process_Module_Method(String Request, String Parameter)
        {
            // Handles module requests. Only 004reset and 098beep_buzzer act; the other codes fall
            // through with nothing sent. ProcessHttpApi runs this on a background task and calls
            // Response_Module_Method 250 ms later.
            List<string> cmd_tx = new List<string>();
            String parameter = "";
            String tx_string = "";
            String read_membank = "";
            /* Common */
            /* - Get Module Specific Info -----------------------------------------*/

            switch (Request)
            {
                // Conf
                default:
                    break;

                // Status
                case "003status":
                    break;

                // - Set Module Specific Info -----------------------------------------
                case "004reset":
                    // Sends code 08, restores defaults locally, then replays the default antenna
                    // settings through Process_Antenna_Method so the reader receives them too. The
                    // hand-off strings that replay fills are cleared afterwards, because no
                    // antenna response reads them.
                    cmd_tx.Add(Generate_Tx_String("08", null));
                    ResetParameters();
                    // The jump of 100 lets a client tell a reset apart from ordinary setting
                    // changes.
                    set_counter += 100;

                    foreach (string tx in cmd_tx)
                    {
                        SerialSend(tx);
                    }

                    // channelindex here is the stored table value. After a reset it is 0, which
                    // 006setconfig accepts and maps to 0 again.
                    parameter = "session=" + Antenna_conf["session"].ToString()
                              + "&population=" + Antenna_conf["population"].ToString()
                              + "&channelindex=" + Antenna_conf["channelindex"].ToString()
                              + "&modeindex=" + Antenna_conf["modeindex"].ToString()
                              + "&anticollision=" + Antenna_conf["anticollision"].ToString()
                              + "&min_q=" + Antenna_conf["min_q"].ToString()
                              + "&max_q=" + Antenna_conf["max_q"].ToString();
                    Process_Antenna_Method("006setconfig", parameter);

                    parameter = "powerlevel=" + Antenna_conf["powerlevel"].ToString()
                              + "&dwelltime=" + Antenna_conf["dwelltime"].ToString()
                              + "&idletime=" + Antenna_conf["idletime"].ToString();
                    // Sends power, dwell and idle times. Carrier-sense time is not in the list,
                    // but the timing frame uses its stored default.
                    Process_Antenna_Method("008setconfig", parameter);

                    antenna_param_apply = "";
                    antenna_param_err = "";
                    break;

                // - GPIO Commands -----------------------------------------
                case "061getgpi":
                    break;

                // - GPIO Commands -----------------------------------------
                case "062setgpo":

                    break;

                // - MDULE_TEST_Mode Commands -----------------------------------------
                case "098beep_buzzer":
                    if ((ReaderStatus.Contains("stopped") || (ReaderStatus.Equals("started_inventory")) || (ReaderStatus.Equals("started_access_read"))))
                    {
                        UInt32 remaining_time = 0;
                        // Seconds used so far in this run; the remaining time and count below stay
                        // 0 once a limit is reached or passed.
                        UInt32 runtime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000) - TS_inventory_started);
                        if (runtime <= Inventory_conf["stop_timer"])
                        {
                            remaining_time = (UInt32)Inventory_conf["stop_timer"] - runtime;
                        }

                        int remaining_count = 0;
                        if (count_total <= Inventory_conf["stop_counter"])
                        {
                            remaining_count = Inventory_conf["stop_counter"] - count_total;
                        }

                        // Stops the run, then writes text lines to the port directly and discards
                        // whatever the port has buffered with ReadExisting before restarting.
                        SerialSend(Generate_Tx_String("37", null));

                        SrlPrt.WriteLine("mainte");
                        SrlPrt.WriteLine("testbuzzer_on");
                        Thread.Sleep(50);
                        SrlPrt.WriteLine("testbuzzer_off");
                        Thread.Sleep(5);
                        SrlPrt.WriteLine("exit");
                        SrlPrt.ReadExisting();

                        if (ReaderStatus.Equals("started_inventory"))
                        {
                            // Restarts inventory with the remaining count and time as single
                            // bytes. For example, stop_timer 60 after 20 s leaves 40, sent as
                            // "28".
                            tx_string = "C0 " + Inventory_conf["get_rssi_flg"].ToString("X2") + " 08 " + remaining_count.ToString("X2") + " " + remaining_time.ToString("X2") + " 00 00";
                            cmd_tx.Add(Generate_Tx_String("3A", tx_string));
                        }
                        else if (ReaderStatus.Equals("started_access_read"))
                        {
                            // Maps memory bank to read type: 0 to 80, 1 to C0, 2 to A0, 3 to B0.
                            // These are the same types divide_data routes to RFU, EPC, TID and
                            // USER.
                            switch (Read_conf["r_memorybank"])
                            {
                                case 0:
                                    read_membank = "80 ";
                                    break;
                                case 1:
                                    read_membank = "C0 ";
                                    break;
                                case 2:
                                    read_membank = "A0 ";
                                    break;
                                case 3:
                                    read_membank = "B0 ";
                                    break;
                                default:
                                    read_membank = "C0 ";
                                    break;
                            }
                            tx_string = read_membank + Inventory_conf["get_rssi_flg"].ToString("X2") + " 0F " + remaining_count.ToString("X2") + " " + remaining_time.ToString("X2") + " 00 00";
                            cmd_tx.Add(Generate_Tx_String("3A", tx_string));
                        }

                        if (cmd_tx.Count > 0)
                        {
                            foreach (string tx in cmd_tx)
                            {
                                SerialSend(tx);
                            }
                        }


                    }
                    break;

                // - Serial Commands -------------------------------------
                case "099serial_close":

                    break;
            }
        }

        //------
        public String Response_Module_Method(String Request)
        {
            // Builds the module JSON reply. It reads SrlPrt before anything else, so InitHttpApi
            // must have created the port first.
            DateTimeOffset timeUtcNow = DateTimeOffset.UtcNow;
            long timestamp;
            String response = "";
            long curtime;
            String reader_name = "RWLU3000/RWLU3001";
            String version = g_VERSION;
            String serial_status = "";
            int min_powerlevel = 130;
            int max_powerlevel = 230;

            String serial_name = "";

            // Microseconds since 1970-01-01, as in the other timestamp fields.
            timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;


            DateTime dt_now = System.DateTime.Now;
            // Local clock time, formatted with underscores and hyphens only.
            String dt_now_str = dt_now.ToString("yyyy-MM-dd_HH-mm-ss");


            if (SrlPrt.IsOpen)
            {
                serial_status = "opened";
            }
            else
            {
                serial_status = "closed";
            }

            serial_name = SrlPrt.PortName;



            switch (Request)
            {
                // - Serial Commands --------------------------------
                case "099serial_close":
                    // Closing the port stops sends from then on, and the receive loop stops
                    // reading.
                    if (SrlPrt.IsOpen)
                    {
                        SrlPrt.Close();
                        response = "{\r\n" +
                            "\"response\":\"0\",\r\n" +
                            "\"message\":\"serial_close_success\"\r\n" +
                        "}";
                    }
                    else
                    {
                        response = "{\r\n" +
                            "\"response\":\"0\",\r\n" +
                            "\"message\":\"serial_close_already_closed\"\r\n" +
                        "}";
                    }

                    break;

                // - GPIO commands ---------------------------------------------
                case "061getgpi":
                    break;
                // - GPIO commands ---------------------------------------------
                case "062setgpo":
                    break;

                // - Module Specific Commands ---------------------------------
                case "003status":
                    response = make_json_data("response", "0",
                                                    "message", "module_status_success",
                                                    "model_name", reader_name,
                                                    "model_type", "specified_low_power_radio_station",
                                                    "software_version", version,
                                                    "serial_device", serial_name,
                                                    "serial_status", serial_status,
                                                    "inventory_status", ReaderStatus,
                                                    "utc_timestamp_now", timestamp.ToString(),
                                                    "jst_datetime_now", dt_now_str,
                                                    "max_port_num", "1",
                                                    "max_power_level", max_powerlevel.ToString(),
                                                    "min_power_level", min_powerlevel.ToString(),
                                                    "set_counter", set_counter.ToString()
                                                    );
                    break;

                case "004reset":
                    // Fixed one-second wait after the reset frame; any reply in that time counts
                    // as success.
                    curtime = GetTickCount();
                    while (true)
                    {
                        if ((GetTickCount() - curtime) >= 1000) break;
                    }
                    if (Response_Data.Count >= 1)
                    {
                        response = "{\r\n" +
                        "\"response\":\"0\",\r\n" +
                        "\"message\":\"module_reset_success\"\r\n" 
                        + "}";
                    }
                    else
                    {
                        response = "{\r\n" +
                        "\"response\":\"0042\",\r\n" +
                        "\"message\":\"module_reset_ERROR\"\r\n" +
                        "}";
                    }
                    break;

                case "098beep_buzzer":
                    response = "{\r\n" +
                    "\"response\":\"0\",\r\n" +
                    "\"message\":\"beep_buzzer_success\"\r\n" 
                    + "}";
                    break;

                default:
                    response = make_json_data("response", "9994",
                                               "message", "unknown_parameter");
                    break;
            }
            // Clears replies so the next request's wait starts empty.
            Response_Data.Clear();
            return (response);
        }

        //-Access method------------------------------------------------
        public String Process_Access_Method(String Category, String Request, String Parameter)
        {
            // Checks and stores access settings, starts or stops the access loops, and sends
            // queued frames 100 ms apart. It returns the literal "Process_Access_Method finished"
            // on normal completion and a JSON error otherwise. ProcessHttpApi compares against
            // that literal to decide whether to call Response_Access_Method.
            List<string> cmd_tx = new List<string>();
            Dictionary<string, long> field = new Dictionary<string, long>();
            string category = (Request.Length >= 2) ? Request.Substring(0, 2) : "";
            long wait_time = 0;
            string write_data = "";

            // The first two digits of the request must match the category: read 02, write 03, kill
            // 04, lock 05. For example, read with 032setconfig is rejected. ProcessHttpApi only
            // passes these four categories.
            switch (Category)
            {
                case "read":
                    if (category != "02")
                    {
                        return (make_json_data("response", "9991", "message", "invalid_request"));
                    }
                    break;
                case "write":
                    if (category != "03")
                    {
                        return (make_json_data("response", "9991", "message", "invalid_request"));
                    }
                    break;
                case "kill":
                    if (category != "04")
                    {
                        return (make_json_data("response", "9991", "message", "invalid_request"));
                    }
                    break;
                case "lock":
                    if (category != "05")
                    {
                        return (make_json_data("response", "9991", "message", "invalid_request"));
                    }
                    break;
            }

            if (Parameter != null)
            {
                foreach (string pair in Parameter.Split('&'))
                {
                    string[] parts = pair.Split('=');
                    // Any pair without '=' rejects the whole request before anything is stored.
                    if (parts.Length < 2)
                    {
                        return (make_json_data("response", "9991", "message", "invalid_request"));
                    }
                    // For w_writedata, the field holds the length of the hex text, not its value.
                    // The text waits in write_data until 032setconfig accepts a length of 3–128
                    // characters and copies it to w_writedata.
                    if (parts[0] == "w_writedata")
                    {
                        string str_wk = parts[1];
                        //validity check
                        //default range is 00~FF

                        for (int i = 0; i < str_wk.Length; i++)
                        {
                            if (!Uri.IsHexDigit(str_wk[i]))
                            {
                                return (make_json_data("response", "9991", "message", "invalid_request"));
                            }
                        }
                        write_data = parts[1];
                        field.Add(parts[0], write_data.Length);
                    }
                    else
                    {
                        switch (parts[0])
                        {
                            case "l_access_password":
                            case "w_access_password":
                            case "r_access_password":
                            case "k_kill_password":
                                try
                                {
                                    // Parsed as Int64 so any 32-bit password fits; text that does
                                    // not parse becomes -1 and fails the range check.
                                    field.Add(parts[0], Convert.ToInt64(parts[1]));
                                }
                                catch (Exception)
                                {
                                    field.Add(parts[0], -1);
                                }
                                break;
                            case "l_memory_kill":
                            case "l_memory_access":
                            case "l_memory_epc":
                            case "l_memory_tid":
                            case "l_memory_user":
                                string str_lock_cond = parts[1];
                                // Lock condition words map to 0–4; any other word becomes 99,
                                // which 052setconfig rejects.
                                switch (str_lock_cond)
                                {
                                    case "no_change":
                                        field.Add(parts[0], 0);
                                        break;
                                    case "unlock":
                                        field.Add(parts[0], 1);
                                        break;
                                    case "lock":
                                        field.Add(parts[0], 2);
                                        break;
                                    case "perma_unlock":
                                        field.Add(parts[0], 3);
                                        break;
                                    case "perma_lock":
                                        field.Add(parts[0], 4);
                                        break;
                                    default:
                                        field.Add(parts[0], 99);
                                        break;
                                }
                                break;
                            default:
                                // Splitting "a=b=c" gives three parts, so such a pair is rejected
                                // here rather than ignored.
                                if (parts.Length == 2)
                                {
                                    switch (parts[0])
                                    {
                                        case "r_memorybank":
                                        case "r_start_word":
                                        case "r_readlen_word":
                                        case "w_memorybank":
                                        case "w_start_word":
                                        case "w_writelen_word":
                                            try
                                            {
                                                field.Add(parts[0], Convert.ToInt64(parts[1]));
                                            }
                                            catch (Exception)
                                            {
                                                field.Add(parts[0], -1);
                                            }
                                            break;
                                        default:
                                            // Unrecognised names get 99; the setconfig cases skip
                                            // them or reject them as out of range.
                                            field.Add(parts[0], 99);
                                            break;
                                    }
                                }
                                else
                                {
                                    return (make_json_data("response", "9991", "message", "invalid_request"));
                                }
                                break;
                        }
                    }
                }
            }

            switch (Request)
            {
                // Read
                case "022setconfig":
                    // Each accepted or unchecked value is cast to UInt32 and stored. A rejected
                    // one is skipped by the continue, which applies to the foreach.
                    foreach (KeyValuePair<string, long> item in field)
                    {
                        if (Read_conf.ContainsKey(item.Key))
                        {
                            switch (item.Key)
                            {//addr: 0000-0064
                                case "r_memorybank":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 3)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "r_start_word":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 65535)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "r_readlen_word":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 250)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "r_access_password":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 4294967295)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                            }
                        }
                        // Values reaching this line are within 0–4294967295 when the key is known,
                        // so the cast keeps them exact.
                        Read_conf[item.Key] = (UInt32)item.Value;
                        set_counter++;
                    }
                    break;

               // Write
                case "032setconfig":
                    foreach (KeyValuePair<string, long> item in field)
                    {
                        if (Write_conf.ContainsKey(item.Key))
                        {
                            switch (item.Key)
                            {//addr: 0000-0064  
                                case "w_memorybank":
                                    if (item.Value < 0 || item.Value > 3)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "w_writelen_word":
                                    //default:1
                                    if (item.Value < 0 || item.Value > 32)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "w_start_word":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 65535)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "w_access_password":
                                    //default:0
                                    if (item.Value < 0 || item.Value > 4294967295)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                // Here Value is the length of the hex text, so a range of 3–128
                                // means 3 to 128 hex characters.
                                case "w_writedata":
                                    //default:0000
                                    if (item.Value < 3 || item.Value > 128)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                default:
                                    break;
                            }
                            // The text is adopted only after its length passed; a rejected length
                            // leaves the previous data.
                            if (item.Key == "w_writedata") { w_writedata = write_data; }
                        }
                        Write_conf[item.Key] = (UInt32)item.Value;
                        set_counter++;
                    }
                    break;

                // Kill
                case "042setconfig":
                    foreach (KeyValuePair<string, long> item in field)
                    {
                        if (Kill_conf.ContainsKey(item.Key))
                        {
                            switch (item.Key)
                            {//addr: 0000-0064  
                                case "k_kill_password":
                                    if (item.Value < 0 || item.Value > 4294967295)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;

                            }
                        }
                        Kill_conf[item.Key] = (UInt32)item.Value;
                        set_counter++;
                    }
                    break;


                // Lock
                //The kill password and access password cannot be locked and remain readable or writable.
                //If the memory bank is permalocked, then the lock bits for that bank cannot be changed.
                case "052setconfig":
                    //addr: 0000-0064  
                    foreach (KeyValuePair<string, long> item in field)
                    {
                        // Unknown names and out-of-range values are both recorded as errors here.
                        // This case never increments set_counter.
                        if (Lock_conf.ContainsKey(item.Key))
                        {
                            switch (item.Key)
                            {
                                case "l_memory_kill":
                                case "l_memory_access":
                                case "l_memory_epc":
                                case "l_memory_tid":
                                case "l_memory_user":
                                    if (item.Value < 0 || item.Value > 4)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                case "l_access_password":
                                    if (item.Value < 0 || item.Value > 4294967295)
                                    {
                                        access_param_err += item.Key + ",";
                                        continue;
                                    }
                                    else
                                    {
                                        access_param_apply += item.Key + ",";
                                    }
                                    break;
                                default:
                                    access_param_err += item.Key + ",";
                                    continue;
                            }
                        }
                        else
                        {
                            access_param_err += item.Key + ",";
                            continue;
                        }
                        Lock_conf[item.Key] = (UInt32)item.Value;
                    }
                    break;


                case "023start":
                    // A second start while the loop runs neither resets the run nor starts another
                    // task.
                    if (READ == 1)
                    {   //読み取りのループはもう動いている
                        break;
                    }
                    if (ReaderStatus.Contains("stopped"))
                    {
                        TS_inventory_started = 0;
                        TS_inventory_stopped = 0;
                        count_total = 0;
                        Clear_TagList();
                    }
                    // A run in progress is sent the stop frame, followed by a 500 ms busy-wait
                    // before the loop starts, so the reader is idle when the loop sends its first
                    // inventory.
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        SerialSend(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                        wait_time = GetTickCount();
                        while (true)
                        {
                            if ((GetTickCount() - wait_time) >= 500)
                            {
                                break;
                            }
                        }
                    }
                     
                    READ = 1;
                    // Runs on the thread pool until READ is cleared. Each pass refreshes
                    // TargetEPC_List with a short inventory, then sends one read per EPC, so a tag
                    // still in the field is read again every pass.
                    Task.Run(() =>
                    {
                        while (READ == 1)
                        {
                            Generate_EPC_List();
                            Generate_Read_Command();
                        }
                        return;
                    });

                    // Clears the end-of-run mark so status does not report stopped for the run
                    // just started.
                    Read_comp = 0;
                    break;


                case "033start":
                    if (WRITE == 1)
                    {   //書き込みのループはもう動いている
                        break;
                    }
                    if (ReaderStatus.Contains("stopped"))
                    {
                        TS_inventory_started = 0;
                        TS_inventory_stopped = 0;
                        count_total = 0;
                        Clear_TagList();
                    }
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        SerialSend(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                        wait_time = GetTickCount();
                        while (true)
                        {
                            if ((GetTickCount() - wait_time) >= 500)
                            {
                                break;
                            }
                        }
                    }

                    WRITE = 1;
                    // Same pattern as the read loop, using write frames and the WRITE flag.
                    Task.Run(() =>
                    {
                        while (WRITE == 1)
                        {
                            Generate_EPC_List();
                            Generate_Write_Command();
                        }
                        return;
                    });

                    break;

                case "043start":
                    if (KILL == 1)
                    {   //キルのループはもう動いている
                        break;
                    }
                    if (ReaderStatus.Contains("stopped"))
                    {
                        TS_inventory_started = 0;
                        TS_inventory_stopped = 0;
                        count_total = 0;
                        Clear_TagList();
                    }
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        SerialSend(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                        wait_time = GetTickCount();
                        while (true)
                        {
                            if ((GetTickCount() - wait_time) >= 500)
                            {
                                break;
                            }
                        }
                    }

                    KILL = 1;
                    // Same pattern as the read loop, using kill frames and the KILL flag.
                    Task.Run(() =>
                    {
                        while (KILL == 1)
                        {
                            Generate_EPC_List();
                            Generate_Kill_Command();
                        }
                        return;
                    });
                    break;

                case "053start":
                    if (LOCK == 1)
                    {   //ロックのループはもう動いている
                        break;
                    }
                    if (ReaderStatus.Contains("stopped"))
                    {
                        TS_inventory_started = 0;
                        TS_inventory_stopped = 0;
                        count_total = 0;
                        Clear_TagList();
                    }
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        SerialSend(Generate_Tx_String("37", null));
                        ReaderStatus = "stopped";
                        wait_time = GetTickCount();
                        while (true)
                        {
                            if ((GetTickCount() - wait_time) >= 500)
                            {
                                break;
                            }
                        }
                    }

                    LOCK = 1;
                    // Same pattern as the read loop, using lock frames and the LOCK flag.
                    Task.Run(() =>
                    {
                        while (LOCK == 1)
                        {
                            Generate_EPC_List();
                            Generate_Lock_Command();
                        }
                        return;
                    });
                    break;

                case "026stop":
                case "036stop":
                case "046stop":
                case "056stop":
                    // Every category's stop clears all four flags, so any running access loop
                    // exits after its current pass.
                    READ = 0;
                    WRITE = 0;
                    KILL = 0;
                    LOCK = 0;
                    cmd_tx.Add(Generate_Tx_String("37", null));
                    break;

                // Clear
                case "028clearlist":
                case "038clearlist":
                case "048clearlist":
                case "058clearlist":
                    Clear_TagList();
                    break;
            }

            // Each frame waits 100 ms here on top of the 100 ms SerialSend already sleeps.
            foreach (string tx in cmd_tx)
            {
                SerialSend(tx);
                Thread.Sleep(100);
            }

            return ("Process_Access_Method finished");

        }

        /// <summary>
        /// Builds the JSON reply for the access request just processed. Get requests echo the
        /// stored settings, set requests report errors or accepted values, start and stop set
        /// ReaderStatus and times, and getlist drains the result list for the category.
        /// </summary>
        public String Response_Access_Method(String Request)
        {
            UInt32 OperationalTime = 0;
            String response = "";

            String cat = (Request.Length >= 2) ? Request.Substring(0, 2) : "";
            String text = "";
            String lock_text = "";
            long wait_time = 0;
            String header = "";
            String footer_before = "";
            String each = "";
            long timestamp;
            DateTimeOffset timeUtcNow = DateTimeOffset.UtcNow;
            String[] sp_apply_param;
            int j;
            int cnt_N = 0;

            switch (Request)
            {
                // ReadConf
                case "021getconfig":
                    response = make_json_data("response", "0",
                                        "message", "access_read_getconfig_success",
                                        "r_memorybank", Read_conf["r_memorybank"].ToString(),
                                        "r_start_word", Read_conf["r_start_word"].ToString(),
                                        "r_readlen_word", Read_conf["r_readlen_word"].ToString(),
                                        "r_access_password", Read_conf["r_access_password"].ToString()
                                        );
                    break;

                // WriteConf
                case "031getconfig":
                    response = make_json_data("response", "0",
                                        "message", "access_write_getconfig_success",
                                        "w_memorybank", Write_conf["w_memorybank"].ToString(),
                                        "w_start_word", Write_conf["w_start_word"].ToString(),
                                        "w_writedata", w_writedata,
                                        "w_writelen_word", Write_conf["w_writelen_word"].ToString(),
                                        "w_access_password", Write_conf["w_access_password"].ToString()
                                        );
                    break;

                // KillConf
                case "041getconfig":
                    response = make_json_data("response", "0",
                                        "message", "access_kill_getconfig_success",
                                        "k_kill_password", Kill_conf["k_kill_password"].ToString()
                                        );
                    break;

                // LockConf
                case "051getconfig":
                    text = "";
                    int cnt = 0;
                    // Puts each lock entry into the g_NewSetting slots so make_json_data appends
                    // them after the fixed fields. Conditions are shown as words and the access
                    // password as a number. The l_lockdata slot stays empty and is skipped, and
                    // the slots are cleared straight after.
                    foreach (KeyValuePair<string, UInt32> item in Lock_conf)
                    {
                        if (item.Key.Equals("l_access_password") || item.Key.Equals("l_lockdata"))
                        { 
                            if (item.Key.Equals("l_access_password"))
                            { 
                                g_NewSetting_p_name[cnt] = item.Key;
                                g_NewSetting_p_value[cnt] = item.Value.ToString();
                            }
                        }
                        else
                        { 
                            switch (item.Value)
                            {
                               case 0:
                                    text = "no_change";
                                    break;
                                case 1:
                                    text = "unlock";
                                    break;
                                case 2:
                                    text = "lock";
                                    break;
                                case 3:
                                    text = "perma_unlock";
                                    break;
                                case 4:
                                    text = "perma_lock";
                                    break;
                            }
                            g_NewSetting_p_name[cnt] = item.Key;
                            g_NewSetting_p_value[cnt] = text;
                        }
                        cnt++;

                    }

                    response = make_json_data("response", "0",
                                        "message", "access_lock_getconfig_success");

                    Clear_New_Setting_Parameters();

                    break;

                // ReadConf
                case "022setconfig":
                    if (access_param_err.Length > 0)
                    {

                        // Drops the trailing comma from the list of failing names.
                        access_param_err = access_param_err.Substring(0, access_param_err.Length - 1);
                        response = "{\r\n" +
                            "\"response\":\"0221\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + access_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        if (access_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0221\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (access_param_apply.Length > 0)
                            {
                                sp_apply_param = access_param_apply.Split(',');

                                for (j = 0; j < sp_apply_param.Length; j++)
                                {
                                    if (sp_apply_param[j] != "")
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + Read_conf[sp_apply_param[j]].ToString() + "\",\r\n";
                                    }
                                }
                                text = text.Remove(text.Length - 3);
                                response = "{\r\n" +
                                            "\"response\":\"0\",\r\n" +
                                            "\"message\":\"access_read_setconfig_success\",\r\n" +
                                            text + "\r\n" +
                                    "}";

                            }
                        }

                    }
                    Clear_New_Setting_Parameters();
                    access_param_apply = "";
                    access_param_err = "";

                    break;

                // WriteConf
                case "032setconfig":
                    if (access_param_err.Length > 0)
                    {

                        access_param_err = access_param_err.Substring(0, access_param_err.Length - 1);
                        response = "{\r\n" +
                            "\"response\":\"0321\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + access_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        if (access_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0321\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (access_param_apply.Length > 0)
                            {
                                sp_apply_param = access_param_apply.Split(',');

                                for (j = 0; j < sp_apply_param.Length; j++)
                                {
                                    // w_writedata is reported from the stored text, since
                                    // Write_conf holds only its length.
                                    if (sp_apply_param[j] != "" && !sp_apply_param[j].Equals("w_writedata"))
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + Write_conf[sp_apply_param[j]].ToString() + "\",\r\n";
                                    }
                                    else if (sp_apply_param[j] != "" && sp_apply_param[j].Equals("w_writedata"))
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + w_writedata + "\",\r\n";
                                    }
                                }
                                text = text.Remove(text.Length - 3);
                                response = "{\r\n" +
                                            "\"response\":\"0\",\r\n" +
                                            "\"message\":\"access_write_setconfig_success\",\r\n" +
                                            text + "\r\n" +
                                    "}";

                            }
                        }

                    }
                    access_param_apply = "";
                    access_param_err = "";
                    break;

                // KillConf
                case "042setconfig":
                    if (access_param_err.Length > 0)
                    {

                        access_param_err = access_param_err.Substring(0, access_param_err.Length - 1);
                        response = "{\r\n" +
                            "\"response\":\"0421\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + access_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        if (access_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0421\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (access_param_apply.Length > 0)
                            {
                                sp_apply_param = access_param_apply.Split(',');

                                for (j = 0; j < sp_apply_param.Length; j++)
                                {
                                    if (sp_apply_param[j] != "")
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + Kill_conf[sp_apply_param[j]].ToString() + "\",\r\n";
                                    }
                                }
                                text = text.Remove(text.Length - 3);
                                response = "{\r\n" +
                                            "\"response\":\"0\",\r\n" +
                                            "\"message\":\"access_kill_setconfig_success\",\r\n" +
                                            text + "\r\n" +
                                    "}";

                            }
                        }

                    }
                    access_param_apply = "";
                    access_param_err = "";

                    break;

                // LockConf
                case "052setconfig":
                    lock_text = "";
                    if (access_param_err.Length > 0)
                    {

                        access_param_err = access_param_err.Substring(0, access_param_err.Length - 1);
                        response = "{\r\n" +
                            "\"response\":\"0521\",\r\n" +
                            "\"message\":\"invalid_parameter_ERROR_in_" + access_param_err + "\"\r\n" +
                            "}\r\n";
                    }
                    else
                    {

                        if (access_param_apply.Length == 0)
                        {

                            response = "{\r\n" +
                                "\"response\":\"0521\",\r\n" +
                                "\"message\":\"invalid_parameter_ERROR\"\r\n" +
                            "}\r\n";
                        }
                        else
                        {
                            if (access_param_apply.Length > 0)
                            {
                                sp_apply_param = access_param_apply.Split(',');

                                for (j = 0; j < sp_apply_param.Length; j++)
                                {
                                    // Lock conditions are reported as words; the access password
                                    // is reported as a number.
                                    if (sp_apply_param[j] != "l_access_password" && sp_apply_param[j] != "" )
                                    {
                                        switch (Lock_conf[sp_apply_param[j]])
                                        {
                                            case 0:
                                                lock_text = "no_change";
                                                break;
                                            case 1:
                                                lock_text = "unlock";
                                                break;
                                            case 2:
                                                lock_text = "lock";
                                                break;
                                            case 3:
                                                lock_text = "perma_unlock";
                                                break;
                                            case 4:
                                                lock_text = "perma_lock";
                                                break;
                                        }
                                        text += "\"" + sp_apply_param[j] + "\":\"" + lock_text + "\",\r\n";
                                    }
                                    else if (sp_apply_param[j] == "l_access_password")
                                    {
                                        text += "\"" + sp_apply_param[j] + "\":\"" + Lock_conf[sp_apply_param[j]].ToString() + "\",\r\n";
                                    }
                                }
                                text = text.Remove(text.Length - 3);
                                response = "{\r\n" +
                                            "\"response\":\"0\",\r\n" +
                                            "\"message\":\"access_lock_setconfig_success\",\r\n" +
                                            text + "\r\n" +
                                    "}";


                                //マスク設定
                                //int mask_shift [20-11]
                                int mask_shift = 0;
                                int action_shift = 0;
                                uint mask_bits = 0;
                                uint action_bits = 0;
                                uint to_lockdata;
                                to_lockdata = 0;
                                // Rebuilds l_lockdata from all five memory conditions, including
                                // ones set by earlier requests. Each adds two mask bits at bit 18,
                                // 16, 14, 12 or 10 and two action bits at bit 8, 6, 4, 2 or 0. For
                                // example, only l_memory_epc set to lock (2) gives (2 << 14) + (2
                                // << 4) = 0x8020.
                                Lock_conf["l_lockdata"] = 0;
                                foreach (KeyValuePair<string, uint> item in Lock_conf)
                                {
                                    switch (item.Key)
                                    {
                                        case "l_memory_kill":
                                            mask_shift = 18;
                                            action_shift = 8;
                                            break;
                                        case "l_memory_access":
                                            mask_shift = 16;
                                            action_shift = 6;
                                            break;
                                        case "l_memory_epc":
                                            mask_shift = 14;
                                            action_shift = 4;
                                            break;
                                        case "l_memory_tid":
                                            mask_shift = 12;
                                            action_shift = 2;
                                            break;
                                        case "l_memory_user":
                                            mask_shift = 10;
                                            action_shift = 0;
                                            break;
                                        default:
                                            continue;//l_access_password と l_lockdata は条件ではない
                                    }

                                    // unlock gives mask 2 and action 0, lock mask 2 and action 2,
                                    // perma_unlock mask 1 and action 0, perma_lock mask 1 and
                                    // action 1. no_change contributes nothing.
                                    switch (item.Value)
                                    {
                                        case 0: //no_change
                                            mask_bits = 0;
                                            action_bits = 0;
                                            break;
                                        case 1: //unlock
                                            mask_bits = 2;
                                            action_bits = 0;
                                            break;
                                        case 2: //lock
                                            mask_bits = 2;
                                            action_bits = 2;
                                            break;
                                        case 3: //perma_unlock
                                            mask_bits = 1;
                                            action_bits = 0;
                                            break;
                                        case 4: //perma_lock
                                            mask_bits = 1;
                                            action_bits = 1;
                                            break;

                                        default: //no_change
                                            mask_bits = 0;
                                            action_bits = 0;
                                            break;
                                    }

                                    to_lockdata = to_lockdata + (mask_bits << mask_shift) + (action_bits << action_shift);
                                }
                                // Stored here so Generate_Lock_Command can send it with no further
                                // packing.
                                Lock_conf["l_lockdata"] = to_lockdata;
                            }
                        }

                    }
                    access_param_apply = "";
                    access_param_err = "";
                    break;


                // Read
                case "023start":
                    // Fixed one-second wait before reporting, while the read task started in
                    // Process_Access_Method runs its first inventory.
                    wait_time = GetTickCount();
                    while (true) if ((GetTickCount() - wait_time) >= 1000) break;
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_read_start_success";
                    }
                    else if (ReaderStatus.Equals("started_access_read"))
                    {
                        text = "access_read_start_success_already_started";
                    }
                    response = make_json_data("response", "0", "message", text);

                    // Status changes take lockObj, matching the inventory start path.
                    lock (lockObj)
                        ReaderStatus = "started_access_read";

                    //TargetTime Calculate

                    TS_inventory_started = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    
                    break;

                // Write
                case "033start":
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_write_start_success";
                    }
                    else if (ReaderStatus.Equals("started_access_write"))
                    {
                        text = "access_write_start_success_already_started";
                    }
                    response = make_json_data("response", "0", "message", text);
                    lock (lockObj)
                        ReaderStatus = "started_access_write";

                    TS_inventory_started = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Kill
                case "043start":
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_kill_start_success";
                    }
                    else if (ReaderStatus.Equals("started_access_kill"))
                    {
                        text = "access_kill_start_success_already_started";
                    }
                    response = make_json_data("response", "0", "message", text);
                    lock (lockObj)
                        ReaderStatus = "started_access_kill";

                    TS_inventory_started = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Lock
                case "053start":
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_lock_start_success";
                    }
                    else if (ReaderStatus.Equals("started_access_lock"))
                    {
                        text = "access_lock_start_success_already_started";
                    }
                    response = make_json_data("response", "0", "message", text);
                    lock (lockObj)
                        ReaderStatus = "started_access_lock";

                    TS_inventory_started = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;


                // Read
                case "024getlist":
                    // Each entry is "EPC,result". The part after the comma goes out as AccessData,
                    // for example READ_SUCCESS_ followed by the data, or READ_ERROR followed by
                    // the mapped error text.
                    cnt_N = r_Response_Data.Count();

                    count_total = count_total + cnt_N;

                    header = "{\r\n" +
                            "\"response\":\"0\",\r\n";
                    header = header + "\"message\": \"access_read_getlist_success\",\r\n";
                    header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                    header = header + "\"overflow\":\"" + Flg_overflow.ToString() + "\",\r\n";
                    header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

                    if (cnt_N > 0)
                    {

                        for (int i = 0; i < cnt_N; i++)
                        {
                            sp_apply_param = r_Response_Data[i].Split(',');
                            if (Inventory_conf["get_id_flg"] == 1)
                            {
                                // Ids come from the same counter as inventory lists, so they keep
                                // rising across both.
                                each = each + "\"x" + (i + 1).ToString("D3") + "id\":\"" + Id_counter + "\",\r\n";
                                Id_counter++;
                            }
                            each = each + "\"x" + (i + 1).ToString("D3") + "Epc\":\"" + sp_apply_param[0] + "\",\r\n";
                            each = each + "\"x" + (i + 1).ToString("D3") + "AccessData\":\"" + sp_apply_param[1] + "\",\r\n";
                        }
                        // Clears only the reported entries; results added by the loop meanwhile
                        // stay for the next call.
                        r_Response_Data.RemoveRange(0, cnt_N);
                    }
                    timeUtcNow = DateTimeOffset.UtcNow;
                    timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;
                    footer_before = footer_before + "\"utc_timestamp_now\":\"" + timestamp.ToString() + "\"\r\n";
                    footer_before += "}";
                    response = header + each + footer_before;
                    break;

                // Write
                case "034getlist":
                    cnt_N = w_Response_Data.Count();

                    count_total = count_total + cnt_N;

                    header = "{\r\n" +
                            "\"response\":\"0\",\r\n";
                    header = header + "\"message\": \"access_write_getlist_success\",\r\n";
                    header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                    header = header + "\"overflow\":\"" + Flg_overflow.ToString() + "\",\r\n";
                    header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

                    if (cnt_N > 0)
                    {

                        for (int i = 0; i < cnt_N; i++)
                        {
                            sp_apply_param = w_Response_Data[i].Split(',');
                            if (Inventory_conf["get_id_flg"] == 1)
                            {
                                each = each + "\"x" + (i + 1).ToString("D3") + "id\":\"" + Id_counter + "\",\r\n";
                                Id_counter++;
                            }
                            each = each + "\"x" + (i + 1).ToString("D3") + "Epc\":\"" + sp_apply_param[0] + "\",\r\n";
                            each = each + "\"x" + (i + 1).ToString("D3") + "AccessData\":\"" + sp_apply_param[1] + "\",\r\n";
                        }
                        w_Response_Data.RemoveRange(0, cnt_N);
                    }
                    timeUtcNow = DateTimeOffset.UtcNow;
                    timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;
                    footer_before = footer_before + "\"utc_timestamp_now\":\"" + timestamp.ToString() + "\"\r\n";
                    footer_before += "}";
                    response = header + each + footer_before;
                    break;

                // Kill
                case "044getlist":
                    cnt_N = k_Response_Data.Count();

                    count_total = count_total + cnt_N;

                    header = "{\r\n" +
                            "\"response\":\"0\",\r\n";
                    header = header + "\"message\": \"access_kill_getlist_success\",\r\n";
                    header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                    header = header + "\"overflow\":\"" + Flg_overflow.ToString() + "\",\r\n";
                    header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

                    if (cnt_N > 0)
                    {

                        for (int i = 0; i < cnt_N; i++)
                        {
                            sp_apply_param = k_Response_Data[i].Split(',');
                            if (Inventory_conf["get_id_flg"] == 1)
                            {
                                each = each + "\"x" + (i + 1).ToString("D3") + "id\":\"" + Id_counter + "\",\r\n";
                                Id_counter++;
                            }
                            each = each + "\"x" + (i + 1).ToString("D3") + "Epc\":\"" + sp_apply_param[0] + "\",\r\n";
                            each = each + "\"x" + (i + 1).ToString("D3") + "AccessData\":\"" + sp_apply_param[1] + "\",\r\n";
                        }
                        k_Response_Data.RemoveRange(0, cnt_N);
                    }
                    timeUtcNow = DateTimeOffset.UtcNow;
                    timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;
                    footer_before = footer_before + "\"utc_timestamp_now\":\"" + timestamp.ToString() + "\"\r\n";
                    footer_before += "}";
                    response = header + each + footer_before;
                    break;

                // Lock
                case "054getlist":
                    cnt_N = l_Response_Data.Count();

                    count_total = count_total + cnt_N;

                    header = "{\r\n" +
                            "\"response\":\"0\",\r\n";
                    header = header + "\"message\": \"access_lock_getlist_success\",\r\n";
                    header = header + "\"count\":\"" + cnt_N.ToString() + "\",\r\n";
                    header = header + "\"overflow\":\"" + Flg_overflow.ToString() + "\",\r\n";
                    header = header + "\"set_counter\":\"" + set_counter.ToString() + "\",\r\n";

                    if (cnt_N > 0)
                    {

                        for (int i = 0; i < cnt_N; i++)
                        {
                            sp_apply_param = l_Response_Data[i].Split(',');
                            if (Inventory_conf["get_id_flg"] == 1)
                            {
                                each = each + "\"x" + (i + 1).ToString("D3") + "id\":\"" + Id_counter + "\",\r\n";
                                Id_counter++;
                            }
                            each = each + "\"x" + (i + 1).ToString("D3") + "Epc\":\"" + sp_apply_param[0] + "\",\r\n";
                            each = each + "\"x" + (i + 1).ToString("D3") + "AccessData\":\"" + sp_apply_param[1] + "\",\r\n";
                        }
                        l_Response_Data.RemoveRange(0, cnt_N);
                    }
                    timeUtcNow = DateTimeOffset.UtcNow;
                    timestamp = (timeUtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10;
                    footer_before = footer_before + "\"utc_timestamp_now\":\"" + timestamp.ToString() + "\"\r\n";
                    footer_before += "}";
                    response = header + each + footer_before;
                    break;

                // Read
                case "025status":
                    // Same time rule as inventory status: now minus start while running, stop
                    // minus start once stopped.
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        //TargetTime Calculate

                        OperationalTime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000)) - TS_inventory_started;
                    }
                    else
                    {
                        OperationalTime = TS_inventory_stopped - TS_inventory_started;
                    }


                    response = make_json_data("response", "0",
                                               "message", ReaderStatus,
                                               "readtime_sec", OperationalTime.ToString(),
                                               "count", r_Response_Data.Count.ToString(),
                                               "count_total", count_total.ToString(),
                                               "overflow", Flg_overflow.ToString(),
                                               "error_count", err_count.ToString(),
                                               "last_error_code", last_err_code.ToString("X4"));
                    break;

                // Write
                case "035status":
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        //TargetTime Calculate


                        OperationalTime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000)) - TS_inventory_started;
                    }
                    else
                    {
                        OperationalTime = TS_inventory_stopped - TS_inventory_started;
                    }


                    response = make_json_data("response", "0",
                                               "message", ReaderStatus,
                                               "readtime_sec", OperationalTime.ToString(),
                                               "count", w_Response_Data.Count.ToString(),
                                               "count_total", count_total.ToString(),
                                               "overflow", Flg_overflow.ToString(),
                                               "error_count", err_count.ToString(),
                                               "last_error_code", last_err_code.ToString("X4"));
                    break;

                // Kill
                case "045status":
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        OperationalTime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000)) - TS_inventory_started;
                    }
                    else
                    {
                        OperationalTime = TS_inventory_stopped - TS_inventory_started;
                    }


                    response = make_json_data("response", "0",
                                               "message", ReaderStatus,
                                               "readtime_sec", OperationalTime.ToString(),
                                               "count", k_Response_Data.Count.ToString(),
                                               "count_total", count_total.ToString(),
                                               "overflow", Flg_overflow.ToString(),
                                               "error_count", err_count.ToString(),
                                               "last_error_code", last_err_code.ToString("X4"));
                    break;

                // Lock
                case "055status":
                    if (!ReaderStatus.Contains("stopped"))
                    {
                        OperationalTime = ((UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000)) - TS_inventory_started;
                    }
                    else
                    {
                        OperationalTime = TS_inventory_stopped - TS_inventory_started;
                    }


                    response = make_json_data("response", "0",
                                               "message", ReaderStatus,
                                               "readtime_sec", OperationalTime.ToString(),
                                               "count", l_Response_Data.Count.ToString(),
                                               "count_total", count_total.ToString(),
                                               "overflow", Flg_overflow.ToString(),
                                               "error_count", err_count.ToString(),
                                               "last_error_code", last_err_code.ToString("X4"));
                    break;

                // Read
                case "026stop":
                    text = "";
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_read_stop_success_already_stopped";
                    }
                    else
                    {
                        text = "access_read_stop_success";
                    }
                    response = make_json_data("response", "0",
                                               "message", text);

                    // Status and stop time are set here; the loop flags were already cleared by
                    // Process_Access_Method.
                    ReaderStatus = "stopped";
                    TS_inventory_stopped = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Write
                case "036stop":
                    text = "";
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_write_stop_success_already_stopped";
                    }
                    else
                    {
                        text = "access_write_stop_success";
                    }
                    response = make_json_data("response", "0",
                                               "message", text);

                    ReaderStatus = "stopped";
                    TS_inventory_stopped = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Kill
                case "046stop":
                    text = "";
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_kill_stop_success_already_stopped";
                    }
                    else
                    {
                        text = "access_kill_stop_success";
                    }
                    response = make_json_data("response", "0",
                                               "message", text);

                    ReaderStatus = "stopped";
                    TS_inventory_stopped = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Lock
                case "056stop":
                    text = "";
                    if (ReaderStatus.Contains("stopped"))
                    {
                        text = "access_lock_stop_success_already_stopped";
                    }
                    else
                    {
                        text = "access_lock_stop_success";
                    }
                    response = make_json_data("response", "0",
                                               "message", text);

                    ReaderStatus = "stopped";
                    TS_inventory_stopped = (uint)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                    break;

                // Read
                case "028clearlist":
                    // The lists were already cleared by Clear_TagList in Process_Access_Method;
                    // this only reports success.
                    response = make_json_data("response", "0", "message", "access_read_clearlist_success");
                    break;

                // Write
                case "038clearlist":
                    response = make_json_data("response", "0", "message", "access_write_clearlist_success");
                    break;

                // Kill
                case "048clearlist":
                    response = make_json_data("response", "0", "message", "access_kill_clearlist_success");
                    break;

                // Lock
                case "058clearlist":
                    response = make_json_data("response", "0", "message", "access_lock_clearlist_success");
                    break;

                // Conf
                default:
                    // Any other request code is treated as invalid.
                    response = make_json_data("response", "9991", "message", "invalid_request");
                    break;
            }

            return (response);
        }

        /// <summary>
        /// Runs one short EPC-only inventory and collects the distinct EPCs into TargetEPC_List. It
        /// empties the notification and reply buffers before and after, so it also discards tags
        /// meant for a running getlist. It blocks for at least about 1.3 s and at most about 4 s.
        /// </summary>
        public static void Generate_EPC_List()
        {
            Notification_Data.Clear();
            TargetEPC_List.Clear();
            Read_comp = 0;

            // RSSI flag 00 means the notifications carry no RSSI bytes, which the EPC length
            // formula below relies on.
            String tx_string = "C0" + " " + "00" + " " + "08" + " " + "00" + " " + "00" + " " + "00" + " " + "0A";
            SerialSend(Generate_Tx_String("3A", tx_string));

            long wait = GetTickCount();
            long started = wait;
            while (true)
            {
                // Polls every 300 ms; it stops once the end-of-run notification set Read_comp or
                // three seconds have passed since sending.
                if ((GetTickCount() - wait) >= 300)
                {
                    if (Read_comp == 1 || (GetTickCount() - started) >= 3000)
                    {   //終わりの通知が届かなくても3秒で打ち切る
                        Read_comp = 0;
                        break;
                    }
                    wait = GetTickCount();
                }
            }

            foreach (String line in Notification_Data)
            {
                if (line.Length < 10)
                {
                    continue;
                }
                // Characters 8–9 hold the low length byte. Subtracting the five fixed payload
                // bytes and doubling gives the EPC length in hex characters; for example, 0x11
                // gives (17 − 5) × 2 = 24.
                int temp = Convert.ToInt32(line.Substring(8, 2), 16);
                int epc_chars = (temp - 5) * 2;
                // Skips frames whose length is too small or which are shorter than the EPC they
                // claim.
                if (epc_chars < 0 || 20 + epc_chars > line.Length)
                {
                    continue;
                }
                String rx_epc = line.Substring(20, epc_chars);
                // A tag seen several times in the round is sent its access command only once per
                // pass.
                if (!TargetEPC_List.Contains(rx_epc))
                {
                    TargetEPC_List.Add(rx_epc);
                }
            }
            Notification_Data.Clear();
            Response_Data.Clear();

            // One-second pause so late replies to the inventory are not taken as replies to the
            // first access frame.
            long tick = GetTickCount();
            while (true)
            {
                if ((GetTickCount() - tick) > 1000) break;
            }

        }

        /// <summary>
        /// Sends one lock frame (code 82) per EPC in TargetEPC_List with the access password and
        /// packed l_lockdata, waits up to a second for each reply, and records LOCK_SUCCESS or
        /// LOCK_ERROR with a mapped text in l_Response_Data. A tag with no reply gets no entry.
        /// </summary>
        public static void Generate_Lock_Command()
        {
            String tx_data = "";
            String lockdata = "";
            Int32 wordlen = 0;
            String error_text = "";
            Int32 error_code = 0;
            UInt32 accessPassword = Lock_conf["l_access_password"];
            String acc_pwd = accessPassword.ToString("X8");
            // Password as four spaced bytes; for example, 12345678 becomes "12 34 56 78".
            for (Int32 count = 2; count < acc_pwd.Length; acc_pwd = acc_pwd.Insert(count, " "), count += 3) ;

            lockdata = Lock_conf["l_lockdata"].ToString("X6");
            // Starting at 0 puts a space before every byte; for example, 008020 becomes " 00 80
            // 20". That leading space separates lockdata from the EPC in tx_data.
            for (Int32 count = 0; count < lockdata.Length; lockdata = lockdata.Insert(count, " "), count += 3) ;

            foreach (String data in TargetEPC_List)
            {
                // Byte count of the EPC (two hex characters per byte), sent as two bytes; for
                // example, a 24-character EPC gives "00 0C".
                wordlen = data.Length / 2;

                String epc = data;
                for (Int32 count = 2; count < epc.Length; epc = epc.Insert(count, " "), count += 3) ;

                // Payload: password, EPC byte count, EPC bytes, then the three lockdata bytes.
                tx_data = acc_pwd + " " + wordlen.ToString("X4").Insert(2, " ") + " " + epc + lockdata;
                SerialSend(Generate_Tx_String("82", tx_data));


                long wait = GetTickCount();
                while (Response_Data.Count < 1 && (GetTickCount() - wait) < 1000)
                {   //応答がなければ1秒で次のタグへ
                    Thread.Sleep(50);
                }
                if (Response_Data.Count >= 1)
                {
                    // A success reply is the complete one-byte 00 reply to code 82.
                    if (Response_Data[0].Contains("BB01820001007E"))
                    {
                        l_Response_Data.Add(data + "," + "LOCK_SUCCESS");
                    }
                    else if (Response_Data[0].Contains("BB01FF0003"))
                    {
                        try
                        {
                            // The error code is the third payload byte; a bad value falls into the
                            // default case through 255.
                            error_code = Convert.ToInt16(Response_Data[0].Substring(14, 2), 16);
                        }
                        catch
                        {
                            error_code = 255;
                        }

                        switch (error_code)
                        {
                            case 0x03:
                                error_text = "" +
                                "_0103_Specified_memory_location_does_not_exist_of_the_PC_value_is_not_supported_by_the_tag";
                                last_err_code = 0x0103;
                                break;
                            case 0x04:
                                error_text = "" +
                                "_0104_Specified_memory_location_is_locked_and_or_parmalocked_and_is_not_writable";
                                last_err_code = 0x0104;
                                break;
                            case 0x0b:
                                error_text = "" +
                                "_010b_Tag_has_insufficient_power_to_perform_the_memory_write";
                                last_err_code = 0x010b;
                                break;

                            case 0x80:
                                error_text = "" +
                                "_0003_No_tag_reply";
                                last_err_code = 0x0003;
                                break;
                            case 0x81:
                                error_text = "" +
                                "_0006_Tag_lost";
                                last_err_code = 0x0006;
                                break;
                            case 0x82:
                                error_text = "" +
                                "_0004_Invalid_password";
                                last_err_code = 0x0004;
                                break;

                            default:
                                error_text = "" +
                                "_0100_General_error_catch-all_for_errors_not_covered_by_codes";
                                last_err_code = 0x0100;
                                break;
                        }
                        l_Response_Data.Add(data + "," + "LOCK_ERROR" + error_text);
                    }
                    // Cleared only when a reply arrived. Any reply is consumed, even one that
                    // matched neither pattern.
                    Response_Data.Clear();
                }
            }
        }

        /// <summary>
        /// Sends one kill frame (code 65) per EPC with the kill password, waits up to a second for
        /// each reply, and records KILL_SUCCESS or KILL_ERROR with a mapped text in
        /// k_Response_Data. Error replies also update err_count and last_err_code.
        /// </summary>
        public static void Generate_Kill_Command()
        {
            String tx_data;

            //killdata
            UInt32 killPassword = Kill_conf["k_kill_password"];
            String kill_pwd = killPassword.ToString("X8");
            for (Int32 count = 2; count < kill_pwd.Length; kill_pwd = kill_pwd.Insert(count, " "), count += 3) ;

            Int32 wordlen = 0;
            Int32 error_code;
            String error_text;

            foreach (String data in TargetEPC_List)
            {
                wordlen = data.Length / 2;
                String epc = data;
                for (Int32 count = 2; count < epc.Length; epc = epc.Insert(count, " "), count += 3)
                        ;
                // Payload: kill password, EPC byte count as two bytes, then the spaced EPC bytes.
                tx_data = kill_pwd + " " + wordlen.ToString("X4").Insert(2, " ") + " " + epc;
                SerialSend(Generate_Tx_String("65", tx_data));

                long wait = GetTickCount();
                while (Response_Data.Count < 1 && (GetTickCount() - wait) < 1000)
                {   //応答がなければ1秒で次のタグへ
                    Thread.Sleep(50);
                }

                // A success reply is the complete one-byte 00 reply to code 65.
                if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB01650001007E"))
                {
                    k_Response_Data.Add(data + "," + "KILL_SUCCESS");
                }
                else if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB01FF0003"))
                {
                    try
                    {
                        error_code = Convert.ToInt16(Response_Data[0].Substring(14, 2), 16);
                    }
                    catch
                    {
                        error_code = 255;
                    }

                    switch (error_code)
                    {
                        case 0x03:
                            error_text = "" +
                            "_0103_Specified_memory_location_does_not_exist_of_the_PC_value_is_not_supported_by_the_tag";
                            last_err_code = 0x0103;
                            break;
                        case 0x04:
                            error_text = "" +
                            "_0104_Specified_memory_location_is_locked_and_or_parmalocked_and_is_not_writable";
                            last_err_code = 0x0104;
                            break;
                        case 0x0b:
                            error_text = "" +
                            "_010b_Tag_has_insufficient_power_to_perform_the_memory_write";
                            last_err_code = 0x010b;
                            break;
                        case 0x80:
                            error_text = "" +
                            "_0003_No_tag_reply";
                            last_err_code = 0x0003;
                            break;
                        case 0x81:
                            error_text = "" +
                            "_0006_Tag_lost";
                            last_err_code = 0x0006;
                            break;
                        case 0x82:
                            error_text = "" +
                            "_0004_Invalid_password";
                            last_err_code = 0x0004;
                            break;

                        default:
                            error_text = "" +
                            "_0100_General_error_catch-all_for_errors_not_covered_by_codes";
                            last_err_code = 0x0100;
                            break;
                    }
                    k_Response_Data.Add(data + "," + "KILL_ERROR" + error_text);
                    err_count++;
                }

                // Cleared after every tag whether or not a reply came, so a late reply for this
                // tag is not taken as the next tag's.
                Response_Data.Clear();
            }

            // Half-second busy pause at the end of each pass, before the loop runs the next
            // inventory.
            long tick = GetTickCount();
            do
            {

            } while ((GetTickCount() - tick) <= 500);
        }


        // ReadCommand
        public static void Generate_Read_Command()
        {
            // Sends one read frame (code 29) per EPC using the Read_conf bank, start word and word
            // count, waits up to a second for each reply, and records READ_SUCCESS_ plus the data,
            // or READ_ERROR plus a mapped text, in r_Response_Data.
            String send;
            String readdata;
            String membank;
            String startaddr;
            String numofwords;
            //password
            UInt32 r_accessPassword = Read_conf["r_access_password"];
            String acc_pwd = r_accessPassword.ToString("X8");

            int error_code;
            String error_text;

            // Memory bank as one byte; start word and word count as two spaced bytes each, for
            // example 2 becomes "00 02".
            membank = Read_conf["r_memorybank"].ToString("X2");
            startaddr = Read_conf["r_start_word"].ToString("X4").Insert(2, " ");
            numofwords = Read_conf["r_readlen_word"].ToString("X4").Insert(2, " ");

            //Password
            for (Int32 count = 2; count < acc_pwd.Length; acc_pwd = acc_pwd.Insert(count, " "), count += 3) ;

            foreach (String data in TargetEPC_List)
            {
                String epc = data;
                // EPC length in bytes as two spaced bytes, computed before spaces are inserted
                // into the EPC.
                String wordlen = (epc.Length / 2).ToString("X4").Insert(2, " ");
                for (Int32 count = 2; count < epc.Length; epc = epc.Insert(count, " "), count += 3) ;

                //共通
                send = acc_pwd + " " + wordlen + " " + epc + " " + membank + " " + startaddr + " " + numofwords;
                // Payload order: password, EPC length, EPC, bank, start word, word count.
                SerialSend(Generate_Tx_String("29", send));
                long wait = GetTickCount();
                while (Response_Data.Count < 1 && (GetTickCount() - wait) < 1000)
                {   //応答がなければ1秒で次のタグへ
                    Thread.Sleep(50);
                }
                if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB0129"))
                {
                    // Strips the 10-character header and the 6-character 7E-and-CRC trailer,
                    // leaving only the payload; for example, a 28-character reply yields 12
                    // characters of data.
                    readdata = Response_Data[0].Substring(10, Response_Data[0].Length - 16);
                    r_Response_Data.Add(data + "," + "READ_SUCCESS_" + readdata);
                }
                else if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB01FF0003"))
                {
                  
                    try
                    {
                        error_code = Convert.ToInt16(Response_Data[0].Substring(14, 2), 16);
                    }
                    catch
                    {
                        error_code = 255;
                    }

                    switch (error_code)
                    {
                        case 0x03:
                            error_text = "" +
                            "_0103_Specified_memory_location_does_not_exist_of_the_PC_value_is_not_supported_by_the_tag";
                            last_err_code = 0x0103;
                            break;
                        case 0x04:
                            error_text = "" +
                            "_0104_Specified_memory_location_is_locked_and_or_parmalocked_and_is_not_writable";
                            last_err_code = 0x0104;
                            break;
                        case 0x0b:
                            error_text = "" +
                            "_010b_Tag_has_insufficient_power_to_perform_the_memory_write";
                            last_err_code = 0x010b;
                            break;

                        case 0x80:
                            error_text = "" +
                            "_0003_No_tag_reply";
                            last_err_code = 0x0003;
                            break;
                        case 0x81:
                            error_text = "" +
                            "_0006_Tag_lost";
                            last_err_code = 0x0006;
                            break;
                        case 0x82:
                            error_text = "" +
                            "_0004_Invalid_password";
                            last_err_code = 0x0004;
                            break;

                        default:
                            error_text = "" +
                            "_0100_General_error_catch-all_for_errors_not_covered_by_codes";
                            last_err_code = 0x0100;
                            break;
                    }
                    r_Response_Data.Add(data + "," + "READ_ERROR" + error_text);
                    err_count++;
                }
                Response_Data.Clear();
            }
        }

        //WriteCommand
        public static void Generate_Write_Command()
        {
            // Sends one write frame (code 46) per EPC with the Write_conf bank, start word, word
            // count and the stored w_writedata bytes, waits up to a second for each reply, and
            // records WRITE_SUCCESS or WRITE_ERROR plus a mapped text in w_Response_Data.
            String send;

            UInt32 w_accessPassword = Write_conf["w_access_password"];
            String acc_pwd = w_accessPassword.ToString("X8");

            // Read once per pass, so a new 032setconfig takes effect from the next pass.
            String writedata = w_writedata;

            Int32 error_code;
            String error_text = "";

            String membank;
            String startaddr;
            String numofwords;

            // Splits the data into spaced bytes, so "12345678" becomes "12 34 56 78".
            for (Int32 count = 2; count < writedata.Length; writedata = writedata.Insert(count, " "), count += 3) ;

            for (Int32 count = 2; count < acc_pwd.Length; acc_pwd = acc_pwd.Insert(count, " "), count += 3) ;

            foreach (String data in TargetEPC_List)
            {
                String epc = data;
                String length = (epc.Length / 2).ToString("X4").Insert(2, " ");
                for (Int32 count = 2; count < epc.Length; epc = epc.Insert(count, " "), count += 3) ;

                // Read inside the loop, so every tag in a pass gets the values current at that
                // moment.
                membank = Write_conf["w_memorybank"].ToString("X2");
                startaddr = Write_conf["w_start_word"].ToString("X4").Insert(2, " ");
                numofwords = Write_conf["w_writelen_word"].ToString("X4").Insert(2, " ");

                //共通
                send = acc_pwd + " " + length + " " + epc + " " + membank + " " + startaddr + " " + numofwords + " " + writedata;

                SerialSend(Generate_Tx_String("46", send));

                long wait = GetTickCount();
                while (Response_Data.Count < 1 && (GetTickCount() - wait) < 1000)
                {   //応答がなければ1秒で次のタグへ
                    Thread.Sleep(50);
                }
                // Success is matched on the header of the one-byte reply to code 46.
                if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB0146000100"))
                {
                    w_Response_Data.Add(data + "," + "WRITE_SUCCESS");
                }
                else if (Response_Data.Count >= 1 && Response_Data[0].Contains("BB01FF0003"))
                {
                    try
                    {
                        error_code = Convert.ToInt16(Response_Data[0].Substring(14, 2), 16);
                    }
                    catch
                    {
                        error_code = 255;
                    }

                    switch (error_code)
                    {
                        case 0x03:
                            error_text = "" +
                            "_0103_Specified_memory_location_does_not_exist_of_the_PC_value_is_not_supported_by_the_tag";
                            last_err_code = 0x0103;
                            break;
                        case 0x04:
                            error_text = "" +
                            "_0104_Specified_memory_location_is_locked_and_or_parmalocked_and_is_not_writable";
                            last_err_code = 0x0104;
                            break;
                        case 0x0b:
                            error_text = "" +
                            "_010b_Tag_has_insufficient_power_to_perform_the_memory_write";
                            last_err_code = 0x010b;
                            break;

                        case 0x80:
                            error_text = "" +
                            "_0003_No_tag_reply";
                            last_err_code = 0x0003;
                            break;
                        case 0x81:
                            error_text = "" +
                            "_0006_Tag_lost";
                            last_err_code = 0x0006;
                            break;
                        case 0x82:
                            error_text = "" +
                            "_0004_Invalid_password";
                            last_err_code = 0x0004;
                            break;

                        default:
                            error_text = "" +
                            "_0100_General_error_catch-all_for_errors_not_covered_by_codes";
                            last_err_code = 0x0100;
                            break;
                    }
                    w_Response_Data.Add(data + "," + "WRITE_ERROR" + error_text);
                    err_count++;
                }
                Response_Data.Clear();
            }

            long tick = GetTickCount();
            do
            {
                
            } while ((GetTickCount() - tick) <= 500);
        }

        private static double CalcRSSI(int RSSI_I, int RSSI_Q, int GAIN_I, int GAIN_Q)
        {
            // A zero amplitude has no logarithm, so it returns the floor value.
            if (RSSI_I < 1 || RSSI_Q < 1)
            {
                return (TH_RSSI_L);
            }

            double RSSI_I_dB = (20 * Math.Log10(RSSI_I)) - GAIN_I - 63;
            double RSSI_Q_dB = (20 * Math.Log10(RSSI_Q)) - GAIN_Q - 63;

            double I_Mag = Math.Pow(10, RSSI_I_dB / 20.0);
            double Q_Mag = Math.Pow(10, RSSI_Q_dB / 20.0);

            double RSSI = Math.Pow(I_Mag, 2) + Math.Pow(Q_Mag, 2);
            RSSI = Math.Sqrt(RSSI);

            double dBresult = 20 * Math.Log10(RSSI);
            // Times 10 gives tenths of a dB, the scale TH_RSSI_L uses.
            dBresult = dBresult * 10;

            if (dBresult < TH_RSSI_L)
            {
                dBresult = TH_RSSI_L;
                Console.WriteLine("RSSI Lo!");
            }

            return (dBresult);
        }

        //Common functions

        public void ResetParameters()
        {
            //Inventory_conf

            Inventory_conf["get_id_flg"] = 0;
            // Restores the constructor defaults in the shared dictionaries and filter slots
            // without sending anything. The 004reset path then pushes the antenna values to the
            // reader itself.
            Inventory_conf["get_rssi_flg"] = 1;
            Inventory_conf["get_tid_flg"] = 0;
            Inventory_conf["stop_timer"] = 0;
            Inventory_conf["stop_counter"] = 0;

            Antenna_conf["session"] = 1;
            Antenna_conf["population"] = 40;
            Antenna_conf["q_value"] = 5;
            Antenna_conf["min_q"] = 5;
            Antenna_conf["max_q"] = 5;
            Antenna_conf["channelindex"] = 0;
            Antenna_conf["modeindex"] = 1;
            Antenna_conf["powerlevel"] = 230;
            Antenna_conf["dwelltime"] = 400;
            Antenna_conf["idletime"] = 100;
            Antenna_conf["carriersensetime"] = 5;
            Antenna_conf["anticollision"] = 0;
            Antenna_conf["target"] = 0;
            Antenna_conf["toggle"] = 0;

            Read_conf["r_memorybank"] = 3;
            Read_conf["r_start_word"] = 0;
            Read_conf["r_readlen_word"] = 0;
            Read_conf["r_access_password"] = 0;

            Write_conf["w_memorybank"] = 3;
            Write_conf["w_start_word"] = 0;
            Write_conf["w_writelen_word"] = 0;
            Write_conf["w_access_password"] = 0;
            // Write data goes back to its initial hex text as well, since Write_conf holds only
            // its length.
            w_writedata = "0000";

            Kill_conf["k_kill_password"] = 0;
            Kill_conf["k_access_password"] = 0;

            Lock_conf["l_memory_kill"] = 0;
            Lock_conf["l_memory_access"] = 0;
            Lock_conf["l_memory_epc"] = 0;
            Lock_conf["l_memory_tid"] = 0;
            Lock_conf["l_memory_user"] = 0;
            Lock_conf["l_access_password"] = 0;
            Lock_conf["l_lockdata"] = 0;

            // Filter slots return to the FilterSetting constructor defaults.
            for (Int16 i = 1; i <= 8; i++)
            {
                filterSettings[i].status = 0;
                filterSettings[i].session = 0;
                filterSettings[i].memory = 1;
                filterSettings[i].action = 0;
                filterSettings[i].startbit = 0;
                filterSettings[i].mask = "00";
                filterSettings[i].masklen = 8;
            }


            Id_counter = 1;
            // Forces an idle status so the next start takes the clean-start branch.
            ReaderStatus = "stopped";

            Clear_New_Setting_Parameters();
        }


        /// <summary>
        /// Slots for extra name/value pairs that make_json_data appends to any JSON it builds.
        /// Every slot with both parts non-empty is emitted, so whoever fills them must clear them
        /// after building the reply.
        /// </summary>
        static String[] g_NewSetting_p_name;
        static String[] g_NewSetting_p_value;
        const Int32 MAX_NEWSETTING = 15;
        /// <summary>
        /// Above this many buffered notifications, the receive loop drops the oldest and sets
        /// Flg_overflow.
        /// </summary>
        const int MAX_NOTIFICATION_TAGS = 1000;
        /// <summary>
        /// Empties both arrays; MAX_NEWSETTING must match the array sizes set in the constructor.
        /// </summary>
        public static void Clear_New_Setting_Parameters()
        {
            for (Int32 i = 0; i < MAX_NEWSETTING; i++)
            {
                g_NewSetting_p_name[i] = "";
                g_NewSetting_p_value[i] = "";
            }
        }

        /// <summary>
        /// The task never returns; it loops for the life of the process and occupies a thread-pool
        /// thread.
        /// </summary>
        public void Init_DataRecv_Handler()
        {
            Task.Run(() =>
            {
                DataRecievedHandler();
                return;
            });
        }

        /// <summary>
        /// Empties every reply, notification and result buffer and zeroes the run counters, error
        /// state and timestamps. The start paths call it before a clean start.
        /// </summary>
        public static void Clear_TagList()
        {
            if (Response_Data != null)
            {
                Response_Data.Clear(); //Responseバッファのクリア
            }
            if (Notification_Data != null)
            {
                Notification_Data.Clear();  //Notificationバッファのクリア
            }
            if (w_Response_Data != null)
            {
                w_Response_Data.Clear();
            }
            r_Response_Data.Clear();
            k_Response_Data.Clear();
            l_Response_Data.Clear();

            Flg_overflow = 0;

            err_count = 0;
            last_err_code = 0;
            TS_inventory_started = 0;
            TS_inventory_stopped = 0;
            count_total = 0;
        }

        /// <summary>
        /// Converts spaced hex to bytes and writes them. It does nothing when the port is closed,
        /// drops any conversion or write exception, and sleeps 100 ms after each attempt, so
        /// back-to-back frames go out at least that far apart.
        /// </summary>
        public static void SerialSend(String tx_message)
        {
            if (SrlPrt.IsOpen)
            {
                byte[] writeBytes;
                try
                {
                    writeBytes = Gen_input_crcdata(tx_message);
                    SrlPrt.Write(writeBytes, 0, writeBytes.Length);
                }
                catch (Exception)
                {

                }
                Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Endless polling loop that turns port bytes into uppercase hex text in Str_Recv and takes
        /// complete frames out of it. Replies starting BB01 go to Response_Data unchecked.
        /// Notifications starting BB02 go to Notification_Data only if their CRC matches, and an
        /// end-of-run frame marks Read_comp instead. It spins without sleeping, including while the
        /// port is missing or closed.
        /// </summary>
        public void DataRecievedHandler()
        {
            int Receivebyte = 0;
            int BytesToRead = 0;
            int timeout = 0;
            String Str_Recv = "";
            int response_index = -1;
            int notification_index = -1;
            int item_length = 0;
            String calc_crc = "";
            String recv_crc = "";
            String crc_data = "";
            while (true)
            {

                // With no port or a closed port, the loop keeps spinning until InitHttpApi creates
                // and opens one.
                if (SrlPrt != null)
                {
                    if (SrlPrt.IsOpen)
                    {
                     
                        if(ismainte == 0)
                        { 
                            try
                            {
                                BytesToRead = SrlPrt.BytesToRead;
                            }
                            catch (Exception)
                            {   //受信中にポートが閉じられた
                                continue;
                            }
                            if (BytesToRead > 0)
                            {
                                RecvStatus = 1;
                                // Each byte becomes two hex characters appended to Str_Recv, so
                                // every offset below counts hex characters.
                                for (int i = 0; i < BytesToRead; i++)
                                {
                                    try
                                    {
                                        Receivebyte = SrlPrt.ReadByte();
                                    }
                                    catch (Exception)
                                    {  //TimeOut error
                                        break;
                                    }
                                    if (Receivebyte == -1)
                                    {
                                        break;
                                    }

                                    if (ismainte == 0)//mainteモードで取り切らずに読み捨てる。
                                    { 
                                        byte readbyte;
                                        readbyte = (byte)Receivebyte;
                                        Str_Recv = Str_Recv + readbyte.ToString("X2");
                                    }
                                }
                            }
                            else
                            {
                                if (RecvStatus == 1)
                                {
                                    timeout++;
                                    if (timeout > 10)
                                    {
                                        RecvStatus = 0;
                                        timeout = 0;
                                    }
                                }
                            }

                            if (Str_Recv.Length > 1)
                            {
                                // A reply frame spans its payload (two characters per byte) plus
                                // 16 characters of start, type, code, length, 7E and CRC; for
                                // example, a length of 0001 gives 2 + 16 = 18 characters.
                                response_index = Str_Recv.IndexOf("BB01");
                                if ((response_index >= 0) && (Str_Recv.Length > response_index + 10 + 1))
                                {
                                    item_length = Convert.ToInt16(Str_Recv.Substring(response_index + 6, 4), 16) * 2;
                                    // The check adds response_index to the buffer length. If the
                                    // Substring below then runs past the end, the exception is
                                    // swallowed and the bytes stay buffered for a later pass.
                                    if (Str_Recv.Length + response_index >= (item_length + 16))
                                    {
                                        lock (lockObj)
                                        {
                                            try
                                            {
                                                // Reply frames are taken without a CRC check, in
                                                // arrival order.
                                                Response_Data.Add(Str_Recv.Substring(response_index, item_length + 16));
                                                Str_Recv = Str_Recv.Remove(response_index, item_length + 16);
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }
                                    }
                                }

                                notification_index = Str_Recv.IndexOf("BB02");
                                if (notification_index >= 0)
                                {
                                    //受信文字がマイナス値に成る事があったため暫定対策
                                    //Lengthが異常値(Length == インテジャの最大値)が記録される状態の改善へは至っていない

                                    if (Str_Recv.Length > notification_index + 10 + 1)
                                    {
                                        try
                                        {
                                            // The length field follows the BB02, type and command
                                            // characters, as in reply frames.
                                            item_length = Convert.ToInt16(Str_Recv.Substring(notification_index + 6, 4), 16) * 2;
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine(e);
                                            item_length = 0;
                                            Str_Recv = "";
                                        }

                                        // A zero or unreadable length would make the frame size
                                        // meaningless, so the whole buffer is discarded.
                                        if (item_length <= 0)
                                        {
                                            Console.WriteLine("L2632:Msg_Length 抽出失敗 受信データクリア" + "\r\n");
                                            Str_Recv = "";
                                            item_length = 0;
                                        }
                                        if ((Str_Recv.Length - notification_index >= (item_length + 16)) && (item_length > 0))
                                        {
                                            lock (lockObj)
                                            {
                                                // This exact six-byte prefix, code 3A with the
                                                // single payload byte 1F, is treated as the end of a
                                                // run. It empties the whole buffer, sets Read_comp
                                                // and, when no access loop is active, sets the
                                                // status to stopped.
                                                if (Str_Recv.Substring(notification_index, 12).Equals("BB023A00011F"))
                                                {
                                                    Read_comp = 1;
                                                    Str_Recv = "";

                                                    if (WRITE != 1 && KILL != 1 && LOCK != 1 && READ != 1)
                                                    {
                                                        ReaderStatus = "stopped";
                                                    }

                                                    TS_inventory_stopped = (UInt32)((DateTime.UtcNow.Ticks - DateTime.Parse("1970-01-01 00:00:00").Ticks) / 10000000);
                                                    Response_Data.Clear();
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        // The CRC covers everything after the BB byte up to
                                                        // and including 7E (item_length + 10 characters) and
                                                        // sits in the last four characters, as in
                                                        // Generate_Tx_String.
                                                        recv_crc = Str_Recv.Substring((notification_index + item_length + 12), 4).Insert(2, " ");
                                                        crc_data = Str_Recv.Substring((notification_index + 2), (item_length + 10));
                                                    }
                                                    catch (Exception)
                                                    {
                                                        recv_crc = "00 00";
                                                        crc_data = "FF FF";
                                                    }
           
                                                    // Spaces the hex pairs so Gen_input_crcdata can
                                                    // parse them, for example "023A" becomes "02 3A".
                                                    for (var i = 2; i < crc_data.Length; crc_data = crc_data.Insert(i, " "), i += 3) ;

      
                                                    calc_crc = CalcCRC16(Gen_input_crcdata(crc_data));
                                                    if (calc_crc.Equals(recv_crc))
                                                    {
                                                        try
                                                        {
                                                            Notification_Data.Add(Str_Recv.Substring(notification_index, item_length + 16));
                                                            // Keeps only the text after this frame, so any bytes
                                                            // before it are dropped along with it.
                                                            Str_Recv = Str_Recv.Substring(notification_index + item_length + 16);
                                                        }
                                                        catch (Exception)
                                                        {

                                                        }
                                                    }
                                                    else
                                                    {
                                                        Console.WriteLine("【CRCエラー】受信データ破棄 受信データ:" + recv_crc + " 計算結果:" + calc_crc);
                                                        try
                                                        {
                                                            // Remove(0) empties the buffer, discarding the
                                                            // corrupt frame and anything after it.
                                                            Str_Recv = Str_Recv.Remove(0);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                        Console.WriteLine("Str_Recvクリア" + Str_Recv);
                                                        err_count++;
                                                    }
                                                }
                                            }
                                        }
                                        else if (Str_Recv.Length - notification_index >= (item_length + 16))
                                        {
                                            Console.WriteLine("Failed to Into BB02 process Msg_length={0}", item_length);
                                        }
                                    }

                                    lock (lockObj)
                                    {
                                        // Keeps only the newest 1000 notifications; for example,
                                        // 1005 buffered means the oldest 5 are removed and
                                        // overflow is flagged.
                                        if (Notification_Data.Count > MAX_NOTIFICATION_TAGS)
                                        {
                                            Flg_overflow = 1;
                                            Notification_Data.RemoveRange(0, Notification_Data.Count - MAX_NOTIFICATION_TAGS);

                                        }
                                    }
                                }

                                // With neither marker present, the buffer is dropped unless it
                                // ends in BB, which may be the first byte of the next frame.
                                if (response_index < 0)
                                {
                                    if (notification_index < 0)
                                    {
                                        if (!Str_Recv.EndsWith("BB"))
                                        {
                                            Str_Recv = "";
                                        }
                                    }
                                }
                                
                            }
                        }
                    }
                }
            }

        }
        //成形関数
        public static byte[] Gen_input_crcdata(String input_data)
        {
            // Each space-separated token must be one hex byte. An empty token from a double or
            // trailing space makes Convert.ToByte throw, which SerialSend swallows.
            String[] command_str = input_data.Split(' ');
            byte[] send_data = new byte[command_str.Length];
            int i = 0;
            foreach (String data in command_str)
            {
                send_data[i] = Convert.ToByte(data, 16);
                i++;
            }

            return send_data;

        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, initial value 0xFFFF, most significant bit first and no
        /// final XOR. The result comes back as "HH LL", so it can be appended to a frame or
        /// compared with received text directly.
        /// </summary>
        public static String CalcCRC16(byte[] data)
        {
            ushort nCRC = 0xFFFF;
            for (int i = 0; i < data.Length; i++)
            {
                nCRC ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((nCRC & 0x8000) > 0)
                    {
                        nCRC = (ushort)((nCRC << 1) ^ 0x1021);
                    }
                    else
                    {
                        nCRC <<= 1;
                    }
                }
            }
            return (nCRC.ToString("X4").Insert(2, " "));
        }

        public static String Generate_Tx_String(String Code, String Payload)
        {
            // Builds "BB 00 <code> 00 <count> <payload> 7E <crc>". For example, code 37 with no
            // payload gives "BB 00 37 00 00 7E" plus the CRC of "00 37 00 00 7E".
            String preamble = "BB";
            String option = "00";
            String type = "00";
            String len = "00";
            String epilogue = "7E";
            int word = 0;

            if (Payload != null)
            {
                // Byte count of a spaced payload: n bytes take 3n − 1 characters, so dividing by 3
                // and adding 1 gives n. For example, "C0 01 08 00 00 00 00" has 20 characters,
                // giving 7 bytes.
                word = (Payload.Length / 3) + 1;
            }

            String tx_pc;

            if (word > 0)
            {
                // The trailing space separates the payload from 7E. A null payload is concatenated
                // as empty text.
                Payload = Payload + " ";
            }
            len = word.ToString("X2");
            tx_pc = option + " " + Code + " " + type + " " + len + " " + Payload + epilogue;
            // The CRC covers everything after the BB preamble, the same span the receive loop
            // checks.
            tx_pc = preamble + " " + tx_pc + " " + CalcCRC16(Gen_input_crcdata(tx_pc));
            return tx_pc;

        }

        //-Common method------------------------------------------------
        public static String make_json_data(params string[] str)
        {
            // Reuses one static StringBuilder, cleared on every call; ToString returns a new
            // string, so earlier results are not affected. An odd or empty argument list returns
            // an empty string.
            g_make_json_sb.Clear();
            g_make_json_sb.Append("{\r\n");

            if (str.Length == 0 || str.Length % 2 == 1)
            {
                return ("");
            }
            // Arguments alternate name and value; for example, ("response","0","message","x")
            // gives {"response":"0","message":"x"} with \r\n separators.
            for (int i = 0; i < str.Length; i += 2)
            {
                if (i == 0)
                {
                    g_make_json_sb.Append("\"").Append(str[i]).Append("\":\"").Append(str[i + 1]).Append("\"");
                }
                else
                {
                    g_make_json_sb.Append(",\r\n").Append("\"").Append(str[i]).Append("\":\"").Append(str[i + 1]).Append("\"");
                }
            }
            // Appends any filled g_NewSetting pairs before closing the object.
            g_make_json_sb.Append(make_json_data_sub()).Append("\r\n}");

            return (g_make_json_sb.ToString());

        }

        /// <summary>
        /// Returns each filled g_NewSetting pair as a leading comma plus "name":"value"; empty
        /// slots are skipped, so gaps in the arrays are allowed.
        /// </summary>
        static private String make_json_data_sub()
        {
            String text = "";
            for (Int32 i = 0; i < MAX_NEWSETTING; i++)
            {
                if (g_NewSetting_p_name[i] != "" && g_NewSetting_p_value[i] != "")
                {
                    text = text + ",\r\n" + "\"" + g_NewSetting_p_name[i] + "\":\"" + g_NewSetting_p_value[i] + "\"";
                }
            }
            return (text);

        }


        /// <summary>
        /// Creates and opens the port at 115200 baud, 8 data bits, no parity, one stop bit, then
        /// restores default settings. It returns false if opening fails; the port object still
        /// replaces the previous one, but stays closed.
        /// </summary>
        public bool InitHttpApi(string comport)
        {
            SrlPrt = new System.IO.Ports.SerialPort()
            {
                PortName = comport,
                BaudRate = 115200,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Encoding = Encoding.UTF8,
                WriteTimeout = 1000,
                ReadTimeout = 1000,
                ReadBufferSize = 64000,
                NewLine = "\r"
            };

            


            if (SrlPrt.IsOpen  == false)
            {
                try
                {
                    SrlPrt.Open();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return (false);
                }
            }
            // Defaults are restored locally only; nothing is sent to the reader here.
            ResetParameters();

            return (true);
        }

        public void ProcessHttpApi(String url, ref String response)
        {

            // Routes a path of the form /reader/<group>/... plus an optional ?query to the
            // Process/Response pair for that group and returns the JSON through response. A path
            // with fewer than three segments returns an empty string.
            string jsondata = "";
            string[] URL_parts = url.Split('?');
            // The leading '/' makes segment 0 empty; for example, "/reader/inventory/014getlist"
            // splits into "", reader, inventory, 014getlist, giving a length of 4.
            string[] slice_URL_data = URL_parts[0].Split('/');
            int URL_length = slice_URL_data.Length;
            string Argument;

            if (URL_parts.Length > 1)
            {
                Argument = URL_parts[1];
            }
            else
            {
                Argument = null;
            }

            if (URL_length > 2)
            {
                if (slice_URL_data[1].Equals("reader"))
                {


                    switch (slice_URL_data[2])
                    {
                        /*--Module Common API---*/
                        case "module":
                            string module_request = (URL_length > 3) ? slice_URL_data[3] : "";
                            // The module work runs on a background task. The reply is read after a
                            // 250 ms sleep, and the response side does its own one-second wait for
                            // reset.
                            Task.Run(() =>
                            {
                                Process_Module_Method(module_request, Argument);
                                return;
                            });

                            Thread.Sleep(250);
                            _event.Set();
                            jsondata = Response_Module_Method(module_request);
                            break;

                        /*--Antenna API---*/
                        case "antenna":
                            switch ((URL_length > 3) ? slice_URL_data[3] : "")
                            {
                                case "common":
                                    if (URL_length == 5)
                                    {
                                        Process_Antenna_Method(slice_URL_data[4], Argument);
                                        Thread.Sleep(50);
                                        jsondata = Response_Antenna_Method(slice_URL_data[4]);
                                    }
                                    else if (URL_length == 7 && slice_URL_data[4] == "filter")
                                    {
                                        // For /reader/antenna/common/filter/<n>/<request>, the
                                        // filter number comes from the path and is appended to the
                                        // query; a null query concatenates as empty text.
                                        if (Argument != null && Argument.Length > 1)
                                        {
                                            Argument += "&number=" + slice_URL_data[5];
                                        }
                                        else
                                        {
                                            Argument += "number=" + slice_URL_data[5];
                                        }
                                        Process_Antenna_Method(slice_URL_data[6], Argument);
                                        Thread.Sleep(50);
                                        jsondata = Response_Antenna_Method(slice_URL_data[6]);
                                    }
                                    break;

                                // The numbered antenna paths share the same handler as common and
                                // differ only in the longer 150 ms pause before the response.
                                case "1":
                                case "2":
                                case "3":
                                case "4":
                                    if (URL_length == 5)
                                    {
                                        Process_Antenna_Method(slice_URL_data[4], Argument);
                                        Thread.Sleep(150);
                                        jsondata = Response_Antenna_Method(slice_URL_data[4]);

                                    }
                                    break;

                                default:
                                    jsondata = make_json_data("response", "9994",
                                                             "message", "unknown_parameter");
                                    break;
                            }
                            break;



                        /*--Inventory API---*/
                        case "inventory":
                            string inventory_request = (URL_length > 3) ? slice_URL_data[3] : "";
                            Process_Inventory_Method(inventory_request, Argument);
                            Thread.Sleep(100);
                            jsondata = Response_Inventory_Method(inventory_request);
                            break;

                        /*--Access API---*/
                        case "access":
                            // Access paths need five segments, for example
                            // /reader/access/read/023start; shorter ones are answered as unknown.
                            switch ((URL_length > 4) ? slice_URL_data[3] : "")
                            {
                                case "read":
                                case "write":
                                case "kill":
                                case "lock":
                                    Thread.Sleep(50);
                                    jsondata = Process_Access_Method(slice_URL_data[3], slice_URL_data[4], Argument);
                                    // Any other return value is already a JSON error and is passed
                                    // through unchanged.
                                    if (jsondata.Equals("Process_Access_Method finished"))
                                    {
                                        jsondata = Response_Access_Method(slice_URL_data[4]);
                                    }
                                    break;

                                default:
                                    jsondata = make_json_data("response", "9994",
                                                             "message", "unknown_parameter");
                                    break;
                            }
                            break;
                        default:
                            jsondata = make_json_data("response", "9994",
                                                     "message", "unknown_parameter");
                            break;
                    }

                }
                else
                {
                    Console.WriteLine("invalid_URL");
                    jsondata = make_json_data("response", "9991",
                                                             "message", "invalid_request");
                }
            }

            response = jsondata;


        }



        /// <summary>
        /// Runs one write pass (inventory, then a write frame per EPC) on the thread pool, without
        /// the WRITE flag loop or any status change.
        /// </summary>
        public async Task access_Write()
        {
            await Task.Run(() =>
            {            
                Generate_EPC_List();
                Generate_Write_Command();
                return;
            });
        }
    }
}
