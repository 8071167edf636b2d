/*
 * Holds the Mustang GT3 clutch view model, which keeps no state.
 */
namespace DRADARIO.Plugin.V1.ViewModels
{
    public class DRADARIOMustangGT3ClutchViewModel
    {
        public DRADARIOMustangGT3ClutchViewModel()
        {

        }
    }
}
