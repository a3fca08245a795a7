using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A card lent to a visitor (table VisitorCardRequisition): valid from startDate to endDate
    /// until it is returned, with the credit and debit charged to it.
    /// </summary>
    public class CardRequisition
    {
        private int _visitorNumber = -1;
        private string _cardNumber = "";
        private DateTime _startDate;
        private DateTime _endDate;

        /// <summary>
        /// Number of the visitor holding the card loaded by GetVisitorCardRequisition, -1 when none.
        /// </summary>
        public int VisitorNumber { get { return _visitorNumber; } }

        /// <summary>
        /// The card loaded by GetVisitorCardRequisition, "" when none.
        /// </summary>
        public string CardNumber { get { return _cardNumber; } }

        /// <summary>
        /// True when a requisition is loaded and date is inside its validity.
        /// </summary>
        internal bool IsValidAt(DateTime date)
        {
            return _cardNumber != "" && date >= _startDate && date <= _endDate;
        }

        /// <summary>
        /// Loads the latest requisition of the card that is not returned (onlyValid: and valid now).
        /// </summary>
        public void GetVisitorCardRequisition(string cardNumber, bool onlyValid)
        {
            _visitorNumber = -1;
            _cardNumber = "";
            DataTable dt = DataBase.GetTable("SELECT v.number, r.cardNumber, r.startDate, r.endDate FROM VisitorCardRequisition r JOIN Visitors v ON v.idVisitors = r.idVisitors" +
                " WHERE r.cardNumber = @card AND r.returned = 0" + (onlyValid ? " AND NOW() BETWEEN r.startDate AND r.endDate" : "") + " ORDER BY r.startDate DESC LIMIT 1",
                "@card", cardNumber);
            if (dt.Rows.Count == 0)
                return;
            _visitorNumber = Convert.ToInt32(dt.Rows[0]["number"]);
            _cardNumber = dt.Rows[0]["cardNumber"].ToString();
            _startDate = Convert.ToDateTime(dt.Rows[0]["startDate"]);
            _endDate = Convert.ToDateTime(dt.Rows[0]["endDate"]);
        }

        /// <summary>
        /// The requisition with that id: cardNumber, idVisitors, startDate, endDate, returned.
        /// </summary>
        public DataTable GetVisitorCardRequisition(string idVisitorCardRequisition)
        {
            return DataBase.GetTable("SELECT cardNumber, idVisitors, startDate, endDate, returned FROM VisitorCardRequisition WHERE idVisitorCardRequisition = @id",
                "@id", idVisitorCardRequisition);
        }

        /// <summary>
        /// Lends the card to the visitor from start to end; returns the new id, "-1" on error.
        /// card2 and cardType are what the terminal read besides the number; they are not kept.
        /// </summary>
        public string AddVisitorRFIDcardRequisition(string cardNumber, DateTime start, string idVisitors, string idDevicesType, string card2, int cardType, DateTime end)
        {
            try
            {
                string id = Guid.NewGuid().ToString();
                DataBase.Execute("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, idDevicesType, startDate, endDate) VALUES (@id, @vis, @card, @type, @start, @end)",
                    "@id", id, "@vis", idVisitors, "@card", cardNumber, "@type", idDevicesType, "@start", start, "@end", end);
                return id;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("AddVisitorRFIDcardRequisition", err);
                return "-1";
            }
        }

        /// <summary>
        /// Makes the requisition the visitor's current card.
        /// </summary>
        public void UpdateVisitorRfidCardRequisiton(string idVisitorCardRequisition, string idVisitors)
        {
            DataBase.Execute("UPDATE Visitors SET idVisitorCardRequisition = @req WHERE idVisitors = @vis",
                "@req", idVisitorCardRequisition, "@vis", idVisitors);
        }

        /// <summary>
        /// Charges the card with the credit and debit of the visitor's account.
        /// </summary>
        public bool ChargeVisitorCard(decimal credit, decimal debit, string idVisitorCardRequisition)
        {
            return DataBase.Execute("UPDATE VisitorCardRequisition SET credit = @c, debit = @d WHERE idVisitorCardRequisition = @id",
                "@c", credit, "@d", debit, "@id", idVisitorCardRequisition) > 0;
        }

        /// <summary>
        /// The cards lent and not returned: cardNumber, idVisitorCardRequisition.
        /// </summary>
        public DataTable GetAllVisitorsUnreturnedCard()
        {
            return DataBase.GetTable("SELECT cardNumber, idVisitorCardRequisition FROM VisitorCardRequisition WHERE returned = 0");
        }
    }
}
