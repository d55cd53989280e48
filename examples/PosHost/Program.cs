using System;
using System.IO;
using System.Text;
using MemoryCard;

namespace PosHost
{
    /// <summary>
    /// Does the point-of-sale program's part: creates a CardManager and, for each line on standard
    /// input, calls the method the line names with the arguments that follow and prints the
    /// returned string on one line. An argument written "" is the empty string.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            TextReader input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            CardManager card = new CardManager();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0)
                {
                    continue;
                }
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] == "\"\"")
                    {
                        a[i] = string.Empty;
                    }
                }
                Console.WriteLine(Call(card, a));
            }
        }

        /// <summary>
        /// Calls the method named by a[0] with the arguments that follow it.
        /// </summary>
        private static string Call(CardManager card, string[] a)
        {
            try
            {
                switch (a[0])
                {
                    case "Init":
                        return card.Init(a[1], a[2], a[3], a[4], a[5]);
                    case "Read":
                        return card.Read(a[1], a[2]);
                    case "Write":
                        return card.Write(a[1], a[2], a[3], a[4]);
                    case "MakCard":
                        return card.MakCard(a[1]);
                    case "BlankOut":
                        return card.BlankOut(a[1], a[2]);
                    case "SetIcrwPass":
                        return card.SetIcrwPass(a[1]);
                    case "GetKeyboardInput":
                        string input = string.Empty;
                        string result = card.GetKeyboardInput(ref input, int.Parse(a[1]));
                        return result + " input=" + input;
                    case "Setting":
                        return card.Setting(a[1]);
                    default:
                        return "unknown method " + a[0];
                }
            }
            catch (IndexOutOfRangeException)
            {
                return "missing arguments for " + a[0];
            }
        }
    }
}
