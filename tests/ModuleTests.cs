/*
 * Sends module-level URLs to the shared reader class and checks the JSON replies: status, reset,
 * buzzer, closing and reopening the serial port, and refusal of requests outside the API. Each
 * test that closes the port opens it again on Reader.Path, so later tests still find a connected
 * reader.
 */
using System.Text.Json;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void InitHttpApiOpensTheStubPortAndRefusesAMissingOne()
        {
            // Closing first means the failed open below starts from a closed port. The open on the
            // stub path must then succeed and report the port as opened.
            Reader.Call("/reader/module/099serial_close");
            Assert.False(Reader.Api.InitHttpApi("/tmp/no-such-serial-port"));
            Assert.True(Reader.Api.InitHttpApi(Reader.Path));
            Assert.Equal("opened", Reader.Call("/reader/module/003status").Get("serial_status"));
        }

        [Fact]
        public void StatusNamesThePortAndTheInventoryStatus()
        {
            JsonElement status = Reader.Call("/reader/module/003status");
            Assert.Equal("module_status_success", status.Get("message"));
            Assert.Equal(Reader.Path, status.Get("serial_device"));
            Assert.Equal("opened", status.Get("serial_status"));
            // Contains rather than Equal, so any inventory status text that includes "stopped"
            // passes.
            Assert.Contains("stopped", status.Get("inventory_status"));
        }

        [Fact]
        public void ResetBringsTheReaderAndTheClassBackToDefaults()
        {
            // Session, Q, antenna 1 power and stop timer are all moved off their defaults, so the
            // reset is seen to restore each one: session 1, Q 5, power 230 and stop timer 0.
            Reader.Call("/reader/antenna/common/006setconfig?session=2&Q_value=3&min_q=1&max_q=7");
            Reader.Call("/reader/antenna/1/008setconfig?powerlevel=150");
            Reader.Call("/reader/inventory/012setconfig?stop_timer=9");

            Assert.Equal("module_reset_success", Reader.Message("/reader/module/004reset"));

            JsonElement common = Reader.Call("/reader/antenna/common/005getconfig");
            Assert.Equal("1", common.Get("session"));
            Assert.Equal("5", common.Get("Q_value"));
            Assert.Equal("230", Reader.Call("/reader/antenna/1/007getconfig").Get("powerlevel"));
            Assert.Equal("0", Reader.Call("/reader/inventory/011getconfig").Get("stop_timer"));
        }

        [Fact]
        public void BeepBuzzerSendsTheBuzzerLines()
        {
            // The mark is taken before the call, so only console output written during the beep is
            // searched.
            int mark = Reader.LogMark();
            Assert.Equal("beep_buzzer_success", Reader.Message("/reader/module/098beep_buzzer"));
            string log = Reader.LogSince(mark);
            Assert.Contains("buzzer on", log);
            Assert.Contains("buzzer off", log);
        }

        [Fact]
        public void SerialCloseClosesThePortAndInitHttpApiOpensItAgain()
        {
            Assert.Equal("serial_close_success", Reader.Message("/reader/module/099serial_close"));
            Assert.Equal("closed", Reader.Call("/reader/module/003status").Get("serial_status"));
            // A second close reports already closed instead of succeeding again.
            Assert.Equal("serial_close_already_closed", Reader.Message("/reader/module/099serial_close"));

            Assert.True(Reader.Api.InitHttpApi(Reader.Path));
            // Reading antenna power after the reopen shows the class is talking to the stub again.
            Assert.Equal("230", Reader.Call("/reader/antenna/1/007getconfig").Get("powerlevel"));
        }

        [Fact]
        public void RequestsOutsideTheApiAreRefused()
        {
            JsonElement outside = Reader.Call("/writer/module/003status");
            Assert.Equal("9991", outside.Get("response"));
            Assert.Equal("invalid_request", outside.Get("message"));

            // An unknown category and an unknown module command both give 9994. An unknown
            // antenna/common command instead reports unknown_parameter in its message.
            Assert.Equal("9994", Reader.Call("/reader/gpio/003status").Get("response"));
            Assert.Equal("9994", Reader.Call("/reader/module/000unknown").Get("response"));
            Assert.Equal("unknown_parameter", Reader.Message("/reader/antenna/common/000unknown"));
        }
    }
}
