/*
 * Enumerations naming an input's kind, a controller's family and how a controller is connected.
 */
namespace ZenraFen.Input;

public enum InputKind { Keyboard, Mouse, Controller }

public enum ControllerFamily
{
    Unknown, Standard, Xbox360, XboxOne,
    PlayStation3, DualShock4, DualSense,
    SwitchPro, JoyConLeft, JoyConRight, JoyConPair,
    GameCube, Steam,
}

public enum ControllerConnection { Unknown, Wired, Wireless }
