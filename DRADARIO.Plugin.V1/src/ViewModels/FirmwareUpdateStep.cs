/*
 * Names the firmware update stages; an unset value defaults to SelectFile.
 */
namespace DRADARIO.Plugin.V1.ViewModels;

public enum FirmwareUpdateStep
{
  SelectFile,
  FlashFirmware,
  Completed
}
