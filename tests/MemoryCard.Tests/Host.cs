using System;
using System.IO;
using Xunit;

// McContext is one shared instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoryCard.Tests
{
    /// <summary>
    /// Does what the point-of-sale program does before it calls CardManager: an application
    /// folder with MemoryCard.ini naming the reader.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// A new folder whose MemoryCard.ini [ICCard] holds the given reader settings; a null
        /// reader type leaves the file out.
        /// </summary>
        internal static string AppDir(string rwType, string port = "USB", string cardType = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (rwType != null)
            {
                File.WriteAllText(Path.Combine(dir, "MemoryCard.ini"), "[ICCard]\nvip_viptype=" + rwType
                    + "\nvip_com=" + port + "\nvip_baud=9600\npos_sav_ictype=" + cardType + "\n");
            }
            return dir;
        }

        /// <summary>
        /// A CardManager initialised for the reader type, with the given keys.
        /// </summary>
        internal static CardManager Init(string rwType, string basePWD = "", string M1PWD = "")
        {
            CardManager card = new CardManager();
            Assert.Equal("0", card.Init("zm9", basePWD, M1PWD, "", AppDir(rwType)));
            return card;
        }

        /// <summary>
        /// One round trip on the reader: makes a card with the working key M1PWD, writes the card
        /// number, balance and PIN and reads each back, then blanks the card out. Blanked out, the
        /// working key no longer opens it, MakCard works on it again with the factory key and finds
        /// its blocks cleared; a last BlankOut leaves it new for the next test.
        /// </summary>
        internal static void RoundTrip(string rwType, string M1PWD = "135790")
        {
            CardManager card = Init(rwType, "", M1PWD);
            MakeAndFill(card);
            Assert.Equal("0", card.BlankOut("8800123", "1"));
            Assert.StartsWith("失败#", card.Read("0", "1"));
            Assert.Equal("0", card.MakCard("1"));
            Assert.Equal("", card.Read("0", "1"));
            Assert.Equal("0", card.BlankOut("", "1"));
        }

        /// <summary>
        /// Makes a card, writes the card number 8800123, balance and PIN, and reads each back.
        /// </summary>
        internal static void MakeAndFill(CardManager card)
        {
            Assert.Equal("0", card.MakCard("1"));
            Assert.Equal("0", card.Write("", "8800123", "0", "1"));
            Assert.Equal("0", card.Write("8800123", "12.5", "1", "1"));
            Assert.Equal("0", card.Write("8800123", "2468", "2", "1"));
            Assert.Equal("8800123", card.Read("0", "1"));
            Assert.Equal("12.5", card.Read("1", "1"));
            Assert.Equal("2468", card.Read("2", "1"));
        }

        /// <summary>
        /// Writes the card number 8800123 on the card, then a balance for another number, which
        /// the reader refuses, leaving the balance 0.
        /// </summary>
        internal static void RefusesBalanceForAnotherNumber(CardManager card)
        {
            Assert.Equal("0", card.Write("", "8800123", "0", "1"));
            Assert.Contains("不一致", card.Write("8800999", "12.5", "1", "1"));
            Assert.Equal("0", card.Read("1", "1"));
        }
    }
}
