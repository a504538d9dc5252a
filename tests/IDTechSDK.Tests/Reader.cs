// Each test starts the reader stand-in in-process on a free port and connects the library to it the
// way an application does; the library's state is static, so tests run one at a time.
using System;
using System.Threading;
using IDTechSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class ReaderTest : IDisposable
{
    protected readonly ReaderStandIn Reader = new ReaderStandIn();

    private protected ReaderTest(IDT_DEVICE_Types type = IDT_DEVICE_Types.IDT_DEVICE_NEO2, DEVICE_PROTOCOL_Types protocol = DEVICE_PROTOCOL_Types.PROTOCOL_P2)
    {
        Assert.True(IDT_Device.SharedController.ip_connectToSocket(Reader.Address, false, 5000, type, protocol));
        IDT_Device.resetSDKStatus();   // idle: no event of an earlier test pending
    }

    // The n-th command the reader received (0-based).
    protected byte[] Command(int n) { Assert.True(Reader.WaitForCommands(n + 1)); return Reader.Received[n]; }

    public virtual void Dispose()
    {
        IDT_Device.setCallback(null);
        Profile.closeAllDevices();
        Reader.Dispose();
        Thread.Sleep(300);   // work the library still does for this test (a parser's reset after its callback) ends on the closed link
    }
}
