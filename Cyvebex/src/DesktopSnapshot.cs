/*
 * Plain data holders for a desktop snapshot: an auto-arrange flag, each icon's path, position and
 * monitor name, and each monitor's bounds.
 */
using System.Collections.Generic;

namespace Cyvebex {
    public class DesktopIconPosition { public string Path, Monitor; public int X, Y; }
    public class DesktopSnapshot { public bool AutoArrange; public List<DesktopIconPosition> Icons = new List<DesktopIconPosition>(); public List<DesktopMonitor> Monitors = new List<DesktopMonitor>(); }
    public class DesktopMonitor { public string Id; public int Number, X, Y, Width, Height; public bool Primary; }
}
