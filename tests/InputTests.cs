/*
 * Tests for controller identity. ControllerModelLabels maps slots to device keys, saves and loads
 * them as ini text, and turns them into model hints. ControllerIdentity parses XInput slot names,
 * decides whether a routed slot is connected, and names the device in a slot.
 */
using ZenraFen.Input;

namespace ZenraFen.Tests;

public class InputTests
{
    static readonly string KeyA = new('a', 64), KeyB = new('b', 64);

    [Fact]
    public void ModelLabelsRoundTripAndNameTheLabelledController()
    {
        // Setting the same key on slot 2 clears it from slot 1, so each key labels at most one
        // slot. Parse likewise refuses a file that gives one key to two slots.
        var labels = new ControllerModelLabels();
        labels.Set(1, KeyA);
        labels.Set(2, KeyA);
        Assert.Null(labels.Key(1));
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "labels.ini");
        labels.Save(path);
        var loaded = ControllerModelLabels.Load(path);
        Assert.Equal(KeyA, loaded.Key(2));
        InputDevice[] devices = [new(KeyA, InputKind.Controller, "DualSense", []), new(KeyB, InputKind.Controller, "Xbox", [], 0)];
        // Slot 2 carries the first controller's key and gets a single likely hint. Unlabelled slot
        // 3 lists both controllers as possible.
        Assert.Equal("likely DualSense", loaded.Hint(devices, 2, null));
        Assert.Equal("possible: DualSense / Xbox", loaded.Hint(devices, 3, null));
        Assert.Throws<InvalidDataException>(() => ControllerModelLabels.Parse($"schema=1\nslot.0={KeyA}\nslot.1={KeyA}\n"));
        // Set refuses slot 4, just as XInputSlot returns null for XInput#4.
        Assert.Throws<InvalidDataException>(() => labels.Set(4, KeyB));
    }

    [Fact]
    public void IdentitySlotsAndRoutes()
    {
        Assert.Equal(2, ControllerIdentity.XInputSlot("XInput#2"));
        Assert.Null(ControllerIdentity.XInputSlot("XInput#4"));
        // The mask 0b0101 has bits for slots 0 and 2 only, so slot 1 is not connected. A null mask
        // counts as connected.
        Assert.False(ControllerIdentity.RouteConnected(1, true, 0b0101));
        Assert.True(ControllerIdentity.RouteConnected(1, true, null));
        InputDevice[] devices = [new(KeyA, InputKind.Controller, "Pad", [], 0), new(KeyA, InputKind.Controller, "Pad", [], 1), new(KeyB, InputKind.Keyboard, "Keys", [])];
        // The two pads share one key, and the test expects that not to count as two detected
        // controllers. Slot 3 has no device and falls back to a generic name.
        Assert.False(ControllerIdentity.EnoughDetected(devices, 2));
        Assert.Equal("Pad", ControllerIdentity.SlotName(devices, 1));
        Assert.Equal("Xbox-compatible controller", ControllerIdentity.SlotName(devices, 3));
    }
}
