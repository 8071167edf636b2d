/*
 * Empty view model with no state or behavior beyond construction.
 */
namespace DRADARIO.Plugin.V133.ViewModels
{
    public class DRADARIOMustangGT3ButtonsViewModel
    {
        public DRADARIOMustangGT3ButtonsViewModel()
        {
        }
    }
}
