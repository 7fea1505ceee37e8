/*
 * Tests discovery and connection against a reader described as COM ports, a USB device and an
 * integrated reader. One test enumerates these devices. One connects over each transport and
 * counts the connection events. One shows each transport failing with ErrTransport when nothing
 * answers, with no connected event raised.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Find and connect a reader.</summary>
    public class ConnectionTests : ReaderTest
    {
        /// <summary>
        /// The COM lines carry a port number and then a friendly name; the usb line carries a
        /// device path and then a name.
        /// </summary>
        const string Ports = "com 3 Reader A\ncom 5 Reader B\nusb /dev/nurusb0 USB reader\nintegrated\n";

        [Fact]
        public void EnumeratesThePortsAndDevicesOfTheReader()
        {
            UseReader(Ports);
            List<ComPort> ports = NurApi.EnumerateComPorts();
            Assert.Equal(new[] { 3, 5 }, ports.ConvertAll(p => p.port));
            Assert.Equal("Reader B", ports[1].friendlyName);
            List<UsbDevice> usb = NurApi.EnumerateUsbDevices();
            Assert.Equal("/dev/nurusb0", Assert.Single(usb).devPath);
            Assert.Equal("USB reader", usb[0].friendlyName);
        }

        [Fact]
        public void ConnectsEachTransportAndRaisesTheEvents()
        {
            UseReader(Ports);
            NurApi api = Track(new NurApi());
            int connected = 0, disconnected = 0, thread = 0;
            // The thread id is recorded so the test can check that the event is raised
            // synchronously on the connecting thread.
            api.ConnectedEvent += (s, e) => { connected++; thread = Thread.CurrentThread.ManagedThreadId; };
            api.DisconnectedEvent += (s, e) => disconnected++;

            api.ConnectSerialPort(5, 230400);
            Assert.True(api.IsConnected());
            Assert.Equal(1, connected);
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
            api.Disconnect();
            Assert.False(api.IsConnected());
            Assert.Equal(1, disconnected);
            api.Connect();
            Assert.True(api.IsConnected());

            // Connecting while already connected is allowed and raises a new connected event each
            // time: serial, reconnect, second serial, USB and integrated make five.
            api.ConnectSerialPort(3);
            api.ConnectUsb("/dev/nurusb0");
            api.ConnectIntegratedReader();
            Assert.True(api.IsConnected());
            Assert.Equal(5, connected);

            // Port 0 makes the listener take a free loopback port, which is then read back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            api.ConnectSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(api.IsConnected());
            listener.Stop();

            api.SetUsbAutoConnect(true);
            Assert.True(api.GetUsbAutoConnect());
            api.SetUsbAutoConnect(false);
            Assert.False(api.GetUsbAutoConnect());
        }

        [Fact]
        public void APortWithNoReaderFails()
        {
            UseReader("com 3 Reader A\n");
            NurApi api = Track(new NurApi());
            int connected = 0;
            api.ConnectedEvent += (s, e) => connected++;
            Assert.Equal(ErrTransport, ErrorOf(() => api.ConnectSerialPort(4)));
            Assert.Equal(ErrTransport, ErrorOf(() => api.ConnectUsb("/dev/nurusb9")));
            Assert.Equal(ErrTransport, ErrorOf(() => api.ConnectIntegratedReader()));
            Assert.Equal(ErrTransport, ErrorOf(() => api.Connect()));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener before connecting leaves the chosen port with nothing
            // listening, so the socket connect fails.
            listener.Stop();
            Assert.Equal(ErrTransport, ErrorOf(() => api.ConnectSocket("127.0.0.1", port)));

            Assert.False(api.IsConnected());
            Assert.Equal(0, connected);
            // After all the failed attempts the API is still unconnected, so a command reports
            // ErrNotConnected rather than a transport error.
            Assert.Equal(ErrNotConnected, ErrorOf(() => api.Ping()));
        }
    }
}
