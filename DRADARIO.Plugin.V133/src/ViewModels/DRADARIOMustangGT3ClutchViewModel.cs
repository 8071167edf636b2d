/*
 * Declares an empty clutch view model class with no members.
 */
namespace DRADARIO.Plugin.V133.ViewModels
{
    public class DRADARIOMustangGT3ClutchViewModel
    {
    }
}
