/*
 * Checks that captured keys and mouse buttons turn into native names only when they are supported,
 * that a keyboard draft round-trips through Save and Read and that a later bad edit is refused,
 * and that exact controller bindings save, report, unlink and refuse bad slot pairs.
 */
using ZenraFen.Input;

namespace ZenraFen.Tests;

/// <summary>The capture dialog's keys and buttons, and the exact controller bindings of the device manager.</summary>
public class BindingTests
{
    /// <summary>
    /// The tests pass this local enum's members to TryFromKey and TryFromMouseButton: Space, N and
    /// Left are accepted, while Q and Middle are refused.
    /// </summary>
    enum Pressed { Space, N, Q, Left, Middle }

    [Fact]
    public void CapturedKeysBecomeNativeNamesAndTheDraftIsCheckedOnSave()
    {
        Assert.True(NativeKeyboardSettings.TryFromKey(Pressed.Space, out var jump));
        Assert.Equal("SpaceBar", jump.Name);
        Assert.True(NativeKeyboardSettings.TryFromKey(Pressed.N, out _));
        Assert.False(NativeKeyboardSettings.TryFromKey(Pressed.Q, out _));
        Assert.True(NativeKeyboardSettings.TryFromMouseButton(Pressed.Left, out var attack));
        Assert.Equal("LeftMouseButton", attack.Name);
        Assert.False(NativeKeyboardSettings.TryFromMouseButton(Pressed.Middle, out _));
        var draft = new Dictionary<string, string>(NativeKeyboardSettings.Defaults);
        // Only the values of a settings object built with Jump set to N are copied over the
        // defaults, so the saved draft differs from the defaults in Jump alone.
        foreach (var (control, key) in new NativeKeyboardSettings("Jump", "N").Values) draft[control] = key;
        using var temp = new TempFolder();
        NativeKeyboardSettings.Save(temp.Path, new(draft));
        Assert.Equal("N", NativeKeyboardSettings.Read(temp.Path).Values["Jump"]);
        // Giving "W" the value "SpaceBar" after the save makes the constructor throw
        // InvalidDataException, so a bad draft fails before anything reaches disk.
        draft["W"] = "SpaceBar";
        Assert.Throws<InvalidDataException>(() => new NativeKeyboardSettings(draft));
    }

    [Fact]
    public void ExactBindingsSaveReportAndUnlink()
    {
        using var temp = new TempFolder();
        // An empty folder has no saved bindings, so the diagnostic is null and not an error text.
        Assert.Null(CoDeviceBindingSettings.Diagnostic(temp.Path, 0, 1));
        var labels = new ControllerModelLabels([new string('a', 64), new string('b', 64), null, null]);
        // Key(1) returns the second of the four entries, here the 64 'b' characters.
        Assert.Equal(new string('b', 64), labels.Key(1));
        CoDeviceBindingSettings.Save(temp.Path, CoDeviceBindings.From(2, 0));
        // From(2, 0) puts player 1 on XInput slot 2 and player 2 on slot 0, and the diagnostic
        // reports them in that order.
        Assert.Equal("Exact bindings saved: Player 1=XInput slot 2, Player 2=XInput slot 0.", CoDeviceBindingSettings.Diagnostic(temp.Path, 0, 1));
        CoDeviceBindingSettings.Unlink(temp.Path);
        Assert.Null(CoDeviceBindingSettings.Diagnostic(temp.Path, 0, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => CoDeviceBindings.From(-1, 1));
        // A negative slot is out of range, and giving both players slot 1 is refused as invalid
        // data.
        Assert.Throws<InvalidDataException>(() => CoDeviceBindings.From(1, 1));
        temp.File(CoDeviceBindingSettings.FileName, "schema=1\nfirst=1\nsecond=1\n");
        // A file that pairs both players with slot 1 makes the diagnostic return a read-failure
        // message instead of throwing.
        Assert.StartsWith("The saved exact bindings could not be read", CoDeviceBindingSettings.Diagnostic(temp.Path, 0, 1));
    }
}
