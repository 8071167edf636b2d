/*
 * Names the three list sections that Regroup sorts device rows into.
 */
namespace DRADARIO.Plugin.ViewModels
{
    public enum DeviceCatalogSection
    {
        Connected = 0,
        Recent    = 1,
        Catalog   = 2,
    }
}
