using System.Collections.Generic;
using PLC00xG2_Configurator.Enums;

namespace PLC00xG2_Configurator.Common
{
  /// <summary>
  /// Every collection member builds a new list or dictionary on each call, so a caller may change
  /// its copy without affecting later callers.
  /// </summary>
  internal static class Constants
  {
    // Main Window
    public static double MinMainWindowHeight => 750.0;
    /// <summary>
    /// Lower limits for the main window, so the layout is never shrunk below 1280 by 750.
    /// </summary>
    public static double MinMainWindowWidth => 1280.0;

    // G-Code Editor
    public static double GCodeEditorFontSize() => 14d;
    /// <summary>
    /// The editor font may shrink to 10 but starts at 14.
    /// </summary>
    public static double GCodeEditorMinFontSize() => 10.0;

    // 소수점 자리수
    public static int DecimalPlaces() => 3;

    // float
    public static double FloatEpsilon() => 0.000001;

    // 스탭
    public static int StepSize() => 80;

    // 메세지 리스트의 넓이
    public static int MessageListWidth() => 100;

    // SubAddress Base
    public static int SubAddressBase() => 0x000;

    // mode 값
    public static int ModeValue() => 1;

    // 모터 스텝 수 제한
    public static int MotorStepLimit() => 50;

    // G-Code Jogging
    public static string[] GCodeJogging() => new string[] { (string)GetString(2502) };

    /// <summary>
    /// Inclusive bounds for steps per unit, velocity and acceleration; each range's minimum is
    /// below its maximum, e.g. velocity 10 to 9999.
    /// </summary>
    public static int MinStepsPer => 200;
    public static int MaxStepsPer => 3200;
    public static int MinVelocity => 10;
    public static int MaxVelocity => 9999;
    public static int MinAccel => 10;
    public static int MaxAccel => 900;

    // Message Schema (Region, Commands)
    public static Dictionary<DeviceCommands, string> MessageSchema() => new Dictionary<DeviceCommands, string>()
        { { DeviceCommands.ReadMotionSettings, "C" + SubAddressBase() + "R" }, { DeviceCommands.WriteMotionSettings, "C" + SubAddressBase() + "W{0},{1},{2},{3}" }, { DeviceCommands.ReadGCodeString, (string)GetString(8572) }, { DeviceCommands.WriteGCodeString, (string)GetString(8596) } };
    // 레지스터의 맨처음 데이터. 원격 측정 값
    public static string TelemetryPrefix() => "T";
    // 존재하는 명령 목록
    public static List<int> ExistingCommands() => new List<int>() { 0x000, 0x02F, 0x1FF, 0x200, 0x201, 0x209, 0x20A, 0x20B, 0x212, 0x21D, 0x21E, 0x21F, 0x227, 0x228, 0x229, 0x231, 0x232, 0x233, 0x23B, 0x23C, 0x245, 0x246, 0x259, 0x25A, 0x25B, 0x263, 0x264, 0x265, 0x2C7, 0x2C8, 0x2C9, 0x2D1, 0x2D2, 0x2D3 };
    // Homing 명령 목록
    public static List<int> HomingCommands() => new List<int>() { 0x1FF, 0x200, 0x201, 0x209, 0x20A, 0x20B };
    // GetInfo 명령 목록
    public static List<int> GetInfoCommands() => new List<int>() { 0x259, 0x25A, 0x25B, 0x263, 0x264, 0x265 };
    // Motion Setting 명령 목록
    public static List<int> MotionSettingCommands() => new List<int>() { 0x1FF, 0x200, 0x201, 0x209, 0x20A, 0x20B, 0x2C7, 0x2C8, 0x2C9, 0x2D1, 0x2D2, 0x2D3 };
    // G-Code Setting 최대 길이
    public static int MaxGCodeLength() => 0x800;
    // 위치
    public static string PositionX() => "X";
    public static string PositionY() => "Y";
    public static string PositionZ() => "Z";

    public static string DefaultAxis => PositionX();

    /// <summary>
    /// The device program has lines 1 to 25, one statement each.
    /// </summary>
    public static int MinValueOfONSetting => 1;
    public static int MaxValueOfONSetting => 25;

    /// <summary>
    /// Pauses in milliseconds after each command sent to the device.
    /// </summary>
    public static int ReadDelay => 100;
    public static int WriteDelay => 100;

    /// <summary>
    /// Largest G-code file that is loaded, in bytes.
    /// </summary>
    public static int BufferSize => MaxGCodeLength();

    /// <summary>
    /// Statements are separated as GCodeValidationRule separates them.
    /// </summary>
    public static string[] LineSeparators => new string[] { ";", System.Environment.NewLine, "\n" };

    // 오류
    public static string ErrorResponse() => "ER";
    /// <summary>
    /// Device reply markers for error and overflow, compared against incoming text alongside the
    /// telemetry prefix.
    /// </summary>
    public static string OverflowResponse() => "OF";

    /// <summary>
    /// Text for the G-code jogging entry and the G-code read/write prefixes comes through this
    /// lookup by integer id, so changing an id changes which string the device receives.
    /// </summary>
    internal static object GetString(int d)
    {
      return MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(d);
    }

    /// <summary>
    /// Fixed results that never vary, whatever the call site.
    /// </summary>
    internal static bool IsTrue()
    {
      return true;
    }

    internal static bool IsFalse()
    {
      return false;
    }
  }
}
