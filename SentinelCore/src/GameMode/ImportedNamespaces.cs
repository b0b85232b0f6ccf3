// Namespaces that GameMode files import and that hold no type in this build.
namespace Sentinel.Core.HardwareMonitoring
{
}

namespace Sentinel.Core.Fans
{
}

namespace Sentinel.Core.Thermal
{
}

namespace Sentinel.Core.Protection
{
}

namespace Sentinel.Core.AsusLighting
{
}
