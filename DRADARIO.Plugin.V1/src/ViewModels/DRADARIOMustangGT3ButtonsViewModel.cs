/*
 * Empty placeholder type with no state or behaviour.
 */
namespace DRADARIO.Plugin.V1.ViewModels
{
    public class DRADARIOMustangGT3ButtonsViewModel
    {
        public DRADARIOMustangGT3ButtonsViewModel()
        {
        }
    }
}
