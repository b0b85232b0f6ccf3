/*
 * Abstracts listing scheduled tasks, checking whether one exists by path, and enabling or
 * disabling it.
 */
using System.Collections.Generic;

namespace Sentinel.Core.Startup;

public interface IScheduledTaskSource
{
    IReadOnlyList<ScheduledTaskInfo> ReadAll();
    bool Exists(string taskPath);
    bool TrySetEnabled(string taskPath, bool enabled, out string error);
}
