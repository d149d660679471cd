/*
 * Writes and reads one port trade as a fixed-order binary record: two ids, a flag, three counted
 * line lists, a byte-counted shared wallet, an optional economy change, then a byte-counted
 * personal wallet. Serialize and Read must keep the same field order, since nothing in the stream
 * labels the fields. Read also parses profile packets, where the personal wallet and a trailing
 * flag may be missing; that is accepted only when profile is true. Each count is checked against
 * the bytes left, so a bad count fails before a large array is allocated.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    // A trade at a port: purchased items, sold items, the resulting market
    // effects and the wallets after the trade.
    public sealed class TradePurchaseMsg : INetMessage
    {
        /// <summary>
        /// Caps each of the three line lists on both write and read, well inside the ushort range
        /// that PutCount writes.
        /// </summary>
        const int MaxLines = 512;

        public MsgType Type => MsgType.TradePurchase;

        public Guid World;
        public Guid Trade;
        public TradePurchaseLine[] Purchases = Array.Empty<TradePurchaseLine>();

        public TradeSaleLine[] Sales = Array.Empty<TradeSaleLine>();
        public TradeMarketEffect[] Market = Array.Empty<TradeMarketEffect>();
        public int[] SharedWallet = Array.Empty<int>();
        public int[] PersonalWallet = Array.Empty<int>();
        // Optional economy change sent along with the trade.
        public EconomyDeltaMsg Overhaul;
        public bool BetterTradeBook;

        // Set only while reading a profile packet; never serialized.
        internal bool PersonalWalletUnknown;

        public void Serialize(NetDataWriter writer)
        {
            writer.Put(World.ToByteArray());
            writer.Put(Trade.ToByteArray());
            writer.Put(BetterTradeBook);
            // Each purchase line is written as the author id, the item in FishCatchMsg form, then
            // the cargo port, which is the order Read expects.
            PutCount(writer, Purchases.Length);
            foreach (TradePurchaseLine line in Purchases)
            {
                writer.Put(line.Author.ToByteArray());
                line.Item.Serialize(writer);
                writer.Put(line.CargoPort);
            }
            PutCount(writer, Sales.Length);
            foreach (TradeSaleLine sale in Sales)
            {
                writer.Put(sale.Author.ToByteArray());
                writer.Put(sale.Instance);
                writer.Put(sale.Prefab);
            }
            PutCount(writer, Market.Length);
            foreach (TradeMarketEffect effect in Market)
            {
                writer.Put(effect.Port);
                writer.Put(effect.Good);
                writer.Put(effect.Supply);
                writer.Put(effect.Traded);
            }
            // The wallet count is written as a single byte, so a wallet of more than 255 entries
            // throws rather than writing a wrapped count.
            if (SharedWallet.Length > byte.MaxValue)
            {
                throw new InvalidDataException("too many trade currencies");
            }
            writer.Put((byte)SharedWallet.Length);
            foreach (int value in SharedWallet)
            {
                writer.Put(value);
            }
            // A bool marks whether an economy change follows, so Read knows whether to parse one.
            writer.Put(Overhaul != null);
            Overhaul?.Serialize(writer);
            if (PersonalWallet.Length > byte.MaxValue)
            {
                throw new InvalidDataException("too many trade currencies");
            }
            writer.Put((byte)PersonalWallet.Length);
            foreach (int value in PersonalWallet)
            {
                writer.Put(value);
            }
        }

        /// <summary>
        /// Plain message reads take the non-profile path, so every field up to the personal wallet
        /// must be present.
        /// </summary>
        public void Deserialize(NetDataReader reader)
        {
            Read(reader, false);
        }

        internal void Read(NetDataReader reader, bool profile)
        {
            World = TradeSaleMsg.ReadId(reader);
            Trade = TradeSaleMsg.ReadId(reader);
            BetterTradeBook = reader.GetBool();
            int count = Count(reader, 24);
            Purchases = new TradePurchaseLine[count];
            for (int i = 0; i < count; i++)
            {
                Guid author = TradeSaleMsg.ReadId(reader);
                FishCatchMsg item = new FishCatchMsg();
                item.Deserialize(reader);
                Purchases[i] = new TradePurchaseLine
                {
                    Author = author,
                    Item = item,
                    CargoPort = reader.GetInt()
                };
            }

            count = Count(reader, 24);
            Sales = new TradeSaleLine[count];
            for (int i = 0; i < count; i++)
            {
                Sales[i] = new TradeSaleLine
                {
                    Author = TradeSaleMsg.ReadId(reader),
                    Instance = reader.GetInt(),
                    Prefab = reader.GetInt()
                };
            }

            // A market effect is two shorts and two floats, exactly 12 bytes, so 12 is the
            // per-line minimum given to Count.
            count = Count(reader, 12);
            Market = new TradeMarketEffect[count];
            for (int i = 0; i < count; i++)
            {
                Market[i] = new TradeMarketEffect
                {
                    Port = reader.GetShort(),
                    Good = reader.GetShort(),
                    Supply = reader.GetFloat(),
                    Traded = reader.GetFloat()
                };
            }

            // Example: a count byte of 3 with 8 bytes left gives 3 > 8 / 4 = 2, so the read throws
            // instead of failing partway through the loop.
            int wallet = reader.GetByte();
            if (wallet > reader.AvailableBytes / sizeof(int))
            {
                throw new InvalidDataException("truncated trade wallet");
            }
            SharedWallet = new int[wallet];
            for (int i = 0; i < wallet; i++)
            {
                SharedWallet[i] = reader.GetInt();
            }
            if (reader.GetBool())
            {
                Overhaul = new EconomyDeltaMsg();
                Overhaul.Deserialize(reader);
            }
            // In a profile read, running out of bytes here means no personal wallet was sent, and
            // PersonalWallet keeps its current value, which is empty on a new instance.
            if (profile && reader.AvailableBytes == 0)
            {
                // No personal wallet follows; it is unknown when the shared
                // wallet is empty as well.
                PersonalWalletUnknown = SharedWallet.Length == 0;
                return;
            }

            int personal = reader.GetByte();
            if (personal > reader.AvailableBytes / sizeof(int))
            {
                throw new InvalidDataException("truncated personal trade wallet");
            }
            PersonalWallet = new int[personal];
            for (int i = 0; i < personal; i++)
            {
                PersonalWallet[i] = reader.GetInt();
            }
            // Only profile reads take a trailing flag that says whether the personal wallet is
            // unknown; in a plain read any extra bytes are left unread.
            if (profile && reader.AvailableBytes != 0)
            {
                PersonalWalletUnknown = reader.GetBool();
            }
        }

        /// <summary>
        /// Keeps the writer within the limit that Count enforces, so a list this side sends is not
        /// rejected for its length.
        /// </summary>
        private static void PutCount(NetDataWriter writer, int count)
        {
            if (count > MaxLines)
            {
                throw new InvalidDataException("too many trade lines");
            }
            writer.Put((ushort)count);
        }

        /// <summary>
        /// Example: a count of 100 with minimumBytes 24 needs 2400 bytes; with 1000 left, 1000 / 24
        /// rounds down to 41, and the count is rejected.
        /// </summary>
        private static int Count(NetDataReader reader, int minimumBytes)
        {
            ushort count = reader.GetUShort();
            if (count > MaxLines || count > reader.AvailableBytes / minimumBytes)
            {
                throw new InvalidDataException("invalid trade line count");
            }
            return count;
        }
    }
}
