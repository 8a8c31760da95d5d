/*
 * Runs the read, write, kill and lock access operations of the reader class end to end through
 * request URLs, checking the JSON answers and the frames logged since a mark. Most tests set a
 * configuration, start the access loop, Wait about one pass, stop it and Wait again before
 * checking results. Tests that need a fresh tag start their own stub with one EPC and switch back
 * to Reader.Path in finally, so later tests see the shared tags again.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class AccessTests
    {
        // アクセスのループが一巡りするまで待つ(インベントリ、1秒の待ち、タグごとのコマンド)。
        private static void Wait()
        {
            Thread.Sleep(4000);
        }

        private static string[] Results(JsonElement list)
        {
            // Builds one "EPC data" string per entry from the keys x001Epc and x001AccessData up
            // to the count field; count 2 reads x001 and x002, and count 0 gives an empty array.
            return Enumerable.Range(1, int.Parse(list.Get("count"))).Select(i => list.Get("x" + i.ToString("D3") + "Epc") + " " + list.Get("x" + i.ToString("D3") + "AccessData")).ToArray();
        }

        [Fact]
        public void ReadListsTheBankOfEachTag()
        {
            // Reads bank 2 (TID) from word 0 for 4 words, which is all 8 bytes of each stub tag's
            // TID.
            JsonElement set = Reader.Call("/reader/access/read/022setconfig?r_memorybank=2&r_start_word=0&r_readlen_word=4&r_access_password=0");
            Assert.Equal("access_read_setconfig_success", set.Get("message"));
            Assert.Equal("4", Reader.Call("/reader/access/read/021getconfig").Get("r_readlen_word"));

            int mark = Reader.LogMark();
            Assert.Equal("access_read_start_success", Reader.Message("/reader/access/read/023start"));
            // A second start while the loop runs gets the already_started message; the frame
            // pattern checked below shows it did not start a second loop.
            Assert.Equal("access_read_start_success_already_started", Reader.Message("/reader/access/read/023start"));
            Wait();
            Assert.Equal("started_access_read", Reader.Message("/reader/access/read/025status"));
            string[] results = Results(Reader.Call("/reader/access/read/024getlist"));
            Assert.StartsWith("access_read_stop_success", Reader.Message("/reader/access/read/026stop"));
            Wait();
            // 二度目の開始でもループは一つ: インベントリのたびに各タグを一度ずつ読む
            Assert.Matches("^(3A(29){3})+$", string.Concat(Regex.Matches(Reader.LogSince(mark), "RX BB00(3A|29)").Select(m => m.Groups[1].Value)));

            for (int i = 1; i <= 3; i++)
            {
                // The data is the whole TID, and tag i's TID ends in byte i (E280110020000001 for
                // the first tag), so each tag's entry must come from its own read.
                Assert.Contains(Reader.Tags[i - 1] + " READ_SUCCESS_E28011002000000" + i, results);
            }
            Assert.Equal("access_read_clearlist_success", Reader.Message("/reader/access/read/028clearlist"));
            Assert.Equal("0", Reader.Call("/reader/access/read/024getlist").Get("count"));
        }

        // 読み取りにも次のインベントリにも答えがなくても、ループは待ち続けずに先へ進む。
        [Fact]
        public void ReadGoesOnAfterTheReaderFallsSilent()
        {
            // A private stub with a single tag gives the read loop a short, known frame sequence
            // and leaves the shared tags untouched.
            string path = Reader.StartStub("E20000000000000000000030");
            Reader.UseStub(path);
            try
            {
                int mark = Reader.LogMark();
                Reader.Call("/reader/access/read/023start");
                // TX BB023A00011F begins the frame the stub sends after the last round of a
                // counted inventory (type 02, code 3A, one byte 1F). Two such frames mean the
                // second inventory has finished.
                while (Regex.Matches(Reader.LogSince(mark), "TX BB023A00011F").Count < 2)
                {
                    Thread.Sleep(10);
                }
                // 二度目のインベントリを受け取り終えてから、読み取りを送る前に答えないポートへ
                Thread.Sleep(600);
                // StartSilentStub gives a port that never answers, so the pending read and the
                // next inventory both get no reply.
                Reader.UseStub(Reader.StartSilentStub());
                Reader.Call("/reader/access/read/028clearlist");
                // Four seconds on the silent port, then back to the answering stub; the two Waits
                // give the loop time to get past the silence and finish a full pass.
                Thread.Sleep(4000);
                Reader.UseStub(path);
                Wait();
                Wait();
                string[] results = Results(Reader.Call("/reader/access/read/024getlist"));
                Reader.Call("/reader/access/read/026stop");
                Wait();
                Assert.Contains("E20000000000000000000030 READ_SUCCESS_0000000000000000", results);
            }
            finally
            {
                // Restores the shared port even when an assertion fails, so the other tests still
                // find their tags.
                Reader.UseStub(Reader.Path);
            }
        }

        [Fact]
        public void WriteChangesTheBankAndAReadShowsIt()
        {
            // 一回だけのインベントリの後でも、書き込みは自分のインベントリの終わりを待つ。
            Reader.Call("/reader/inventory/017start_1time");
            // Two words from word 1 of bank 3 (USER) start at byte 2, so the stub's 8 zero bytes
            // become 00 00 12 34 56 78 00 00.
            Reader.Call("/reader/access/write/032setconfig?w_memorybank=3&w_start_word=1&w_writelen_word=2&w_writedata=12345678&w_access_password=0");
            Assert.Equal("12345678", Reader.Call("/reader/access/write/031getconfig").Get("w_writedata"));
            Assert.Equal("access_write_start_success", Reader.Message("/reader/access/write/033start"));
            Wait();
            Assert.Equal("started_access_write", Reader.Message("/reader/access/write/035status"));
            string[] results = Results(Reader.Call("/reader/access/write/034getlist"));
            Assert.StartsWith("access_write_stop_success", Reader.Message("/reader/access/write/036stop"));
            Wait();
            Assert.Contains(Reader.Tags[1] + " WRITE_SUCCESS", results);
            Assert.Equal("access_write_clearlist_success", Reader.Message("/reader/access/write/038clearlist"));

            // readlen_word 0 reads from the start word to the end of the bank. Here that is all 8
            // USER bytes, giving 0000123456780000 for the written tag.
            Reader.Call("/reader/access/read/022setconfig?r_memorybank=3&r_start_word=0&r_readlen_word=0&r_access_password=0");
            Reader.Call("/reader/access/read/023start");
            Wait();
            Reader.Call("/reader/access/read/026stop");
            results = Results(Reader.Call("/reader/access/read/024getlist"));
            Wait();
            Reader.Call("/reader/access/read/028clearlist");
            Assert.Contains(Reader.Tags[1] + " READ_SUCCESS_0000123456780000", results);
        }

        [Fact]
        public void WritingTheEpcBankGivesTheTagItsNewEpc()
        {
            Reader.UseStub(Reader.StartStub("E20000000000000000000010"));
            try
            {
                // Word 2 of bank 1 skips the 4 bytes of CRC and PC, so 6 words replace exactly the
                // 12-byte EPC with one ending in 99.
                Reader.Call("/reader/access/write/032setconfig?w_memorybank=1&w_start_word=2&w_writelen_word=6&w_writedata=E20000000000000000000099&w_access_password=0");
                // Calls access_Write on the class directly and blocks on what it returns, instead
                // of using start, status and stop requests.
                Reader.Api.access_Write().Wait();
                // The result is keyed by the EPC the tag had before the write.
                Assert.Equal(new[] { "E20000000000000000000010 WRITE_SUCCESS" }, Results(Reader.Call("/reader/access/write/034getlist")));
                // A one-time inventory then shows the new EPC, in four-digit groups joined by
                // hyphens.
                Assert.Equal("E200-0000-0000-0000-0000-0099", Reader.Call("/reader/inventory/017start_1time").Get("x0001Epc"));
            }
            finally
            {
                Reader.UseStub(Reader.Path);
            }
        }

        [Fact]
        public void KillTakesTheTagOutOfTheFieldWithItsKillPassword()
        {
            Reader.UseStub(Reader.StartStub("E20000000000000000000020"));
            try
            {
                // 1234 does not match the kill password held in the first four bytes of bank 0,
                // which the stub fills with zeros, so this pass must fail.
                Reader.Call("/reader/access/kill/042setconfig?k_kill_password=1234");
                Assert.Equal("1234", Reader.Call("/reader/access/kill/041getconfig").Get("k_kill_password"));
                Reader.Call("/reader/access/kill/043start");
                Wait();
                Reader.Call("/reader/access/kill/046stop");
                Wait();
                Assert.Contains("E20000000000000000000020 KILL_ERROR_0004_Invalid_password", Results(Reader.Call("/reader/access/kill/044getlist")));
                // A failed kill leaves the tag in the field, so it is still counted.
                Assert.Equal("1", Reader.Call("/reader/inventory/017start_1time").Get("count"));

                // Password 0 matches the zero kill password. The tag is killed, and killed tags
                // are skipped in inventory rounds, so the count becomes 0.
                Reader.Call("/reader/access/kill/042setconfig?k_kill_password=0");
                Assert.Equal("access_kill_start_success", Reader.Message("/reader/access/kill/043start"));
                Wait();
                Assert.Equal("started_access_kill", Reader.Message("/reader/access/kill/045status"));
                Assert.StartsWith("access_kill_stop_success", Reader.Message("/reader/access/kill/046stop"));
                Wait();
                Assert.Equal(new[] { "E20000000000000000000020 KILL_SUCCESS" }, Results(Reader.Call("/reader/access/kill/044getlist")));
                Assert.Equal("0", Reader.Call("/reader/inventory/017start_1time").Get("count"));
                Assert.Equal("access_kill_clearlist_success", Reader.Message("/reader/access/kill/048clearlist"));
            }
            finally
            {
                Reader.UseStub(Reader.Path);
            }
        }

        [Fact]
        public void LockSendsTheLockDataOfTheFiveConditions()
        {
            // The five banks together use each of the five conditions (lock, perma_lock, unlock,
            // perma_unlock and no_change) exactly once.
            JsonElement set = Reader.Call("/reader/access/lock/052setconfig?l_memory_kill=lock&l_memory_access=perma_lock&l_memory_epc=unlock&l_memory_tid=perma_unlock&l_memory_user=no_change&l_access_password=0");
            Assert.Equal("access_lock_setconfig_success", set.Get("message"));
            JsonElement get = Reader.Call("/reader/access/lock/051getconfig");
            Assert.Equal("lock", get.Get("l_memory_kill"));
            Assert.Equal("perma_lock", get.Get("l_memory_access"));
            Assert.Equal("unlock", get.Get("l_memory_epc"));
            Assert.Equal("perma_unlock", get.Get("l_memory_tid"));
            Assert.Equal("no_change", get.Get("l_memory_user"));

            int mark = Reader.LogMark();
            Assert.Equal("access_lock_start_success", Reader.Message("/reader/access/lock/053start"));
            Wait();
            Assert.Equal("started_access_lock", Reader.Message("/reader/access/lock/055status"));
            Assert.StartsWith("access_lock_stop_success", Reader.Message("/reader/access/lock/056stop"));
            Wait();
            Assert.Contains(Reader.Tags[0] + " LOCK_SUCCESS", Results(Reader.Call("/reader/access/lock/054getlist")));
            // The stub logs the last three bytes of a lock command in hex; 099240 is the lock data
            // these five conditions must produce.
            Assert.Contains("lock data 099240", Reader.LogSince(mark));
            Assert.Equal("access_lock_clearlist_success", Reader.Message("/reader/access/lock/058clearlist"));
            Assert.Equal("0", Reader.Call("/reader/access/lock/054getlist").Get("count"));
        }

        // パスワード違いと範囲外の読み出しは、誤りの文と最後の誤りコードになる。アクセスパスワードは錠のデータに入らない。
        [Fact]
        public void ErrorAnswersBecomeErrorTexts()
        {
            // Same conditions, but access password 2 differs from the zero access password in
            // bytes 4 to 7 of the stub's bank 0.
            Reader.Call("/reader/access/lock/052setconfig?l_memory_kill=lock&l_memory_access=perma_lock&l_memory_epc=unlock&l_memory_tid=perma_unlock&l_memory_user=no_change&l_access_password=2");
            int mark = Reader.LogMark();
            Reader.Call("/reader/access/lock/053start");
            Wait();
            Reader.Call("/reader/access/lock/056stop");
            Wait();
            Assert.Contains(Reader.Tags[0] + " LOCK_ERROR_0004_Invalid_password", Results(Reader.Call("/reader/access/lock/054getlist")));
            Assert.Contains("lock data 099240", Reader.LogSince(mark));
            Assert.DoesNotContain("lock data 099244", Reader.LogSince(mark));

            // Start word 2 and 3 words cover bytes 4 to 9, but the TID bank has only 8 bytes. The
            // stub refuses every tag's read with error 03, which the test expects to be reported
            // as 0103.
            Reader.Call("/reader/access/read/022setconfig?r_memorybank=2&r_start_word=2&r_readlen_word=3&r_access_password=0");
            Reader.Call("/reader/access/read/023start");
            Wait();
            JsonElement status = Reader.Call("/reader/access/read/025status");
            Reader.Call("/reader/access/read/026stop");
            Wait();
            Assert.Equal("0103", status.Get("last_error_code"));
            Assert.Contains(Reader.Tags[2] + " READ_ERROR_0103_Specified_memory_location_does_not_exist_of_the_PC_value_is_not_supported_by_the_tag", Results(Reader.Call("/reader/access/read/024getlist")));
            Reader.Call("/reader/access/read/028clearlist");
        }

        [Fact]
        public void RequestsOfAnotherKindOrWithoutValuesStartNothing()
        {
            // The write loop's status is saved first, so the test can show that a wrong-kind
            // request leaves it unchanged.
            string before = Reader.Message("/reader/access/write/035status");
            int mark = Reader.LogMark();
            // 033 is the write start code, sent under the read path; it must be answered with
            // response 9991 and invalid_request.
            JsonElement wrongKind = Reader.Call("/reader/access/read/033start");
            Assert.Equal("9991", wrongKind.Get("response"));
            Assert.Equal("invalid_request", wrongKind.Get("message"));
            Assert.Equal(before, Reader.Message("/reader/access/write/035status"));

            // A key with no value, and write data with a non-hex digit, are both refused as
            // invalid_request.
            Assert.Equal("invalid_request", Reader.Message("/reader/access/read/022setconfig?r_memorybank"));
            Assert.Equal("invalid_request", Reader.Message("/reader/access/write/032setconfig?w_writedata=12G4"));
            Thread.Sleep(500);
            // No inventory command (type 00, code 3A) may reach the reader within 500 ms, so none
            // of these requests started a loop.
            Assert.DoesNotContain("RX BB003A", Reader.LogSince(mark));
        }
    }
}
