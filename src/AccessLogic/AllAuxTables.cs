using System;
using System.Data;

namespace AccessLogic
{
    /// <summary>
    /// The device command queue (table <c>commandsDevices</c>) that other applications fill. Each
    /// command type (<c>commandsDevicesType</c>) belongs to a group: 1 = grants, 8 = device commands.
    /// A command is pending until UpdateCommand stores its result.
    /// </summary>
    public class AllAuxTables
    {
        /// <summary>
        /// The commands of a group, oldest first. Dates (default = any), device and type ("" = any)
        /// narrow it; processed false gives the pending ones, true the done ones.
        /// </summary>
        public DataTable GetCommands(int commandGroup, DateTime from, DateTime to, string idDevice, string idCommandsDevicesType, bool processed)
        {
            return DataBase.GetTable("SELECT c.idCommandsDevices, c.idDevices, c.idCommandsDevicesType, c.command FROM commandsDevices c " +
                "JOIN commandsDevicesType t ON t.idCommandsDevicesType = c.idCommandsDevicesType " +
                "WHERE t.commandGroup = @group AND c.processed = @processed " +
                "AND (@from IS NULL OR c.createdAt >= @from) AND (@to IS NULL OR c.createdAt <= @to) " +
                "AND (@dev = '' OR c.idDevices = @dev) AND (@type = '' OR c.idCommandsDevicesType = @type) ORDER BY c.createdAt",
                "@group", commandGroup, "@processed", processed,
                "@from", from == default(DateTime) ? null : (object)from, "@to", to == default(DateTime) ? null : (object)to,
                "@dev", idDevice, "@type", idCommandsDevicesType);
        }

        /// <summary>
        /// Adds a pending command for a device.
        /// </summary>
        public void CreateCommand(string idDevice, string idCommandsDevicesType, string command, string idUser, string description)
        {
            DataBase.Execute("INSERT INTO commandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, description, idUsers, createdAt) " +
                "VALUES (UUID(), @dev, @type, @command, @description, @user, NOW())",
                "@dev", idDevice, "@type", idCommandsDevicesType, "@command", command, "@description", description, "@user", idUser);
        }

        /// <summary>
        /// Marks the command as taken now.
        /// </summary>
        public void UpdateCommandUpdatedAt(string idCommand)
        {
            DataBase.Execute("UPDATE commandsDevices SET updatedAt = NOW() WHERE idCommandsDevices = @id", "@id", idCommand);
        }

        /// <summary>
        /// Stores the command's result (1 = done well), error and response; the command is done.
        /// </summary>
        public void UpdateCommand(string idCommand, int result, string error, string response)
        {
            DataBase.Execute("UPDATE commandsDevices SET result = @result, error = @error, response = @response, processed = 1, updatedAt = NOW() " +
                "WHERE idCommandsDevices = @id", "@result", result, "@error", error, "@response", response, "@id", idCommand);
        }
    }
}
