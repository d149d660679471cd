using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The bridge to Economy Overhaul: its markets, exchange rates, demand events and port bonuses,
    /// which MarketSync shares; its loans, whose financed cargo FinancedCargoSync locks for a guest as
    /// on the host; and its trade office, which OfficeStateSync shares. The mod is found among the
    /// loaded plug-ins under its GUID and reached by reflection. Each part binds on its own: without
    /// the mod, or without a part's members in the version installed, that part's members find no
    /// mod state to read (null, none, NaN, false) and none to write to, and MarketSync and the cargo
    /// trades keep to the game's own markets.
    /// </summary>
    internal static class EconomyOverhaulCompat
    {
        internal const string Guid = "DogEggz.EconomyOverhaul";

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static bool _bound;
        private static bool _markets, _loans, _office;
        private static CoopLog.Repeat _failures;

        // The exchange: the day last closed, the rates and their history, and the flows of the day.
        private static FieldInfo _fxDay, _rates, _basis, _smooth, _closes, _cargoFlow, _shopFlow, _rateFlow;
        // The demand events, each port's bonus, and the prices and trade book that show them.
        private static Type _eventType;
        private static FieldInfo _events, _eventId, _eventDemand, _eventProducer, _eventGood, _eventStart, _eventAmount, _eventAdded;
        private static FieldInfo _bonus;
        private static MethodInfo _scores, _check, _reprice, _refreshBook;
        // The loans and their financed cargo.
        private static MethodInfo _loanBook, _isFinanced, _closeLoan;
        private static FieldInfo _loanId, _loanCargo;
        // The trade office's books.
        private static MethodInfo _saveOffice, _loadOffice;

        /// <summary>Economy Overhaul is installed.</summary>
        internal static bool Present => Bind();

        /// <summary>Economy Overhaul runs the markets here: it is installed and its markets are bound.</summary>
        internal static bool MarketsOn => Bind() && _markets;

        /// <summary>
        /// Finds the mod and binds its members, once it is found. Until then every call looks again,
        /// since the mod may load after this plug-in.
        /// </summary>
        private static bool Bind()
        {
            if (_bound) return true;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info?.Instance == null) return false;
            _bound = true;
            try
            {
                Assembly mod = info.Instance.GetType().Assembly;
                Type exchange = mod.GetType("EconomyOverhaul.Exchange");
                _fxDay = Static(exchange, "day");
                _rates = Static(exchange, "rates");
                _basis = Static(exchange, "basis");
                _smooth = Static(exchange, "smooth");
                _closes = Static(exchange, "closes");
                _cargoFlow = Static(exchange, "cargoFlow");
                _shopFlow = Static(exchange, "shopFlow");
                _rateFlow = Static(exchange, "rateFlow");

                Type demand = mod.GetType("EconomyOverhaul.Demand");
                _eventType = mod.GetType("EconomyOverhaul.DemandEvent");
                _events = Static(demand, "events");
                _eventId = Field(_eventType, "id");
                _eventDemand = Field(_eventType, "demandPort");
                _eventProducer = Field(_eventType, "producerPort");
                _eventGood = Field(_eventType, "good");
                _eventStart = Field(_eventType, "startDay");
                _eventAmount = Field(_eventType, "amount");
                _eventAdded = Field(_eventType, "added");
                _scores = demand?.GetMethod("Scores", Statics, null, Type.EmptyTypes, null);
                _check = demand?.GetMethod("Check", Statics, null, new[] { typeof(int), typeof(int) }, null);

                Type markets = mod.GetType("EconomyOverhaul.Markets");
                _bonus = Static(markets, "bonus");
                _reprice = markets?.GetMethod("Reprice", Statics, null, new[] { typeof(IslandMarket) }, null);
                _refreshBook = mod.GetType("EconomyOverhaul.TradeBook")?.GetMethod("Refresh", Statics, null, Type.EmptyTypes, null);

                Type loans = mod.GetType("EconomyOverhaul.Loans");
                Type loan = mod.GetType("EconomyOverhaul.Loan");
                _loanBook = loans?.GetMethod("Book", Statics, null, Type.EmptyTypes, null);
                _isFinanced = loans?.GetMethod("IsFinanced", Statics, null, new[] { typeof(int) }, null);
                _closeLoan = loans?.GetMethod("Close", Statics, null, new[] { typeof(int) }, null);
                _loanId = Field(loan, "id");
                _loanCargo = Field(loan, "cargo");

                Type office = mod.GetType("EconomyOverhaul.Office");
                _saveOffice = office?.GetMethod("Save", Statics, null, Type.EmptyTypes, null);
                _loadOffice = office?.GetMethod("Load", Statics, null, new[] { typeof(byte[]) }, null);

                _markets = All(_fxDay, _rates, _basis, _smooth, _closes, _cargoFlow, _shopFlow, _rateFlow, _eventType, _events,
                    _eventId, _eventDemand, _eventProducer, _eventGood, _eventStart, _eventAmount, _eventAdded, _scores, _check,
                    _bonus, _reprice, _refreshBook);
                _loans = All(_loanBook, _isFinanced, _closeLoan, _loanId, _loanCargo);
                _office = All(_saveOffice, _loadOffice);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[Economy] Economy Overhaul's members could not be read: " + e.Message);
            }
            Plugin.Logger.LogInfo("[Economy] Economy Overhaul found: markets " + (_markets ? "shared" : "not bound")
                + ", financed cargo " + (_loans ? "locked" : "not bound") + ", trade office " + (_office ? "shared" : "not bound"));
            return true;
        }

        private static FieldInfo Static(Type type, string name) => type?.GetField(name, Statics);

        private static FieldInfo Field(Type type, string name) => type?.GetField(name, Members);

        private static bool All(params object[] members) => Array.IndexOf(members, null) < 0;

        private static void Fail(string what, Exception error)
        {
            Exception cause = error is TargetInvocationException call && call.InnerException != null ? call.InnerException : error;
            Plugin.Logger.ReportError("[Economy] " + what, cause, ref _failures);
        }

        // ----- the exchange -----

        /// <summary>
        /// The mod's exchange rates and their history (copies), and a fingerprint of them to compare
        /// with the last one sent: the day, then every value in a row. Null, nothing to send, without
        /// the mod's markets.
        /// </summary>
        internal static double[] ReadFx(out int day, out double[] rates, out double[] basis,
            out double[] smooth, out double[] closes)
        {
            day = 0;
            rates = basis = smooth = closes = null;
            if (!MarketsOn) return null;
            try
            {
                int fxDay = Convert.ToInt32(_fxDay.GetValue(null));
                double[] r = Copy(_rates), b = Copy(_basis), s = Copy(_smooth), c = Copy(_closes);
                if (r == null || b == null || s == null || c == null) return null;
                var fingerprint = new List<double>(1 + r.Length + b.Length + s.Length + c.Length) { fxDay };
                fingerprint.AddRange(r);
                fingerprint.AddRange(b);
                fingerprint.AddRange(s);
                fingerprint.AddRange(c);
                day = fxDay;
                rates = r;
                basis = b;
                smooth = s;
                closes = c;
                return fingerprint.ToArray();
            }
            catch (Exception e)
            {
                Fail("reading the exchange rates", e);
                return null;
            }
        }

        /// <summary>Puts the host's exchange rates and their history in place of the mod's here.</summary>
        internal static void WriteFx(int day, double[] rates, double[] basis, double[] smooth, double[] closes)
        {
            if (!MarketsOn) return;
            try
            {
                _fxDay.SetValue(null, day);
                _rates.SetValue(null, rates);
                _basis.SetValue(null, basis);
                _smooth.SetValue(null, smooth);
                _closes.SetValue(null, closes);
            }
            catch (Exception e) { Fail("writing the exchange rates", e); }
        }

        /// <summary>The mod's flows of the day (copies): cargo, shops and the rates themselves; null without its markets.</summary>
        internal static void ReadFxQueues(out double[] cargo, out double[] shops, out double[] rates)
        {
            cargo = shops = rates = null;
            if (!MarketsOn) return;
            try
            {
                cargo = Copy(_cargoFlow);
                shops = Copy(_shopFlow);
                rates = Copy(_rateFlow);
            }
            catch (Exception e)
            {
                cargo = shops = rates = null;
                Fail("reading the exchange flows", e);
            }
        }

        /// <summary>Adds a trade's cargo, shop and rate changes to the mod's flows of the day, value by value.</summary>
        internal static void AddFx(double[] cargo, double[] shops, double[] rates)
        {
            if (!MarketsOn) return;
            try
            {
                Add(_cargoFlow, cargo);
                Add(_shopFlow, shops);
                Add(_rateFlow, rates);
            }
            catch (Exception e) { Fail("adding to the exchange flows", e); }
        }

        private static double[] Copy(FieldInfo field) => (field.GetValue(null) as double[])?.Clone() as double[];

        private static void Add(FieldInfo field, double[] change)
        {
            if (change == null || !(field.GetValue(null) is double[] flow)) return;
            for (int i = 0; i < flow.Length && i < change.Length; i++) flow[i] += change[i];
        }

        // ----- the demand events -----

        /// <summary>The mod's demand events, and its score of each to compare with the last sent: none without its markets.</summary>
        internal static MarketEvent[] ReadDemand(out double[] scores)
        {
            scores = null;
            if (!MarketsOn) return Array.Empty<MarketEvent>();
            try
            {
                var list = (IList)_events.GetValue(null);
                var events = new MarketEvent[list?.Count ?? 0];
                for (int i = 0; i < events.Length; i++)
                {
                    object e = list[i];
                    events[i] = new MarketEvent
                    {
                        Id = Convert.ToInt32(_eventId.GetValue(e)),
                        Demand = (short)Convert.ToInt32(_eventDemand.GetValue(e)),
                        Producer = (short)Convert.ToInt32(_eventProducer.GetValue(e)),
                        Good = (short)Convert.ToInt32(_eventGood.GetValue(e)),
                        StartDay = Convert.ToInt32(_eventStart.GetValue(e)),
                        Amount = Convert.ToSingle(_eventAmount.GetValue(e)),
                        Added = Convert.ToSingle(_eventAdded.GetValue(e)),
                    };
                }
                scores = _scores.Invoke(null, null) as double[];
                return events;
            }
            catch (Exception e)
            {
                scores = null;
                Fail("reading the demand events", e);
                return Array.Empty<MarketEvent>();
            }
        }

        /// <summary>Puts the host's demand events in place of the mod's here.</summary>
        internal static void WriteDemand(MarketEvent[] events)
        {
            if (!MarketsOn || events == null) return;
            try
            {
                var list = (IList)Activator.CreateInstance(_events.FieldType);
                foreach (MarketEvent m in events)
                {
                    object e = Activator.CreateInstance(_eventType);
                    Set(_eventId, e, m.Id);
                    Set(_eventDemand, e, m.Demand);
                    Set(_eventProducer, e, m.Producer);
                    Set(_eventGood, e, m.Good);
                    Set(_eventStart, e, m.StartDay);
                    Set(_eventAmount, e, m.Amount);
                    Set(_eventAdded, e, m.Added);
                    list.Add(e);
                }
                _events.SetValue(null, list);
            }
            catch (Exception e) { Fail("writing the demand events", e); }
        }

        private static void Set(FieldInfo field, object target, object value) =>
            field.SetValue(target, Convert.ChangeType(value, field.FieldType));

        /// <summary>Has the mod check a stock change of the good at the port against its demand events.</summary>
        internal static void CheckDemand(int port, int good)
        {
            if (!MarketsOn) return;
            try { _check.Invoke(null, new object[] { port, good }); }
            catch (Exception e) { Fail("checking the demand events", e); }
        }

        // ----- the markets -----

        /// <summary>The port's price bonus (0 where the mod has none); NaN, none, without its markets.</summary>
        internal static float MarketBonus(int port)
        {
            if (!MarketsOn || port < 0) return float.NaN;
            try
            {
                float[] bonus = _bonus.GetValue(null) as float[];
                return bonus != null && port < bonus.Length ? bonus[port] : 0f;
            }
            catch (Exception e)
            {
                Fail("reading a market bonus", e);
                return float.NaN;
            }
        }

        /// <summary>Sets the port's price bonus; whether it changed.</summary>
        internal static bool SetMarketBonus(int port, float bonus)
        {
            if (!MarketsOn || port < 0) return false;
            try
            {
                float[] all = _bonus.GetValue(null) as float[] ?? new float[0];
                float before = port < all.Length ? all[port] : 0f;
                // Bit for bit, as MarketSync compares them: a NaN is no change from a NaN.
                if (before == bonus || (float.IsNaN(before) && float.IsNaN(bonus))) return false;
                if (port >= all.Length)
                {
                    Array.Resize(ref all, port + 1);
                    _bonus.SetValue(null, all);
                }
                all[port] = bonus;
                return true;
            }
            catch (Exception e)
            {
                Fail("setting a market bonus", e);
                return false;
            }
        }

        /// <summary>Has the mod price the market again from its stock; whether it did.</summary>
        internal static bool RefreshMarket(IslandMarket market)
        {
            if (!MarketsOn || market == null) return false;
            try
            {
                _reprice.Invoke(null, new object[] { market });
                return true;
            }
            catch (Exception e)
            {
                Fail("pricing a market", e);
                return false;
            }
        }

        /// <summary>Has the mod's trade book show the markets as they are now.</summary>
        internal static void RefreshTradeBook()
        {
            if (!MarketsOn) return;
            try { _refreshBook.Invoke(null, null); }
            catch (Exception e) { Fail("refreshing the trade book", e); }
        }

        // ----- the loans -----

        /// <summary>Fills the set with the saveable instance ids of the mod's financed cargo; whether the loans could be read.</summary>
        internal static bool ReadFinanced(HashSet<int> ids)
        {
            if (!Present || !_loans) return false;
            try
            {
                ids.Clear();
                foreach (object loan in (IEnumerable)_loanBook.Invoke(null, null))
                    foreach (object id in (IEnumerable)_loanCargo.GetValue(loan))
                        ids.Add(Convert.ToInt32(id));
                return true;
            }
            catch (Exception e)
            {
                Fail("reading the loans", e);
                return false;
            }
        }

        /// <summary>The item is financed cargo of a loan in this game's own books.</summary>
        internal static bool LocalFinanced(ShipItem item)
        {
            if (!Present || !_loans || item == null) return false;
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            if (saveable == null) return false;
            try { return (bool)_isFinanced.Invoke(null, new object[] { saveable.instanceId }); }
            catch (Exception e)
            {
                Fail("asking after financed cargo", e);
                return false;
            }
        }

        /// <summary>
        /// Closes the loans of this game's books whose cargo the host no longer finances (the
        /// financed set): they were settled on the host.
        /// </summary>
        internal static void ClearSettledLoans(HashSet<int> ids)
        {
            if (!Present || !_loans) return;
            try
            {
                var settled = new List<object>();
                foreach (object loan in (IEnumerable)_loanBook.Invoke(null, null))
                {
                    bool cargo = false, financed = false;
                    foreach (object id in (IEnumerable)_loanCargo.GetValue(loan))
                    {
                        cargo = true;
                        financed |= ids.Contains(Convert.ToInt32(id));
                    }
                    if (cargo && !financed) settled.Add(_loanId.GetValue(loan));
                }
                foreach (object id in settled) _closeLoan.Invoke(null, new[] { id });
            }
            catch (Exception e) { Fail("clearing settled loans", e); }
        }

        // ----- the trade office -----

        /// <summary>The trade office's state as the mod writes it; null without the mod's office.</summary>
        internal static byte[] ReadOffice()
        {
            if (!Present || !_office) return null;
            try { return _saveOffice.Invoke(null, null) as byte[]; }
            catch (Exception e)
            {
                Fail("reading the trade office", e);
                return null;
            }
        }

        /// <summary>Puts the host's trade office state in place of the mod's here.</summary>
        internal static void WriteOffice(byte[] data)
        {
            if (!Present || !_office || data == null) return;
            try { _loadOffice.Invoke(null, new object[] { data }); }
            catch (Exception e) { Fail("writing the trade office", e); }
        }
    }
}
