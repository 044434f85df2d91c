// The helpers namespace that AppSettings imports; it holds no type yet.
namespace Elrinex.Packages.Desktop.Shared.Helpers
{
}
