/*
 * Exposes a read-only list of views, as RevitViewInfo entries, for display as tabs.
 */
using System.Collections.Generic;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    public interface IChromaTabsContextProvider
    {
        IReadOnlyList<RevitViewInfo> ChromaTabsViews { get; }
    }
}
