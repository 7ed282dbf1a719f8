using BraraTec.Cdrom;
using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Cdrom;

public class XbusStateTests
{
    [Fact]
    public void XbusSectionDoesNotCarryTheDriveState()
    {
        // The drive is written in its own section; the XBUS section only flags the occupied slot,
        // so it is as long as that of an empty bus.
        var empty = new StateWriter();
        new Xbus.Xbus().Save(empty);
        var bus = new Xbus.Xbus();
        bus.Attach(new CdromDevice());
        var withDrive = new StateWriter();
        bus.Save(withDrive);
        Assert.Equal(empty.Length, withDrive.Length);
    }
}
