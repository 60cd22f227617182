/*
 * Tests for the settings files. Profile parses, saves and loads schema-1 key=value text over
 * built-in defaults. NativeCameraSettings, NativeKeyboardSettings and NativeInputRoute each read
 * and write their own file in a folder. InputAssignment validates controller slot plans and
 * refreshes them against connected slots. Bad text throws InvalidDataException, and loading or
 * saving over an unreadable existing file leaves it unchanged. Slot masks use one bit per slot,
 * with bit 0 for slot 0.
 */
namespace ZenraFen.Tests;

public class SettingsTests
{
    [Fact]
    public void ProfileSavesImportsExportsAndResets()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "profile.ini");
        // Only two keys are given, and the rest come from Defaults. A save and load round trip
        // reproduces the same serialized text with no warning.
        var profile = Profile.Parse("schema=1\ntether.mode=limit\nkeyboard.Jump=N\n");
        profile.Save(path);
        var (loaded, warning) = Profile.Load(path);
        Assert.Null(warning);
        Assert.Equal(profile.Serialize(), loaded.Serialize());
        Assert.Equal("N", loaded["keyboard.Jump"]);
        Assert.Equal(Profile.Defaults["tether.mode"], new Profile()["tether.mode"]);
    }

    [Fact]
    public void ProfileRefusesBadTextAndKeepsADamagedFile()
    {
        // Refused: text with no schema line, a repeated key, a keyboard entry for W, and
        // tether.warning=1500.
        Assert.Throws<InvalidDataException>(() => Profile.Parse("tether.mode=limit\n"));
        Assert.Throws<InvalidDataException>(() => Profile.Parse("schema=1\nschema=1\n"));
        Assert.Throws<InvalidDataException>(() => Profile.Parse("schema=1\nkeyboard.W=A\n"));
        Assert.Throws<InvalidDataException>(() => Profile.Parse("schema=1\ntether.warning=1500\n"));
        using var temp = new TempFolder();
        var path = temp.File("profile.ini", "schema=2\n");
        // Schema 2 cannot be read. Load returns default settings with a warning and leaves the
        // file as it was.
        var (profile, warning) = Profile.Load(path);
        Assert.NotNull(warning);
        Assert.Equal(new Profile().Serialize(), profile.Serialize());
        Assert.Equal("schema=2\n", File.ReadAllText(path));
    }

    [Fact]
    public void CameraSettingsSaveAndRefuseInvalidDistances()
    {
        using var temp = new TempFolder();
        // An empty folder reads as Defaults.
        Assert.Equal(NativeCameraSettings.Defaults, NativeCameraSettings.Read(temp.Path));
        NativeCameraSettings.Save(temp.Path, new(900, 1500, 300));
        Assert.Equal(new NativeCameraSettings(900, 1500, 300), NativeCameraSettings.Read(temp.Path));
        // Refused: a warning equal to the limit, a negative warning, and a missing slow_zone.
        Assert.Throws<InvalidDataException>(() => NativeCameraSettings.Parse("schema=1\nwarning=1000\nlimit=1000\nslow_zone=100\n"));
        Assert.Throws<InvalidDataException>(() => NativeCameraSettings.Parse("schema=1\nwarning=-900\nlimit=1500\nslow_zone=100\n"));
        Assert.Throws<InvalidDataException>(() => NativeCameraSettings.Parse("schema=1\nwarning=900\nlimit=1500\n"));
        // A damaged current file is not overwritten.
        temp.File(NativeCameraSettings.FileName, "broken");
        Assert.Throws<InvalidDataException>(() => NativeCameraSettings.Save(temp.Path, NativeCameraSettings.Defaults));
        Assert.Equal("broken", File.ReadAllText(Path.Combine(temp.Path, NativeCameraSettings.FileName)));
    }

    [Fact]
    public void KeyboardSettingsSaveAndRefuseReservedOrSharedKeys()
    {
        using var temp = new TempFolder();
        // This copies the defaults with Jump changed to N, and the saved file reads back the same.
        var chosen = new Dictionary<string, string>(NativeKeyboardSettings.Defaults) { ["Jump"] = "N" };
        NativeKeyboardSettings.Save(temp.Path, new(chosen));
        Assert.Equal("N", NativeKeyboardSettings.Read(temp.Path).Values["Jump"]);
        // Refused: Jump on W, W and A sharing B, and W mapped to itself.
        Assert.Throws<InvalidDataException>(() => new NativeKeyboardSettings(new Dictionary<string, string>(NativeKeyboardSettings.Defaults) { ["Jump"] = "W" }));
        Assert.Throws<InvalidDataException>(() => new NativeKeyboardSettings(new Dictionary<string, string>(NativeKeyboardSettings.Defaults) { ["W"] = "B", ["A"] = "B" }));
        Assert.Throws<InvalidDataException>(() => NativeKeyboardSettings.Parse("W=W\n"));
    }

    [Fact]
    public void AppliedDevicesRouteThroughTheSavedAssignment()
    {
        using var temp = new TempFolder();
        var plan = new InputAssignment(true, 0, 2, 4, false, 1);
        // Save writes the route and an input.ini snapshot of the plan. The route keeps mode
        // controllers, slots 0 and 2, and the assignment hash.
        var route = NativeInputRoute.Save(temp.Path, plan);
        Assert.Equal(new NativeInputRoute("controllers", 0, 2, route.AssignmentSha256), NativeInputRoute.Read(temp.Path));
        Assert.Equal(plan, InputAssignment.Load(Path.Combine(temp.Path, "input.ini")));
        // Editing the snapshot alone makes the applied route unreadable.
        File.WriteAllText(Path.Combine(temp.Path, NativeInputRoute.SnapshotName), new InputAssignment(true, 0, 3, 0, false, 1).Serialize());
        Assert.Throws<InvalidDataException>(() => NativeInputRoute.Read(temp.Path));
    }

    [Fact]
    public void AssignmentRulesRefuseSharedSlotsAndThreePlayerRoutes()
    {
        // A missing file loads as Default rather than throwing.
        Assert.Equal(InputAssignment.Default, InputAssignment.Load("/nonexistent/input.ini"));
        // Two players on slot 1 are refused.
        Assert.Throws<InvalidDataException>(() => new InputAssignment(true, 1, 1, 0, false, 2).Validate());
        Assert.Throws<InvalidDataException>(() => new InputAssignment(false, 0, 1, 0, true, 1).Validate());
        // Parse needs more than the schema and mode lines.
        Assert.Throws<InvalidDataException>(() => InputAssignment.Parse("schema=1\nmode=controllers\n"));
        Assert.Throws<InvalidDataException>(() => NativeInputRoute.FromAssignment(new InputAssignment(false, 0, 1, 0, true, 2)));
        Assert.Throws<InvalidDataException>(() => NativeInputRoute.FromAssignment(new InputAssignment(false, 0, 0, 0, false, 2)));
    }

    [Fact]
    public void RefreshMovesOnlyUnreservedMissingSlots()
    {
        var plan = new InputAssignment(true, 0, 2, 0, false, 1);
        // Slots 0 and 3 connected: player 2 moves from the missing slot 2 to slot 3.
        Assert.Equal(plan with { Player2Slot = 3 }, plan.Refresh(0b1001, false, false, false));
        // A true value in either of these flag positions returns the very same instance.
        Assert.Same(plan, plan.Refresh(0b1001, false, false, true));
        Assert.Same(plan, plan.Refresh(0b1001, true, false, false));
        // SteamMask 4 sets bit 2, the missing slot itself, so player 2 is not moved.
        Assert.Equal(plan with { SteamMask = 4 }, (plan with { SteamMask = 4 }).Refresh(0b1001, false, false, false));
        // With no other connected slot the player stays.
        Assert.Equal(plan, plan.Refresh(0b0001, false, false, false));
    }

    [Fact]
    public void RefreshKeepsPlansThatApplyAccepts()
    {
        // One pad on slot 0 with keyboard + controller: player 2 is not moved onto player 1's slot.
        Assert.Equal(1, NativeInputRoute.FromAssignment(InputAssignment.Default.Refresh(0b0001, false, false, false)).Secondary);
        // Two controllers with slot 0 missing: player 1 keeps it and player 2 moves to slot 1.
        Assert.Equal(1, NativeInputRoute.FromAssignment(new InputAssignment(true, 0, 2, 0, false, 1).Refresh(0b0010, false, false, false)).Secondary);
    }
}
