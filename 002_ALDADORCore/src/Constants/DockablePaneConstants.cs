/*
 * Title and fixed Guid that identify the plugin's dockable pane in the host application.
 */
using System;

namespace ALDADOR.Core.Constants
{
    public static class DockablePaneConstants
    {
        public const string PaneTitle = "ALDADOR";
        public static readonly Guid PaneGuid = new Guid("A8D19F47-6B3C-4E25-A712-3D8F5E9B1A02");
    }
}
