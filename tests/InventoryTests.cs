/*
 * Checks inventory through the reader class: its settings and range checks, continuous inventory
 * with stop, the stop timer and stop counter, one-time inventory, and parsing of one tag
 * notification. Listed EPCs are compared with the shared tags in Grouped form. In the continuous
 * test, the number of tags listed must equal the count of notification frames logged since a mark.
 * The settings tests finish by setting stop_timer and stop_counter back to 0.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using BRIVOVAN;
using Xunit;

namespace Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Turns each 24-digit EPC into six groups of four joined by hyphens, the form the lists
        /// use. For example, E20000000000000000000001 becomes E200-0000-0000-0000-0000-0001.
        /// </summary>
        private static readonly string[] Grouped = Reader.Tags.Select(t => string.Join("-", Enumerable.Range(0, 6).Select(i => t.Substring(i * 4, 4)))).ToArray();

        [Fact]
        public void InventorySettingsReadBackAndAreChecked()
        {
            JsonElement set = Reader.Call("/reader/inventory/012setconfig?get_id_flg=1&get_rssi_flg=0&get_tid_flg=1&stop_timer=30&stop_counter=200");
            Assert.Equal("inventory_setconfig_success", set.Get("message"));

            JsonElement get = Reader.Call("/reader/inventory/011getconfig");
            Assert.Equal("1", get.Get("get_id_flg"));
            Assert.Equal("0", get.Get("get_rssi_flg"));
            Assert.Equal("1", get.Get("get_tid_flg"));
            Assert.Equal("30", get.Get("stop_timer"));
            Assert.Equal("200", get.Get("stop_counter"));

            Assert.Equal("invalid_parameter_ERROR_in_stop_timer", Reader.Message("/reader/inventory/012setconfig?stop_timer=241"));
            Assert.Equal("invalid_parameter_ERROR_in_get_rssi_flg", Reader.Message("/reader/inventory/012setconfig?get_rssi_flg=2"));
            // The two refused requests left stop_timer at the 30 set above.
            Assert.Equal("30", Reader.Call("/reader/inventory/011getconfig").Get("stop_timer"));
            // Zero timer and counter, so the stop settings made here do not cut short the
            // inventories of later tests.
            Reader.Call("/reader/inventory/012setconfig?stop_timer=0&stop_counter=0");
        }

        [Fact]
        public void ContinuousInventoryListsTagsUntilStopped()
        {
            Reader.Call("/reader/inventory/012setconfig?get_id_flg=1&get_rssi_flg=1&get_tid_flg=1&stop_timer=0&stop_counter=0");
            int start = Reader.LogMark();
            Assert.Equal("inventory_start_success", Reader.Message("/reader/inventory/013start"));
            Thread.Sleep(1000);
            Assert.Equal("started_inventory", Reader.Message("/reader/inventory/015status"));

            Assert.Equal("inventory_stop_success", Reader.Message("/reader/inventory/016stop"));
            Thread.Sleep(300);
            int mark = Reader.LogMark();
            // このポートは一字ずつ読むので、止めた後も受け取り終えるまで待つ
            Thread.Sleep(2000);
            // TX BB023A matches only tag notifications (type 02, code 3A); the stub's answer to
            // the inventory command is type 01 and does not count.
            Assert.DoesNotContain("TX BB023A", Reader.LogSince(mark));

            JsonElement status = Reader.Call("/reader/inventory/015status");
            Assert.Equal("stopped", status.Get("message"));
            JsonElement list = Reader.Call("/reader/inventory/014getlist");
            int count = int.Parse(list.Get("count"));
            Assert.Equal(status.Get("count"), list.Get("count"));
            // 停止の応答より先に届いていたタグも失われない
            Assert.Equal(Regex.Matches(Reader.LogSince(start), "TX BB023A").Count, count);
            for (int i = 1; i <= count; i++)
            {
                string x = "x" + i.ToString("D3");
                Assert.Contains(list.Get(x + "Epc"), Grouped);
                Assert.StartsWith("E2801100200000", list.Get(x + "TID"));
                Assert.InRange(int.Parse(list.Get(x + "Rssi")), -850, 0);
                Assert.Equal(i.ToString(), list.Get(x + "id"));
            }
            // Sorted distinct EPCs must equal Grouped, so every shared tag was seen at least once.
            Assert.Equal(Grouped, Enumerable.Range(1, count).Select(i => list.Get("x" + i.ToString("D3") + "Epc")).Distinct().OrderBy(e => e));

            Reader.Call("/reader/inventory/013start");
            Thread.Sleep(500);
            Reader.Call("/reader/inventory/016stop");
            Thread.Sleep(2000);
            // The count is still nonzero after the second stop; only clearlist empties the list.
            Assert.NotEqual("0", Reader.Call("/reader/inventory/015status").Get("count"));
            Assert.Equal("inventory_clearlist_success", Reader.Message("/reader/inventory/018clearlist"));
            Assert.Equal("0", Reader.Call("/reader/inventory/014getlist").Get("count"));
        }

        [Fact]
        public void StopTimerAndStopCounterEndTheInventory()
        {
            Reader.Call("/reader/inventory/012setconfig?stop_timer=2&stop_counter=0");
            Reader.Call("/reader/inventory/013start");
            Thread.Sleep(3000);
            // With a 2-second timer, 3 seconds is enough for the status to show the timer stop.
            Assert.Equal("stopped_by_stop_timer", Reader.Message("/reader/inventory/015status"));

            Reader.Call("/reader/inventory/012setconfig?stop_timer=0&stop_counter=5");
            Reader.Call("/reader/inventory/013start");
            // The stub runs a round every 100 ms and reports three tags per round, so five tag
            // reads arrive within two rounds, well inside one second.
            Thread.Sleep(1000);
            JsonElement status = Reader.Call("/reader/inventory/015status");
            Assert.Equal("stopped_by_stop_counter", status.Get("message"));

            // 止める時間はアクセスの読み取りのループも止める
            Reader.Call("/reader/inventory/012setconfig?stop_timer=2&stop_counter=0");
            Reader.Call("/reader/access/read/023start");
            Thread.Sleep(3000);
            Assert.StartsWith("stopped", Reader.Message("/reader/access/read/025status"));
            // Waits past any pass still running, then requires that no command of type 00 reaches
            // the reader for 3 seconds.
            Thread.Sleep(4000);
            int mark = Reader.LogMark();
            Thread.Sleep(3000);
            Assert.DoesNotContain("RX BB00", Reader.LogSince(mark));
            Reader.Call("/reader/inventory/012setconfig?stop_timer=0&stop_counter=0");
            Reader.Call("/reader/access/read/028clearlist");
        }

        [Fact]
        public void OneTimeInventoryReadsEveryTagOnce()
        {
            Reader.Call("/reader/inventory/012setconfig?get_id_flg=0&get_rssi_flg=1&stop_timer=0&stop_counter=0");
            JsonElement once = Reader.Call("/reader/inventory/017start_1time");
            Assert.Equal("inventory_start_1time_success", once.Get("message"));
            Assert.Equal("stopped", once.Get("status"));
            Assert.Equal("3", once.Get("count"));
            // One-time lists use four-digit keys (x0001), while continuous and access lists use
            // three (x001).
            Assert.Equal(Grouped, Enumerable.Range(1, 3).Select(i => once.Get("x" + i.ToString("D4") + "Epc")).OrderBy(e => e));
            // The stub gives its first tag the RSSI bytes 40 30 10 12. divide_data turns the same
            // bytes into -415.57 in the test below, and here the value appears as -416.
            Assert.Equal("-416", once.Get("x0001Rssi"));
        }

        [Fact]
        public void NotificationIsDividedIntoEpcTidAndRssi()
        {
            // Length 001D is 29 payload bytes: A0 01 01, PC 30 00, 12 EPC bytes, 8 TID bytes and 4
            // RSSI bytes. The two CRC bytes after 7E are zero here.
            RsClass_RWLU300x.TagData tag = new RsClass_RWLU300x.TagData("BB023A001DA001013000" + "E20000000000000000000001" + "E280110020000001" + "40301012" + "7E0000");
            tag.divide_data();
            Assert.Equal("E200-0000-0000-0000-0000-0001", tag.EPC);
            Assert.Equal("E280110020000001", tag.TID);
            Assert.Equal(-415.57, tag.RSSI, 2);
        }
    }
}
