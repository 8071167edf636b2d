namespace DRADARIO.Plugin.V133.HID.Types;

/// <summary>
/// Defines the DRADARIO device types
/// </summary>
public enum DeviceType
{
  /// <summary>
  /// Porsche 911 Cup device
  /// </summary>
  DRADARIO_Porsche_911_Cup,

  /// <summary>
  /// Mustang GT3 device
  /// </summary>
  DRADARIO_Mustang_GT3
}
