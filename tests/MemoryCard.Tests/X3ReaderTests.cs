using System;
using System.IO;
using Xunit;

namespace MemoryCard.Tests
{
    /// <summary>
    /// The two X3 readers: X3-U040NN (X3_U040NN on mwReader.dll, with a PIN pad) and X3-U110LM
    /// (X3_U110LM_M1 on mwpd_32.dll), each on the card of its stand-in in stubs/.
    /// </summary>
    public class X3ReaderTests
    {
        private const string U040NN = "明华澳汉X3-U040NN";
        private const string U110LM = "明华澳汉X3-U110LM";

        [Fact]
        public void U040NNRoundTrip()
        {
            Host.RoundTrip(U040NN);
        }

        /// <summary>
        /// X3_U040NN opens sector 2 with the working key, so a card made under one key refuses
        /// another.
        /// </summary>
        [Fact]
        public void U040NNRefusesAnotherKey()
        {
            Assert.Equal("0", Host.Init(U040NN, "", "135790").MakCard("1"));
            Assert.StartsWith("失败#密码验证失败#", Host.Init(U040NN, "", "246810").Read("0", "1"));
            Assert.Equal("0", Host.Init(U040NN, "", "135790").BlankOut("", "1"));
        }

        /// <summary>
        /// X3_U110LM_M1's MakCard leaves the card as it is and its BlankOut only clears the
        /// number, balance and PIN blocks.
        /// </summary>
        [Fact]
        public void U110LMRoundTrip()
        {
            CardManager card = Host.Init(U110LM, "", "135790");
            Host.MakeAndFill(card);
            Assert.Equal("0", card.BlankOut("8800123", "1"));
            Assert.Equal("", card.Read("0", "1"));
            Assert.Equal("0", card.Read("1", "1"));
            Assert.Equal("", card.Read("2", "1"));
        }

        /// <summary>
        /// Both classes read the card number first and refuse a balance for another number.
        /// </summary>
        [Theory]
        [InlineData(U040NN)]
        [InlineData(U110LM)]
        public void BalanceForAnotherCardIsRefused(string rwType)
        {
            CardManager card = Host.Init(rwType, "", "135790");
            Assert.Equal("0", card.MakCard("1"));
            Host.RefusesBalanceForAnotherNumber(card);
            Assert.Equal("0", card.BlankOut("8800123", "1"));
        }

        /// <summary>
        /// The PIN pad gives the keys typed, one entry a line of the file MWREADER_KEYPAD names,
        /// at most as many keys as asked for.
        /// </summary>
        [Fact]
        public void U040NNPinPadGivesTheTypedKeys()
        {
            string keys = Path.GetTempFileName();
            File.WriteAllText(keys, "1234\n567890\n");
            Environment.SetEnvironmentVariable("MWREADER_KEYPAD", keys);
            try
            {
                CardManager card = Host.Init(U040NN);
                string input = null;
                Assert.Equal("0", card.GetKeyboardInput(ref input, 4));
                Assert.Equal("1234", input);
                Assert.Equal("0", card.GetKeyboardInput(ref input, 4));
                Assert.Equal("5678", input);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MWREADER_KEYPAD", null);
            }
        }
    }
}
