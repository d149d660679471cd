// Stand-in for the Economy Overhaul mod's loans and trade office: the loans of a world, each the
// coins owed for it and the financed cargo (the items' saveable instance ids) it paid for, kept in
// the world's save (GameState.modData) so they load with it; and the office's own state, the CEO
// balance and its order book, written to and read from bytes.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EconomyOverhaul
{
    public class Loan
    {
        public int id;
        /// <summary>The currency (PlayerGold.currency index) the loan is owed in.</summary>
        public int currency;
        public int owed;
        /// <summary>The saveable instance ids of the cargo it financed.</summary>
        public int[] cargo;
    }

    public static class Loans
    {
        /// <summary>The world's save entry: "id:currency:owed:cargo,cargo" a loan, ";" between them.</summary>
        private const string SaveKey = "EconomyOverhaul.Loans";

        /// <summary>The loans of the world played, oldest first.</summary>
        public static List<Loan> Book()
        {
            var book = new List<Loan>();
            if (GameState.modData == null || !GameState.modData.TryGetValue(SaveKey, out string text) || string.IsNullOrEmpty(text))
                return book;
            foreach (string entry in text.Split(';'))
            {
                string[] parts = entry.Split(':');
                book.Add(new Loan
                {
                    id = Number(parts[0]),
                    currency = Number(parts[1]),
                    owed = Number(parts[2]),
                    cargo = parts[3].Length == 0 ? new int[0] : parts[3].Split(',').Select(Number).ToArray(),
                });
            }
            return book;
        }

        public static bool IsFinanced(int instanceId) => Book().Any(loan => loan.cargo.Contains(instanceId));

        /// <summary>The loan is off the book, and its cargo no longer financed.</summary>
        public static void Close(int id)
        {
            List<Loan> book = Book();
            book.RemoveAll(loan => loan.id == id);
            Keep(book);
        }

        internal static Loan Open(int currency, int owed, int[] cargo)
        {
            List<Loan> book = Book();
            var loan = new Loan { id = book.Count == 0 ? 1 : book.Max(l => l.id) + 1, currency = currency, owed = owed, cargo = cargo };
            book.Add(loan);
            Keep(book);
            return loan;
        }

        private static void Keep(List<Loan> book)
        {
            if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
            if (book.Count == 0)
            {
                GameState.modData.Remove(SaveKey);
                return;
            }
            GameState.modData[SaveKey] = string.Join(";", book.Select(loan => string.Join(":",
                loan.id.ToString(CultureInfo.InvariantCulture), loan.currency.ToString(CultureInfo.InvariantCulture),
                loan.owed.ToString(CultureInfo.InvariantCulture),
                string.Join(",", loan.cargo.Select(id => id.ToString(CultureInfo.InvariantCulture))))));
        }

        private static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>The trade office's books: the company's money (the CEO balance) and its orders.</summary>
    public static class Office
    {
        public static int balance;
        /// <summary>The order book, oldest first.</summary>
        public static List<string> orders = new List<string>();

        public static byte[] Save()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(balance);
                writer.Write(orders.Count);
                foreach (string order in orders) writer.Write(order);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void Load(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                int read = reader.ReadInt32();
                var list = new List<string>();
                for (int count = reader.ReadInt32(); count > 0; count--) list.Add(reader.ReadString());
                balance = read;
                orders = list;
            }
        }
    }
}
