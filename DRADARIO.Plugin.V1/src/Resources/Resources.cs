// The namespace of this assembly's resources (see ViewModels/ViewModelBase.cs). The images in
// this folder are WPF resources, reached by pack URI; no code type lives here.
namespace DRADARIO.Plugin.V1.Resources
{
}
