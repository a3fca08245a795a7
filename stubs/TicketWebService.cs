// Stands for the outside ticket web service that validates the tickets read by Kimaldi readers
// (AccessTrack.validateWebServiceTicket). It answers from the tickets it is given: the rows of the
// table webServiceTickets (db/schema.sql); a ticket is valid when it is there.
using AccessLogic;

namespace TicketWebService
{
    /// <summary>
    /// The ticket web service's stand-in.
    /// </summary>
    public class TicketService
    {
        /// <summary>
        /// True when the ticket is one of the valid tickets.
        /// </summary>
        public bool ValidateTicket(string ticket)
        {
            bool valid = DataBase.Scalar("SELECT 1 FROM webServiceTickets WHERE ticket = @ticket", "@ticket", ticket) != null;
            AccessUtils.AccessUtils.Log.Info("TicketService: ticket " + ticket + (valid ? " valid" : " not valid"));
            return valid;
        }
    }
}
