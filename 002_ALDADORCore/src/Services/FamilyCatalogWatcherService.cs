/*
 * Polls the first page of the family catalog. The first poll only records the asset codes seen;
 * each later poll that finds a code not seen before posts a Families notification pointing at
 * that family (action open_tab_families) and raises CatalogChanged with the page read, so the
 * panel reloads its catalog. Start is idempotent; a failed poll changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    public class FamilyCatalogWatcherService
    {
        private static readonly Lazy<FamilyCatalogWatcherService> _instance = new Lazy<FamilyCatalogWatcherService>(() => new FamilyCatalogWatcherService());
        public static FamilyCatalogWatcherService Instance => _instance.Value;

        internal static TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(5);

        public event EventHandler<List<BimFamily>>? CatalogChanged;

        private readonly HashSet<string> _knownCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Timer? _timer;
        private bool _hasBaseline;

        public void Start()
        {
            if (_timer != null) return;
            _timer = new Timer(_ => _ = PollAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private async Task PollAsync()
        {
            try
            {
                var families = await FamilyDistributionService.Instance.GetCatalogAsync(limit: 20);
                if (families.Count == 0) return;

                var newFamilies = families.Where(f => !string.IsNullOrWhiteSpace(f.AssetCode) && !_knownCodes.Contains(f.AssetCode)).ToList();
                newFamilies.ForEach(f => _knownCodes.Add(f.AssetCode));
                bool isFirstPoll = !_hasBaseline;
                _hasBaseline = true;
                if (isFirstPoll || newFamilies.Count == 0) return;

                foreach (var family in newFamilies)
                {
                    NotificationService.Instance.AddNotification(new NotificationItem
                    {
                        Title = "📦 Nova família disponível",
                        Message = $"{family.Name} ({family.Category}) acaba de chegar ao catálogo ALDADOR.",
                        Category = NotificationCategory.Families,
                        ActionText = "Ver Família",
                        ActionType = "open_tab_families",
                        ActionPayload = family.AssetCode
                    });
                }
                CatalogChanged?.Invoke(this, families);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The next poll is armed only once this one ended, so polls never overlap.
                _timer?.Change(PollInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
