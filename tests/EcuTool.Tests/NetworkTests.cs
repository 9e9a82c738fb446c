using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ChargePointStandIn;
using EcuTool;
using Xunit;

namespace EcuTool.Tests
{
    /// <summary>
    /// Two stand-in charge points: one on 127.0.0.1 port 80, where the search probes, and one on a
    /// free port, added by address. Their root page redirects to a nested path, which the address
    /// found must not keep.
    /// </summary>
    public sealed class ChargePoints : IDisposable
    {
        public const string SearchSerial = "1376202.10042";
        public const string AddSerial = "1376402.20077";
        public readonly int _addPort = FreePort();
        private readonly ChargePoint _onPort80 = new("127.0.0.1", 80, SearchSerial, "");
        private readonly ChargePoint _onAddPort;

        public ChargePoints()
        {
            _onAddPort = new ChargePoint("127.0.0.1", _addPort, AddSerial, "");
            _onPort80.Start();
            _onAddPort.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port; the listener is stopped
        /// at once, so the returned number is free but not held.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _onPort80.Stop();
            _onAddPort.Stop();
        }
    }

    public class NetworkTests : IClassFixture<ChargePoints>
    {
        private readonly ChargePoints _chargePoints;

        public NetworkTests(ChargePoints chargePoints)
        {
            _chargePoints = chargePoints;
        }

        [Fact]
        public async Task SearchFindsTheChargePointOnceWithItsSerial()
        {
            List<NetworkDeviceFound>? found = await new Network().SearchForDevicesAsync("127.0.0.1");

            NetworkDeviceFound device = Assert.Single(found!);
            Assert.Equal("127.0.0.1", device._devAddr);
            Assert.Equal(ChargePoints.SearchSerial, device._devArtNo);
        }

        [Fact]
        public async Task SearchOfAnAddressWithoutThreeDottedNumbersFindsNothing()
        {
            Assert.Empty((await new Network().SearchForDevicesAsync("127.0.1"))!);
            Assert.Empty((await new Network().SearchForDevicesAsync(null!))!);
        }

        [Fact]
        public async Task AddByAddressReadsAddressWithPortAndSerial()
        {
            _ = new Network();

            NetworkDeviceFound? device = await Network.HttpGetAsync("127.0.0.1:" + _chargePoints._addPort);

            Assert.NotNull(device);
            Assert.Equal("127.0.0.1:" + _chargePoints._addPort, device._devAddr);
            Assert.Equal(ChargePoints.AddSerial, device._devArtNo);
        }

        [Fact]
        public async Task AddByAddressWhereNothingListensGivesNull()
        {
            _ = new Network();

            // A freshly released port has no listener, so the request finds no server and the
            // method must return null rather than throw.
            Assert.Null(await Network.HttpGetAsync("127.0.0.1:" + ChargePoints.FreePort()));
        }

        [Fact]
        public void InterfaceListHoldsTheLoopbackAddress()
        {
            Assert.Contains(Network.GetNetworkDeviceList(), d => d.intAddr == "127.0.0.1");
        }
    }
}
