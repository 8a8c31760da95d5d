/*
 * Checks antenna settings of the reader class through request URLs. Each setconfig is followed by
 * a getconfig whose fields must show the values set, sometimes in another form: target 1 reads
 * back as B, and power level names read back as numbers. Other tests check that out-of-range
 * values and bad filter numbers or masks are refused with a message naming the field. The rest
 * cover the population-to-Q rule and the static frame builder Generate_Tx_String.
 */
using System.Text.Json;
using BRIVOVAN;
using Xunit;

namespace Tests
{
    public class AntennaTests
    {
        [Fact]
        public void CommonSettingsReadBackFromTheReader()
        {
            JsonElement set = Reader.Call("/reader/antenna/common/006setconfig?session=2&Q_value=4&min_q=2&max_q=7&channelindex=5&modeindex=2&anticollision=0&target=1&toggle=1");
            Assert.Equal("antenna_common_setconfig_success", set.Get("message"));
            Assert.Equal("5", set.Get("channelindex"));

            JsonElement get = Reader.Call("/reader/antenna/common/005getconfig");
            Assert.Equal("2", get.Get("session"));
            Assert.Equal("4", get.Get("Q_value"));
            Assert.Equal("2", get.Get("min_q"));
            Assert.Equal("7", get.Get("max_q"));
            Assert.Equal("B", get.Get("target"));
            Assert.Equal("Every_Inventory_Round", get.Get("toggle"));
            Assert.Equal("5", get.Get("channelindex"));
            // These two fields are not set by those names: after channelindex=5 and
            // anticollision=0, the test expects hopping disabled and Manual mode.
            Assert.Equal("disabled", get.Get("freq. hopping"));
            Assert.Equal("Manual mode", get.Get("anticollision_mode"));
        }

        [Fact]
        public void AntennaSettingsReadBackFromTheReader()
        {
            // (min_powerlevel) and (max_powerlevel) are names rather than numbers. They read back
            // as 130 and 230, and 231 is refused in the range test below.
            JsonElement set = Reader.Call("/reader/antenna/1/008setconfig?powerlevel=(min_powerlevel)&dwelltime=1000&idletime=200&carriersensetime=20");
            Assert.Equal("antenna_1_setconfig_success", set.Get("message"));

            JsonElement get = Reader.Call("/reader/antenna/1/007getconfig");
            Assert.Equal("130", get.Get("powerlevel"));
            Assert.Equal("1000", get.Get("dwelltime"));
            Assert.Equal("200", get.Get("idletime"));
            Assert.Equal("20", get.Get("carriersensetime"));

            Reader.Call("/reader/antenna/1/008setconfig?powerlevel=(max_powerlevel)");
            Assert.Equal("230", Reader.Call("/reader/antenna/1/007getconfig").Get("powerlevel"));
        }

        [Fact]
        public void FilterKeepsWhatWasSet()
        {
            JsonElement set = Reader.Call("/reader/antenna/common/filter/3/010setconfig?filterstatus=1&f_session=2&f_memorybank=2&f_action=4&f_startbit=32&f_mask=E280");
            Assert.Equal("antenna_common_filter_3_setconfig_success", set.Get("message"));

            JsonElement get = Reader.Call("/reader/antenna/common/filter/3/009getconfig");
            Assert.Equal("1", get.Get("filterstatus"));
            Assert.Equal("2", get.Get("f_session"));
            Assert.Equal("2", get.Get("f_memorybank"));
            Assert.Equal("4", get.Get("f_action"));
            Assert.Equal("32", get.Get("f_startbit"));
            Assert.Equal("E280", get.Get("f_mask"));
            // f_masklen_bit is derived from the mask: E280 has 4 hex digits, and 4 × 4 gives 16
            // bits.
            Assert.Equal("16", get.Get("f_masklen_bit"));
        }

        [Fact]
        public void FilterNumberAndMaskAreChecked()
        {
            Assert.Equal("invalid_parameter_ERROR_in_filter_number", Reader.Message("/reader/antenna/common/filter/9/009getconfig"));
            Assert.Equal("invalid_parameter_ERROR_in_filter_number", Reader.Message("/reader/antenna/common/filter/0/010setconfig?filterstatus=1"));
            // E28 has an odd number of digits and G2 has a non-hex digit; after both refusals,
            // filter 2's mask still reads 00.
            Assert.Equal("invalid_parameter_ERROR_in_f_mask", Reader.Message("/reader/antenna/common/filter/2/010setconfig?f_mask=E28"));
            Assert.Equal("invalid_parameter_ERROR_in_f_mask", Reader.Message("/reader/antenna/common/filter/2/010setconfig?f_mask=G2"));
            Assert.Equal("00", Reader.Call("/reader/antenna/common/filter/2/009getconfig").Get("f_mask"));
        }

        [Fact]
        public void SettingsOutOfRangeAreRefused()
        {
            Assert.Equal("invalid_parameter_ERROR_in_session", Reader.Message("/reader/antenna/common/006setconfig?session=5"));
            // A Q_value of 6 above max_q 5 is reported against max_q, not against Q_value.
            Assert.Equal("invalid_parameter_ERROR_in_max_q", Reader.Message("/reader/antenna/common/006setconfig?session=1&Q_value=6&min_q=0&max_q=5"));
            Assert.Equal("invalid_parameter_ERROR_in_channelindex", Reader.Message("/reader/antenna/common/006setconfig?session=1&channelindex=17"));
            Assert.Equal("invalid_parameter_ERROR_in_powerlevel", Reader.Message("/reader/antenna/1/008setconfig?powerlevel=231"));
            Assert.Equal("invalid_parameter_ERROR_in_dwelltime", Reader.Message("/reader/antenna/1/008setconfig?dwelltime=9"));
        }

        // population から Q を決める規則: log2(population) を小数一桁に切り捨てて区切る。
        [Theory]
        [InlineData("1", "0")]
        [InlineData("2", "1")]
        [InlineData("6", "2")]
        [InlineData("7", "3")]
        [InlineData("1000", "10")]
        public void PopulationSetsQ(string population, string q)
        {
            // min_q 0 and max_q 10 keep every expected Q in range. Traced: log2 6 ≈ 2.58 cuts to
            // 2.5 and gives 2; log2 7 ≈ 2.81 cuts to 2.8 and gives 3; log2 1000 ≈ 9.97 cuts to 9.9
            // and gives 10.
            Reader.Call("/reader/antenna/common/006setconfig?session=1&min_q=0&max_q=10&population=" + population);
            Assert.Equal(q, Reader.Call("/reader/antenna/common/005getconfig").Get("Q_value"));
        }

        [Fact]
        public void TxFrameCarriesLengthEndMarkAndCrc()
        {
            // The frame is start BB, type 00, code 16, length 00 02, payload 00 E6, end mark 7E,
            // then two CRC bytes. A null payload gives length 00 00 and goes straight to 7E.
            Assert.Equal("BB 00 16 00 02 00 E6 7E AE 8E", RsClass_RWLU300x.Generate_Tx_String("16", "00 E6"));
            Assert.Equal("BB 00 0D 00 00 7E B7 D3", RsClass_RWLU300x.Generate_Tx_String("0D", null));
        }
    }
}
