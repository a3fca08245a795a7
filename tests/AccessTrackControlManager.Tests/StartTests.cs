/*
 * Checks the start of the Manager: it loads devices from the devices table and connects them, and
 * its TCP server answers a status request. The second test holds the server's port first; the
 * start still completes and logs an error from StartTCPServer.
 */
using System.Net;
using System.Net.Sockets;
using log4net.Core;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class StartTests
    {
        private const string IdDevice = "5b1e2c1a-0000-4000-8000-000000000001";

        [Fact]
        public void StartLoadsTheDevicesFromTheDatabaseConnectsThemAndServesClients()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Db.Exec("INSERT INTO devices (idDevices, name, connectionType, timeTrackType, port) VALUES (@id, 'Porta 1', 'ZEM560', 'ZKATF', @port)",
                    "@id", IdDevice, "@port", device.Port);
                using (Manager manager = new Manager())
                {
                    // The device list is keyed by the idDevices value of each row.
                    Assert.True(manager.Devices.DeviceList.ContainsKey(IdDevice));
                    Assert.True(Wait.Until(() => device.IsConnected));
                    using (Client client = new Client(manager.Port))
                    {
                        client.Send(new CommandMessage_CS(CommandType.READ_STATUS, IdDevice).GetByteListFromObject());
                        StatusDevice_SC status = client.WaitFor<StatusDevice_SC>();
                        Assert.NotNull(status);
                        Assert.True(status.Status);
                    }
                }
            }
        }

        /// <summary>A port that another program holds: the manager runs without its server, and the log says why.</summary>
        [Fact]
        public void APortAlreadyInUseIsLogged()
        {
            Db.Reset();
            int port;
            // A first Manager is started only to learn its port, then disposed so that the
            // listener below can hold that port.
            using (Manager first = new Manager())
                port = first.Port;
            TcpListener taken = new TcpListener(IPAddress.Any, port);
            taken.Start();
            try
            {
                // The log capture opens before the Manager so the error raised during its start is
                // recorded; the finally block frees the port even when the assertion fails.
                using (CapturedLog log = new CapturedLog())
                using (new Manager())
                    Assert.Contains(log.Events, e => e.Level == Level.Error && e.RenderedMessage.StartsWith("StartTCPServer"));
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
