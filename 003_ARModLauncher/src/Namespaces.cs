// Namespaces the files import although nothing in them is used yet.
namespace ARModLauncher.Configuration
{
}

namespace ARModLauncher.ConfigIO
{
}

namespace ARModLauncher.Helpers
{
}
