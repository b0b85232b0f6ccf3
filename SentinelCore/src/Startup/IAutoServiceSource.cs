/*
 * Abstracts reading the full list of automatic service entries.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Sentinel.Core.Startup;

public interface IAutoServiceSource
{
    IReadOnlyList<AutoServiceInfo> ReadAll();
}
