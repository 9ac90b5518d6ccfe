// SelectedPose names this namespace in a using; none of the project's types are left in it.
namespace CytaZo.UI.Components
{
}
