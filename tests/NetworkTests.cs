/*
 * Tests the network side: Ethernet configuration round trips, broadcast device search whose
 * replies arrive through DevInfoEvent, a TCP server reporting clients through events, and custom
 * commands and beeps. Broadcast replies are counted straight after each send, while the server
 * events are polled with WaitFor.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Network, custom commands and beep.</summary>
    public class NetworkTests : ReaderTest
    {
        [Fact]
        public void EthConfigAndBroadcastDeviceSearch()
        {
            // The serial line supplies the serial number that the device info reply carries.
            NurApi api = Open("serial NS777\n");
            EthConfig eth = api.GetEthConfig();
            eth.title = "Gate 1";
            eth.serverPort = 6000;
            // The title stored here is what the name filters below are compared against.
            api.SetEthConfig(ref eth);
            Assert.Equal("Gate 1", api.GetEthConfig().title);
            Assert.Equal(6000, api.GetEthConfig().serverPort);

            DevInfoData found = new DevInfoData();
            int count = 0;
            // The handler keeps the last reply and counts replies, so count tells how many sends
            // matched.
            api.DevInfoEvent += (s, e) => { found = e.data; count++; };
            byte[] name = Encoding.ASCII.GetBytes("Gate 1");
            // The name filter equals the configured title, so one reply comes back with the serial
            // and the stored server port.
            api.NurApiSendBroadcast(NurApi.BC_CMD_GET_DEV_INFO, NurApi.BC_FILTER_TYPE_NAME, NurApi.BC_FILTER_OP_EQUAL, name, name.Length, null, 0);
            Assert.Equal(1, count);
            Assert.Equal("NS777", found.serial);
            Assert.Equal(6000, found.eth.serverPort);

            // A name of Gate 2 matches nothing, so only the port filter send below raises the
            // count to 2.
            byte[] other = Encoding.ASCII.GetBytes("Gate 2");
            api.NurApiSendBroadcast(NurApi.BC_CMD_GET_DEV_INFO, NurApi.BC_FILTER_TYPE_NAME, NurApi.BC_FILTER_OP_EQUAL, other, other.Length, null, 0);
            byte[] port = BitConverter.GetBytes(7000); // the device's 6000 is lower
            api.NurApiSendBroadcast(NurApi.BC_CMD_GET_DEV_INFO, NurApi.BC_FILTER_TYPE_SERVERPORT, NurApi.BC_FILTER_OP_LOWER, port, 4, null, 0);
            Assert.Equal(2, count);
        }

        [Fact]
        public void ServerReportsClientsComingAndGoing()
        {
            NurApi server = Open();
            // Binding to port 0 and stopping again yields a port that was free a moment ago for
            // the server to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ClientInfoData came = new ClientInfoData(), went = new ClientInfoData();
            server.ClientConnectedEvent += (s, e) => came = e.data;
            server.ClientDisconnectedEvent += (s, e) => went = e.data;
            server.StartServer(port, 2);

            NurApi client = Track(new NurApi());
            client.ConnectSocket("127.0.0.1", port);
            // came.port stays 0, the default of a new struct, until a client has been reported.
            WaitFor(() => came.port != 0);
            Assert.Equal(IPAddress.Loopback, new IPAddress(came.ip));
            client.Disconnect();
            // The disconnect is confirmed once the disconnected event carries the same client
            // port.
            WaitFor(() => went.port == came.port);

            server.StopServer();
            // After the server stops, a new connect to the same port fails with ErrTransport.
            Assert.Equal(ErrTransport, ErrorOf(() => client.ConnectSocket("127.0.0.1", port)));
        }

        [Fact]
        public void CustomCommandsAndBeep()
        {
            // The firmware line sets the two versions inside the info string that command 0x1E
            // returns.
            NurApi api = Open("firmware 6.0-A 4.3-B\n");
            const string info = "FW=6.0-A;BL=4.3-B;SN=NS000000";
            Assert.Equal(info, Encoding.ASCII.GetString(api.CustomCmd(0x1E, null)));
            byte[] reply = new byte[64];
            uint len = 0;
            // This overload fills a caller's buffer and reports the reply length through len, so
            // only the first len bytes are compared.
            api.CustomCmd(0x1E, new byte[1], 1, ref reply, ref len);
            Assert.Equal(info, Encoding.ASCII.GetString(reply, 0, (int)len));
            // Command 0x55 is refused with ErrInvalidCommand.
            Assert.Equal(ErrInvalidCommand, ErrorOf(() => api.CustomCmd(0x55, null)));

            api.Beep();
            api.Beep(2000, 200, 50); // 200 would be refused as a duty
            // A reader with this caps line refuses Beep; the first instance is still disposed by
            // the base class.
            api = Open("caps 00000001 2 3\n");
            Assert.Equal(ErrInvalidCommand, ErrorOf(() => api.Beep()));
        }
    }
}
