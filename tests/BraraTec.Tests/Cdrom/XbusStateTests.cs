using System.Reflection;
using BraraTec.Cdrom;
using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Cdrom;

public class XbusStateTests
{
    // Host settings, disc-sector buffers and diagnostic counters are not part of the saved state.
    private static readonly string[] NotState =
    [
        "_configuredSpeed", "_timingMode", "_armClock", "_discReadErrorCount", "_trackSector", "_audioSector",
        "<LastReadFrame>k__BackingField", "<LastDiscReadErrorSector>k__BackingField", "<GuestEjectCount>k__BackingField",
        "<OperaSemantics>k__BackingField",
    ];

    [Fact]
    public void DriveAndBusStateSurviveSaveAndLoadIntoFreshInstances()
    {
        // Every field gets its own non-default value; a field that Save or Load drops keeps the
        // fresh instance's value and fails the comparison.
        RoundTrip(new CdromDevice());
        RoundTrip(new Xbus.Xbus());
    }

    [Theory]
    [InlineData(0x0A)]
    [InlineData(0x0B)]
    public void ResetAndDriveStatusRepliesSetStatusReady(byte opcode)
    {
        var cdrom = new CdromDevice();
        cdrom.SetCommand(opcode);
        for (var i = 1; i < 7; i++) cdrom.SetCommand(0);
        Assert.Equal(opcode, cdrom.StatusBytes[0]);
        Assert.NotEqual(0, cdrom.Poll & 0x10);
    }

    [Fact]
    public void BuiltInControllerReplyRaisesFiqWhenStatusMaskIsSet()
    {
        var raised = new List<byte>();
        var xbus = new Xbus.Xbus { FiqTrace = raised.Add };
        xbus.SetSelect(Xbus.Xbus.BuiltInDevice);
        xbus.SetCommandFifo(0x83);
        for (var i = 1; i < 7; i++) xbus.SetCommandFifo(0);
        Assert.Equal([(byte)3], raised);
    }

    private static void RoundTrip(IStateSection original)
    {
        var (fresh, loaded) = (Activator.CreateInstance(original.GetType())!, (IStateSection)Activator.CreateInstance(original.GetType())!);
        var next = 0;
        Walk(original, fresh, (field, owner, _) => Fill(field, owner, next++));
        var writer = new StateWriter();
        writer.WriteSection(original);
        Assert.True(new StateReader(writer.WrittenMemory).TryReadSection(out var section));
        loaded.Load(section);
        Walk(original, loaded, (field, a, b) => Assert.True(Same(field, a, b), $"{original.GetType().Name}.{field.Name} was not restored"));
        Walk(original, fresh, (field, a, b) => Assert.False(Same(field, a, b), $"{field.Name} kept its default"));
    }

    /// <summary>Visits the state fields of two instances: scalars, byte arrays and nested state objects and structs.</summary>
    private static void Walk(object a, object b, Action<FieldInfo, object, object> visit)
    {
        foreach (var field in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        {
            var type = field.FieldType;
            if (NotState.Contains(field.Name)) continue;
            if (type.IsPrimitive || type.IsEnum || type == typeof(byte[])) visit(field, a, b);
            else if (type.IsArray && type.GetElementType()!.IsValueType)
            {
                var (left, right) = ((Array)field.GetValue(a)!, (Array)field.GetValue(b)!);
                for (var i = 0; i < left.Length; i++)
                {
                    var element = left.GetValue(i)!;
                    Walk(element, right.GetValue(i)!, visit);
                    left.SetValue(element, i);
                }
            }
            else if (type.DeclaringType == a.GetType()) Walk(field.GetValue(a)!, field.GetValue(b)!, visit);
        }
    }

    private static void Fill(FieldInfo field, object owner, int next)
    {
        // Values stay small and in order so the loader's range checks pass (track range, sector size,
        // FIFO window); the poll byte avoids the reset mask bit (0x08), which discards the state.
        var value = next % 90 + 1;
        if (field.GetValue(owner) is byte[] bytes)
            for (var i = 0; i < bytes.Length; i++) bytes[i] = (byte)(value + i);
        else
        {
            var type = field.FieldType;
            var raw = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            object filled = raw == typeof(bool) ? true : raw == typeof(double) ? (object)0.5 : field.Name == "_poll" ? 0x13 : value;
            field.SetValue(owner, type.IsEnum ? Enum.ToObject(type, filled) : Convert.ChangeType(filled, raw));
        }
    }

    private static bool Same(FieldInfo field, object a, object b)
        => field.GetValue(a) is byte[] x ? x.SequenceEqual((byte[])field.GetValue(b)!) : field.GetValue(a)!.Equals(field.GetValue(b));
}
