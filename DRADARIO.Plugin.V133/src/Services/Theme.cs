namespace DRADARIO.Plugin.V133.Services;

/// <summary>
/// Implicit values follow declaration order: Porsche is 0, Mustang is 1.
/// </summary>
public enum Theme
{
  Porsche,
  Mustang
}
