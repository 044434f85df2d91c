// Stand-in for Telerik UI for WPF: the primitives namespace that two views import; the app uses none of its types.
namespace Telerik.Windows.Controls.Primitives
{
}
