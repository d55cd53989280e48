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
    }
}
