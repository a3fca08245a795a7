using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The employees' RFID cards (table RfidCards) and the return of visitors' cards.
    /// </summary>
    public class Cards
    {
        /// <summary>
        /// The employee's cards, active ones first: number, numberIntegration, customID, active.
        /// </summary>
        public DataTable GetEmployeeRFID_Card(string idEmployees)
        {
            return DataBase.GetTable("SELECT number, numberIntegration, customID, active FROM RfidCards WHERE idEmployees = @id ORDER BY active DESC, createdAt",
                "@id", idEmployees);
        }

        /// <summary>
        /// Gives a card to the employee with that number. card2 and cardType are what the terminal
        /// read besides the number; they are not kept.
        /// </summary>
        public void AddRFID_Card(int employeeNumber, string card, bool active, string idDevicesType, string card2, int cardType, int customID, string numberIntegration)
        {
            DataBase.Execute("INSERT INTO RfidCards (idRfidCards, idEmployees, number, numberIntegration, customID, active, idDevicesType, createdAt)" +
                " SELECT @id, idEmployees, @card, @integ, @custom, @active, @type, NOW() FROM Employees WHERE number = @emp",
                "@id", Guid.NewGuid().ToString(), "@card", card, "@integ", numberIntegration ?? "", "@custom", customID,
                "@active", active, "@type", idDevicesType, "@emp", employeeNumber);
        }

        /// <summary>
        /// Marks the visitor's card requisition returned; the card number is added to returned when it was.
        /// </summary>
        public void ReturnCard(ArrayList returned, string cardNumber, string idVisitors, string idVisitorCardRequisition)
        {
            int n = DataBase.Execute("UPDATE VisitorCardRequisition SET returned = 1, returnDate = NOW() WHERE idVisitorCardRequisition = @req AND idVisitors = @vis AND cardNumber = @card AND returned = 0",
                "@req", idVisitorCardRequisition, "@vis", idVisitors, "@card", cardNumber);
            if (n > 0)
                returned.Add(cardNumber);
        }
    }
}
